/*
 * Builds choice lists of current ranges, with parallel numeric tables (range, maximum, maximum
 * rate, minimum rate) indexed like the labels. MakeCurrentRangeConverter fills an instance with
 * either the ten standard decades from 1A down to 1nA or a single 5A, 10A or 20A entry, and sets
 * OffsetIndex to match. GetUnits maps a standard-table position to a unit. When editing an
 * ECInstrumentSettings, GetStandardValuesExclusive copies that object's converter labels into this
 * one, and GetStandardValues then lists them.
 */
using System.Collections.Generic;
using System.ComponentModel;
using BelraBex;

namespace DorviDor
{
    public class CurrentRangeConverter : StringRangeConverter
    {
        public enum CurrentRangeType
        {
            None,
            Standard,
            Only_5A,
            Only_10A,
            Only_20A
        }

        /// <summary>
        /// Adds no labels or table values; MakeCurrentRangeConverter fills them after construction
        /// according to the type.
        /// </summary>
        protected CurrentRangeConverter(CurrentRangeType eType)
        {
            _currentRangeType = eType;
        }
        /// <summary>
        /// Adds the ten standard labels, which the field initializer sets before this body runs.
        /// The type stays None and the numeric tables stay empty.
        /// </summary>
        protected CurrentRangeConverter():base()
        {
            AddValues( _tables );
        }

        private int _offsetIndex = 0;
        /// <summary>
        /// Position of this converter's first entry in a combined numbering: 0 for the standard
        /// table, and 10, 11 or 12 for the single-entry types, which follow the standard indices 0
        /// to 9.
        /// </summary>
        public int OffsetIndex
        {
            get { return _offsetIndex; }
            protected set { _offsetIndex = value; }
        }
        
        // Numeric tables in mA (rates in mA/s), indexed like the labels.
        private List<double> _currentRangeTable = new List<double>();
        private List<double> _currentRangeMaxTable = new List<double>();
        private List<double> _maxRateTable = new List<double>();
        private List<double> _minRateTable = new List<double>();

        public List<double> CurrentRangeTableValues { get { return _currentRangeTable; } }
        public List<double> CurrentRangeMaxTableValues { get { return _currentRangeMaxTable; } }
        public List<double> MaxRateTableValues { get { return _maxRateTable; } }
        public List<double> MinRateTableValues { get { return _minRateTable; } }

        /// <summary>
        /// These methods append without clearing, so calling one twice duplicates entries. The four
        /// tables line up with the labels only when each is extended in step.
        /// </summary>
        public void AddValuesToCurrentRangeTable(double[] values) { _currentRangeTable.AddRange(values); }
        public void AddValuesToCurrentRangeMaxTable(double[] values) { _currentRangeMaxTable.AddRange(values); }
        public void AddValuesToMaxRateTable(double[] values) { _maxRateTable.AddRange(values); }
        public void AddValuesToMinRateTable(double[] values) { _minRateTable.AddRange(values); }
        public void AddValueToCurrentRangeTable(double value) { _currentRangeTable.Add(value); }
        public void AddValueToCurrentRangeMaxTable(double value) { _currentRangeMaxTable.Add(value); }
        public void AddValueToMaxRateTable(double value) { _maxRateTable.Add(value); }
        public void AddValueToMinRateTable(double value) { _minRateTable.Add(value); }

		/// <summary>
		/// getTables returns these ten labels for every instance, whatever its type, single-entry
		/// converters included.
		/// </summary>
		string[] _tables = {"1A","100mA","10mA","1mA", "100µA","10µA","1µA","100nA","10nA","1nA"};
		CurrentRangeType _currentRangeType = CurrentRangeType.None;
        /// <summary>
        /// Changes only the recorded type; labels and tables are not rebuilt.
        /// </summary>
        public CurrentRangeType CurrentRangeType1
        {
            get { return _currentRangeType; }
            set { _currentRangeType = value; }
        }
		
        /// <summary>
        /// Returns null for None or any unlisted value, so callers must check the result.
        /// </summary>
        public static CurrentRangeConverter MakeCurrentRangeConverter(CurrentRangeType eType)
		{
			string[] tables = {"1A","100mA","10mA","1mA", "100µA","10µA","1µA","100nA","10nA","1nA"};
			double[] range  = { 1000,100,10,1,0.1,0.01,0.001,0.0001,0.00001,0.000001};
			double[] maxRate= { 1000,200,20,2,0.2,0.02,0.002,0.0002,0.00002,0.000002};
			double[] maxRange=  {1000,200,20,2,0.2,0.02,0.002,0.0002,0.00002,0.000002};
			double[] minRate= { 1,0.1,0.01,0.001,0.0001,0.00001,0.000001,0.0000001,0.00000001,0.000000001};            
		
			CurrentRangeConverter converter = new CurrentRangeConverter( eType );

            switch (eType)
            {
                // Example: position 1 ("100mA") gets range 100, maximum 200, maximum rate 200 and
                // minimum rate 0.1. Each maximum is twice the nominal range, except for 1A, where
                // both are 1000.
                case CurrentRangeType.Standard:
				    converter.AddValues( tables );
				    converter.AddValuesToCurrentRangeTable( range );
				    converter.AddValuesToCurrentRangeMaxTable( maxRange );
				    converter.AddValuesToMaxRateTable( maxRate );
				    converter.AddValuesToMinRateTable( minRate );
                    converter.OffsetIndex = 0;
                    break;
                // A single entry whose nominal range (2500) is half its maximum (5000); the 10A
                // and 20A cases follow the same pattern.
                case CurrentRangeType.Only_5A:
                    converter.AddValue("5A");
                    converter.AddValueToCurrentRangeTable(2500);
                    converter.AddValueToCurrentRangeMaxTable(5000);
                    converter.AddValueToMaxRateTable(5000);
                    converter.AddValueToMinRateTable(2.5);
                    converter.OffsetIndex = 10;
                    break;
                case CurrentRangeType.Only_10A:
                    converter.AddValue("10A");
                    converter.AddValueToCurrentRangeTable(5000);
                    converter.AddValueToCurrentRangeMaxTable(10000);
                    converter.AddValueToMaxRateTable(10000);
                    converter.AddValueToMinRateTable(5);
                    converter.OffsetIndex = 11;
                    break;
                case CurrentRangeType.Only_20A:
                    converter.AddValue("20A");
                    converter.AddValueToCurrentRangeTable(10000);
                    converter.AddValueToCurrentRangeMaxTable(20000);
                    converter.AddValueToMaxRateTable(20000);
                    converter.AddValueToMinRateTable(10);
                    converter.OffsetIndex = 12;
                    break;

                case CurrentRangeType.None:
                default:
                    return null;
            }
			    

			return converter;
		}

        public string[] getTables()
        {
            return _tables;
        }
        /// <summary>
        /// Returns the base list itself rather than a copy, so a caller's changes alter this
        /// converter's choices.
        /// </summary>
        public List<string> getValues()
        {
            return base._values;
        }

        /// <summary>
        /// Follows the standard label positions regardless of type or OffsetIndex. Position 0 gives
        /// A, 1 to 3 give mA, 4 to 6 give uA, and anything else, negatives and 7 upward included,
        /// gives nA. For example, 4 ("100µA") gives uA.
        /// </summary>
        public CurrentUnits GetUnits( int index )
        {
            if (index == 0)
                return CurrentUnits.A;
            else if ( index > 0 && index <= 3 )
                return CurrentUnits.mA;
            else
                if ( index > 3 && index <= 6 )
                    return CurrentUnits.uA;
            return CurrentUnits.nA;
        }
    
        public override TypeConverter.StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
        {
            return new StandardValuesCollection( _values );
        }
        public override bool GetStandardValuesExclusive(ITypeDescriptorContext context)
        {
            // When the edited object is an ECInstrumentSettings, this converter's labels are
            // replaced by a copy of that object's converter labels, so a later GetStandardValues
            // lists those. The answer is always true, which limits input to the list.
            ECInstrumentSettings Settings = context.Instance as ECInstrumentSettings;
            if ( Settings != null)
            {
                CurrentRangeConverter converter = Settings.CurrentRangeConverter;
                _values.Clear();
                for (int i = 0; i < converter._values.Count; ++i)
                    _values.Add(converter._values[i]);
            }
            return true;
        }
    }
}
