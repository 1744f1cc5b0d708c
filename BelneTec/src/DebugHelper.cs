/*
 * Builds a multi-line text report from an exception; WriteDetails has an empty body and does
 * nothing.
 */
namespace BelneTec
{
    using System;

    public class DebugHelper
    {
        public static void WriteDetails(Exception e)
        {
        }

        public static string GetDetails(Exception e)
        {
            // Each field gets a label and is followed by a blank line.
            return "Error:" + e.Message + "\n"
                + "\nHelpLink --- " + e.HelpLink + "\n"
                + "\nSource --- " + e.Source + "\n"
                + "\nStackTrace --- " + e.StackTrace + "\n"
                + "\nTargetSite --- " + e.TargetSite.ToString() + "\n";
        }
    }
}
