namespace BelraBex
{
    /// <summary>
    /// Abstract base with no members of its own; projects are LabControl subclasses.
    /// </summary>
    public abstract class LabProject : LabControl
	{
        protected LabProject()
		{
		}
	}
}
