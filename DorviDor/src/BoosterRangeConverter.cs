/*
 * Supplies four fixed booster labels, from none up to 20V/20A, as a choice list; getTables returns
 * the shared static array.
 */
using BelraBex;

namespace DorviDor
{
    public class BoosterRangeConverter : StringRangeConverter
    {
		    
		private static string[] _tables   = {"No booster","20V/5A booster","20V/10A booster","20V/20A booster"};
        public static string[] getTables()
        {
            return _tables;
        }
		private BoosterRangeConverter() : base()
		{	
			AddValues( _tables );
		}
    

    }
}
