/*
 * Abstract LabControl subtype adding no members; both constructors, including the serialization
 * one, only forward to the base.
 */
namespace BelraBex
{
    public abstract class LabProject : LabControl
	{
        protected LabProject()
		{
		}

        protected LabProject(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
		{
		}
	}
}
