namespace BelneTec
{
    using System;

    public class DebugHelper
    {
        public static void WriteDetails(Exception e)
        {
        }

        /// <summary>
        /// Builds a multi-line report of message, help link, source, stack trace and target site; e
        /// must be non-null and must have a TargetSite.
        /// </summary>
        public static string GetDetails(Exception e)
        {
            string str = "Error:" + e.Message + "\n";
            string str2 = str + "\nHelpLink --- " + e.HelpLink + "\n";
            string str3 = str2 + "\nSource --- " + e.Source + "\n";
            string str4 = str3 + "\nStackTrace --- " + e.StackTrace + "\n";
            return (str4 + "\nTargetSite --- " + e.TargetSite.ToString() + "\n");
        }
    }
}
