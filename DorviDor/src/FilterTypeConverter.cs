using BelraBex;

namespace DorviDor
{
    public class FilterTypeConverter : StringRangeConverter
    {
		    
		/// <summary>
		/// Order matters: the selected index is what gets stored.
		/// </summary>
		private static string[] _tables   = {"None","10 Hz Low-pass"};
        public static string[] getTables()
        {
            return _tables;
        }
		private FilterTypeConverter() : base()
		{	
			AddValues( _tables );
		}
    

    }
}
