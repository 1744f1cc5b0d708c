namespace ECHostApp
{
    /// <summary>
    /// Global access to the main window; the dialogs reach the open documents through it.
    /// </summary>
    public static class AppManager
    {
        private static MainForm _mainFrm;

        public static MainForm MainFrm
        {
            get { return _mainFrm; }
            set { _mainFrm = value; }
        }
    }
}
