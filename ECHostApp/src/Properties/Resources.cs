namespace ECHostApp.Properties
{
    /// <summary>
    /// The program's resources; none are read yet.
    /// </summary>
    internal static class Resources
    {
    }
}
