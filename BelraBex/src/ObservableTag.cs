/*
 * Collects tag strings as public static fields, each set to a string equal to its field name
 * except Def. The fields are not readonly, so an assignment anywhere changes the tag seen by every
 * user.
 */
namespace BelraBex
{
	public class ObservableTag
	{
		/// <summary>
		/// All members are static, so instances carry no state.
		/// </summary>
		public ObservableTag ()
		{

		}

        /// <summary>
        /// Because ObservableInfo hashes by tag and, in its base form, compares by tag, infos built
        /// with the same field here are equal and share a hash.
        /// </summary>
        public static string I = "I";
        public static string E = "E";
        public static string TEMP = "TEMP";
        public static string T = "T";
        public static string CE = "CE";
        public static string S_AUX = "S_AUX";
        public static string AUX1 = "AUX1";
        public static string AUX2 = "AUX2";
        public static string AUX3 = "AUX3";
        public static string F = "F";
        public static string R = "R";
        public static string CEPot = "CEPot";
        public static string State = "State";
        public static string Def = "";


        public static string CALC_E = "CALC_E";
        public static string CALC_I = "CALC_I";

        public static string E_SAMPLED = "E_SAMPLED";
        public static string I_SAMPLED = "I_SAMPLED";

        public static string E_SAMPLED_DIFF = "E_SAMPLED_DIFF";
        public static string E_SAMPLED_FORWARD = "E_SAMPLED_FORWARD";
        public static string E_SAMPLED_REVERSED = "E_SAMPLED_REVERSED";
        public static string E_SAMPLED_NORMAL = "E_SAMPLED_NORMAL";
        public static string E_SAMPLED_NORMAL_DIFF = "E_SAMPLED_NORMAL_DIFF";


        public static string I_SAMPLED_DIFF = "I_SAMPLED_DIFF";
        public static string I_SAMPLED_FORWARD = "I_SAMPLED_FORWARD";
        public static string I_SAMPLED_REVERSED = "I_SAMPLED_REVERSED";
        public static string I_SAMPLED_NORMAL = "I_SAMPLED_NORMAL";
        public static string I_SAMPLED_NORMAL_DIFF = "I_SAMPLED_NORMAL_DIFF";


        public static string Z = "Z";
        public static string ZR = "ZR";
        public static string ZI = "ZI";
        public static string PHASE = "PHASE";
        public static string FIT_PHASE = "FIT_PHASE";
        public static string FIT_MAG = "FIT_MAG";



        public static string RAMP_STATUS = "RAMP_STATUS";
        public static string RAMP_CYCLE = "RAMP_CYCLE";

        public static string PULSE_STATUS = "PULSE_STATUS";
        public static string PULSE_EDGE = "PULSE_EDGE";
        public static string PULSE_SYNC_TOGGLE = "PULSE_SYNC_TOGGLE";

        public static string ARBITRARY_WAVEFORM_STATUS = "ARBITRARY_WAVEFORM_STATUS";
        public static string ARBITRARY_WAVEFORM_TOGGLE = "ARBITRARY_WAVEFORM_TOGGLE";

        public static string CE_BIT = "CE_BIT";
        public static string CURRENT_RANGE = "CURRENT_RANGE";

        public static string FREQUENCY_TOGGLE = "FREQUENCY_TOGGLE";

    }
}
