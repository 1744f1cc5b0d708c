using System;
using BelraBex;

namespace MelroTor
{
    public class RemoteCommands
    {
        /// <summary>
        /// Every command ends with a carriage return; IDN is "I" followed by it.
        /// </summary>
        public static String TERMINATOR = "\r";
        public static String DELIMITER = ";";
        // INSTRUMENT IDENTIFICATION COMMAND 

        public static String IDN = "I" + TERMINATOR; // Identification String

        /// <summary>
        /// This is identification text rather than a command, so it carries no terminator.
        /// </summary>
        public static String IDN_STRING = "QCM200"; //Identification String for QCM200

    }//public class RemoteCommands

}//namespace MelroTor
