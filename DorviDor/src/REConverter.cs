using System.ComponentModel;

namespace DorviDor
{
    /// <summary>
    /// Drop-down of the reference electrodes whose potential ECInstrument.ActiveRE knows.
    /// </summary>
    public class REConverter : StringConverter
    {
        private static string[] _tables = { "SHE", "SCE", "Ag/AgCl/KCl(satured)" };

        public override bool GetStandardValuesSupported(ITypeDescriptorContext context)
        {
            return true;
        }

        public override StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
        {
            return new StandardValuesCollection(_tables);
        }
    }
}
