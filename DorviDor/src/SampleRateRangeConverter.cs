/*
 * Converts sample intervals for a property grid. Nine labels from 1024 down to 4 µsec form the
 * choice list. ConvertTo renders a LabObservable as a whole number with a time unit, and
 * ConvertFrom parses such text back into a TimeObservable.
 */
using System;
using System.ComponentModel;
using BelraBex;

namespace DorviDor
{
    public class SampleRateRangeConverter : StringRangeConverter
    {
        string[] _tables = { "1024 µsec", "512 µsec", "256 µsec", "128 µsec", "64 µsec", "32 µsec", "16 µsec", "8 µsec", "4 µsec" };
        public SampleRateRangeConverter() : base()
		{	
			AddValues( _tables );
		}
        public override object ConvertTo(ITypeDescriptorContext context,
                             System.Globalization.CultureInfo culture,
                             object value,
                             Type destType)
        {
            if (destType == typeof(System.String) &&
               value is LabObservable )
            {
                try
                {
                    LabObservable obs = (LabObservable)value;
                    int val = (int)obs.getValue(TimeUnits.usec);
                    string sUnits = string.Empty;
                    // Values up to 1024 stay in microseconds. Values up to 500000 are shown in
                    // msec and larger ones in sec, both by integer division, so 2048 becomes "2
                    // msec" and 2000000 becomes "2 sec".
                    if (val <= 1024)
                        sUnits = "usec";
                    else
                        if (val <= 500 * 1000)
                        {
                            val = val / (1000);
                            sUnits = "msec";
                        }
                        else
                        {
                            val = val / (1000 * 1000);
                            sUnits = "sec";
                        }
                    return val.ToString() + " " + sUnits;
                }
                catch( Exception )
                {
                    // Any failure during formatting is replaced by this generic exception, which
                    // loses the original exception type.
                    throw new Exception("Cant convert to value!");
                }
            }
            else
                return base.ConvertTo(context, culture, value, destType);

        }
    
        public override object ConvertFrom(ITypeDescriptorContext context, System.Globalization.CultureInfo info, object value)
        {
		    if( value is string )
            {
                try
                {
                    string s = (string)value;
                    string units = string.Empty;
                    string tunits = string.Empty;
                    // Expects a number, one space, then a unit. A missing unit token throws inside
                    // the try and ends in the ArgumentException below.
                    string[] sArr = s.Split(' ');
                    tunits   = sArr[0];
                    units = sArr[1];
                    
                    // Int16 parsing rejects fractions and anything outside -32768 to 32767.
                    int time = Convert.ToInt16(tunits);
                    LabUnits time_units = TimeUnits.msec;
                    // Only "sec" and "msec" match exactly. Any other unit, including the "µsec" of
                    // the list labels and the "usec" from ConvertTo, is taken as microseconds, so
                    // "512 µsec" yields 512 usec.
                    if (units.CompareTo("sec") == 0)
                        time_units = TimeUnits.sec;
                    else
                        if (units.CompareTo("msec") == 0)
                           time_units = TimeUnits.msec;
                        else
                            time_units = TimeUnits.usec;

                    TimeObservable result = new TimeObservable(time, (TimeUnits)time_units);
                    return result;
                }
                catch{ }
                throw new System.ArgumentException("Can not convert '" + (string)value + "' to type SerialSettings");
            }
            return base.ConvertFrom(context, info, value);
        }

    }
}
