/*
 * Builds the text commands for a line protocol whose lines end with TERMINATOR. It provides fixed
 * command strings, formatter methods that place their arguments after a command name, and
 * MakeQuery, which turns a command into its query form. The formatted commands end in a space plus
 * TERMINATOR, so ADDSCN(5) yields "ADDSCN 5 \r\n". Some constants already include TERMINATOR,
 * while others hold only the bare name.
 */
using System;
using System.Globalization;

namespace DorviDor
{
    public class RemoteCommands
    {
        /// <summary>
        /// Static initializers run in textual order, so TERMINATOR must stay declared above the
        /// fields that concatenate it; otherwise they would pick up null and lose the terminator.
        /// Those constants capture the value once, while the formatter methods read TERMINATOR on
        /// every call.
        /// </summary>
        public static string TERMINATOR = "\r\n";
        public static string DELIMITER = ";";

        // System Commands
        public static string ADCCLK = "ADCCLK";
        public static string CLRBD = "CLRBD" + TERMINATOR;
        public static string GETREG = "$GETRR?";
        public static string STOPBINARYDATA = "GETBDA 0" + TERMINATOR;
        public static string GETBINARYDATA = "GETBDA 1" + TERMINATOR;
        public static string GETBINARYDATA_NOCR = "GETBDA 1";
        public static string GETBDP = "GETBDP?" + TERMINATOR;
        public static string FPGARV = "FPGARV?" + TERMINATOR;
        public static string MACADR = "MACADR";
        public static string IDN = "*IDN?" + TERMINATOR;
        public static string IDN_HEADER = "NORRELIX,EC100,0";
        public static string IDN_STRING = "NORRELIX,EC";

        /// <summary>
        /// Unlike CIPERD, PFBACK, PHOLDT and SMPPAR, these integer formatters pass no culture, so
        /// they format with the current thread culture.
        /// </summary>
        public static string ADDSCN(int value) { return string.Format("ADDSCN {0} {1}", value, TERMINATOR); }
        public static string AUTOTB(int value) { return string.Format("AUTOTB {0} {1}", value, TERMINATOR); }
        public static string BRENAB(int value) { return string.Format("BRENAB {0} {1}", value, TERMINATOR); }
        public static string CEENAB(int value) { return string.Format("CEENAB {0} {1}", value, TERMINATOR); }
        public static string CLBWTH(int value) { return string.Format("CLBWTH {0} {1}", value, TERMINATOR); }
        public static string CELIMT(int value) { return string.Format("CELIMT {0} {1}", value, TERMINATOR); }
        public static string CELIMV(int value) { return string.Format("CELIMV {0} {1}", value, TERMINATOR); }
        /// <summary>
        /// CIDLAY places both values before the terminator, so CIDLAY(3, 7) gives "CIDLAY 3 7
        /// \r\n".
        /// </summary>
        public static string CIDLAY(int value1, int value2) { return string.Format("CIDLAY {0} {1} {2}", value1, value2, TERMINATOR); }
        public static string CICORR(int value) { return string.Format("CICORR {0} {1}", value, TERMINATOR); }
        /// <summary>
        /// The value is formatted with the invariant culture, so the decimal separator is always
        /// a period.
        /// </summary>
        public static string CIPERD(float value) { return string.Format(CultureInfo.InvariantCulture, "CIPERD {0} {1}", value, TERMINATOR); }
        public static string CIOPEN(int value) { return string.Format("CIOPEN {0} {1}", value, TERMINATOR); }
        public static string DCNTRL(int value) { return string.Format("DCNTRL {0} {1}", value, TERMINATOR); }
        public static string DIAGMD(int value) { return string.Format("DIAGMD {0} {1}", value, TERMINATOR); }
        public static string ECMODE(int value) { return string.Format("ECMODE {0} {1}", value, TERMINATOR); }
        public static string EADCRG(int value) { return string.Format("EADCRG {0} {1}", value, TERMINATOR); }
        public static string IRANGE(ushort index) { return string.Format("IRANGE {0} {1}", index, TERMINATOR); }
        public static string IRENAB(ushort index) { return string.Format("IRENAB {0} {1}", index, TERMINATOR); }
        public static string IRNAUT(ushort index) { return string.Format("IRNAUT {0} {1}", index, TERMINATOR); }
        public static string IRTYPE(ushort index) { return string.Format("IRTYPE {0} {1}", index, TERMINATOR); }
        public static string LPFILE(int index) { return string.Format("LPFILE {0} {1}", index, TERMINATOR); }
        public static string LPFILI(int index) { return string.Format("LPFILI {0} {1}", index, TERMINATOR); }
        public static string EADCFL(int index) { return string.Format("EADCFL {0} {1}", index, TERMINATOR); }
        public static string IADCFL(int index) { return string.Format("IADCFL {0} {1}", index, TERMINATOR); }
        /// <summary>
        /// NULCMD appends TERMINATOR directly with no space after the argument, so NULCMD("x")
        /// gives "NULCMD x\r\n".
        /// </summary>
        public static string NULCMD(string str) { return "NULCMD " + str + TERMINATOR; }
        public static string PDATAP(ushort index, int value) { return string.Format("PDATAP {0} {1} {2}", index, value, TERMINATOR); }
        /// <summary>
        /// The invariant culture keeps a period as the decimal separator, so PFBACK(0.5) gives
        /// "PFBACK 0.5 \r\n".
        /// </summary>
        public static string PFBACK(double value) { return string.Format(CultureInfo.InvariantCulture, "PFBACK {0} {1}", value, TERMINATOR); }
        public static string PHOLDT(int step, double time) {
            // A zero hold time yields an empty string instead of a command, so concatenating this
            // result adds nothing for that step.
            if (time == 0) return string.Empty;
            return string.Format(CultureInfo.InvariantCulture, "PHOLDT {0} {1} {2}", step, time, TERMINATOR); 
        }
        /// <summary>
        /// The format puts a space between the value and the terminator, like the other formatted
        /// commands.
        /// </summary>
        public static string PLIMIT(uint steps) { return string.Format("PLIMIT {0} {1}", steps, TERMINATOR); }
        public static string PSTEPS(int value) { return string.Format("PSTEPS {0} {1}", value, TERMINATOR); }
        public static string ROTATE(int value) { return string.Format("ROTATE {0} {1}", value, TERMINATOR); }
        /// <summary>
        /// The method is named SMPPAR but emits a command beginning "$SMPRT", with dsr first and
        /// then avg.
        /// </summary>
        public static string SMPPAR(double dsr, int avg) { return string.Format(CultureInfo.InvariantCulture, "$SMPRT {0} {1} {2}", dsr, avg, TERMINATOR); }
        public static string VERBMD(int value) { return string.Format("VERBMD {0} {1}", value, TERMINATOR); }
        public static string BSTRTY(int value) { return string.Format("BSTRTY {0} {1}", value, TERMINATOR); }
        public static string BSTREN(int value) { return string.Format("BSTREN {0} {1}", value, TERMINATOR); }

        /// <summary>
        /// Takes the text before the first space and appends "?" and the delimiter, so "ADDSCN 5
        /// \r\n" becomes "ADDSCN?\r\n". A command with no space is used whole, so a bare name such
        /// as "RAMPRT" becomes "RAMPRT?\r\n". A null command throws NullReferenceException.
        /// </summary>
        public static string MakeQuery(string command, string delimeter = "\r\n")
        {
            string cStr = string.Empty;
            int ind = command.IndexOf(' ');
            if (ind < 0) cStr = command;
            else
            {
                cStr = command.Substring(0, ind);
            }
            cStr = cStr + "?" + delimeter;
            return cStr;
        }

        // Routines
        public static string RAMPRT = "RAMPRT";
        public static string RAMPDT = "RAMPDT";
        public static string RAMPCM = "RAMPCM";
        /// <summary>
        /// The field named EASYCV holds the text "RAMPCV".
        /// </summary>
        public static string EASYCV = "RAMPCV";
        public static string RAMPCY = "RAMPCY";
        public static string RAMPEN = "RAMPEN";
        public static string RAMPRS = "RAMPRS";
        public static string PSTART = "PSTART";
        public static string RAMPPT = "RAMPPT";
        public static string RAMPST = "RAMPST";
        public static string RAMPPG = "RAMPPG";
        public static string PPROGM = "PPROGM";
        public static string SCANTP = "SCANTP";
        public static string SCANEM = "SCANEM";
        public static string SETRG = "$SETRG";
        public static string PLINIT = "PLINIT" + TERMINATOR;
        public static string PLSTOP = "PLSTOP" + TERMINATOR;

        /// <summary>
        /// These are integer codes 0 to 5, not command strings.
        /// </summary>
        public static int CVPARAM = 0;
        public static int LSVPARAM = 1;
        public static int INFHOLD = 2;
        public static int TIMEDHOLD = 3;
        public static int ARMCV = 4;
        public static int ARMLSV = 5;
        public static string EISRST = "EISRST";
        public static string EISOUT = "EISOUT";
        public static string VLEVEL = "VLEVEL";
        public static string ILEVEL = "ILEVEL";
        public static string GETRTD = "GETRTD";
        public static string ANYRTD = "ANYRTD";
        /// <summary>
        /// PRESET, PLINIT and PLSTOP include TERMINATOR; the other routine names in this group do
        /// not.
        /// </summary>
        public static string PRESET = "PRESET" + TERMINATOR;
    }
}
