/*
 * Holds the text of the field-calibration commands. Three are fixed names, and five builders each
 * format "$NAME? " followed by space-separated integers, a trailing space and TERMINATOR. For
 * example, FCLOP(1, 2, 3) gives "$FCLOP? 1 2 3 \r\n".
 */
using System;

namespace DorviDor
{
    /// <summary>
    /// This class is responsible for forming the field calibration commands
    /// </summary>
    public class FieldCalCommands
    {
        public static string TERMINATOR = "\r\n";
        public static string DELIMITER = ";";

        /// <summary>
        /// Field cal commands
        /// </summary>
        public static string FCOPN = "$FCOPN";
        public static string FCCLO = "$FCCLO";
        public static string FCCSTP = "$FCSTP";

        /// <summary>
        /// FCLPO(2) gives "$FCLPO? 2 \r\n". The other single-argument builders follow the same
        /// pattern.
        /// </summary>
        public static string FCLPO(int value)
        {
            return string.Format("$FCLPO? {0} {1}", value, TERMINATOR);
        }

        public static string FCLPI(int value)
        {
            return string.Format("$FCLPI? {0} {1}", value, TERMINATOR);
        }

        public static string FCBEG(int value)
        {
            return string.Format("$FCBEG? {0} {1}", value, TERMINATOR);
        }

        public static string FCEND(int value)
        {
            return string.Format("$FCEND? {0} {1}", value, TERMINATOR);
        }

        public static string FCLOP(int step, int outStep, int inStep)
        {
            return string.Format("$FCLOP? {0} {1} {2} {3}", step, outStep, inStep, TERMINATOR);
        }

        /// <summary>
        /// Keeps the command up to its first space and appends "?" and the delimiter. For example,
        /// "$FCOPN" becomes "$FCOPN?\r\n", and "$FCLPO 2" also loses its argument, giving
        /// "$FCLPO?\r\n".
        /// </summary>
        public static string MakeQuery(string command, string delimeter = "\r\n")
        {
            string strQuery = string.Empty;
            int nIndex = command.IndexOf(' ');
            if (nIndex < 0)
                strQuery = command;
            else
                strQuery = command.Substring(0, nIndex); //Ignore the rest of it
            strQuery += "?" + delimeter;
            return strQuery;
        }
    }
}
