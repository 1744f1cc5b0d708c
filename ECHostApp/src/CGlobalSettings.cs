namespace ECHostApp
{
    /// <summary>
    /// The program's global settings; the dialogs know it under both names.
    /// </summary>
    public class NORRELIXGlobalSettings
    {
    }

    public class CGlobalSettings : NORRELIXGlobalSettings
    {
        private static readonly CGlobalSettings _instance = new CGlobalSettings();

        private CGlobalSettings()
        {
        }

        public static CGlobalSettings Instance
        {
            get { return _instance; }
        }
    }
}
