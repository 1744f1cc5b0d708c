/*
 * Holds five integer instrument settings (voltage ADC range, timebase state, rotator value, and
 * the voltage and current ADC filter indices) for editing in a property grid and for binary
 * serialization. Each property setter stores its value. When the parent settings object has an
 * instrument and is not marked local, the setter also sends the value to the instrument at once.
 * UpdateInstrument sends all five values together. The parent link is not serialized, so after
 * deserialization or the parameterless constructor, SetParent must be called before any setter or
 * UpdateInstrument runs.
 */
using System;
using System.ComponentModel;
using System.Runtime.Serialization;
using BelraBex;

namespace DorviDor
{
    [Serializable]
	[TypeConverter(typeof(CMiscSettings.CMiscsettingsConverter))]
    public class CMiscSettings : CSettings
    {		
	    public CMiscSettings()
	    {
	    }
        public CMiscSettings( ECInstrumentSettings parent )
        {
            _parent = parent ;
        }
        public void SetParent(ECInstrumentSettings parent)
        {
	        _parent = parent;
        }
	    
        /// <summary>
        /// Restores the five values under the same keys that GetObjectData writes. If a key is
        /// renamed in only one place, or is missing from older data, GetValue throws. _parent stays
        /// null here.
        /// </summary>
        protected CMiscSettings(SerializationInfo info, StreamingContext context):
			base( info, context )
        {
            _EadcRange = (int)info.GetValue("EadcRange", typeof(int));
            _timebaseState = (int)info.GetValue("timebaseState", typeof(int));
            _rotatorSettings = (int)info.GetValue("rotatorSettings", typeof(int));
            
            _iadcfilterType = (int)info.GetValue("iadcfiltertype", typeof(int));
            _eadcfilterType = (int)info.GetValue("eadcfiltertype", typeof(int));
        }

        /// <summary>
        /// Writes the base data first, then the five values. The key strings must stay identical to
        /// those read in the deserialization constructor, mixed casing included.
        /// </summary>
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);

	        info.AddValue("EadcRange", _EadcRange);
	        info.AddValue("timebaseState", _timebaseState);
	        info.AddValue("rotatorSettings", _rotatorSettings);
            
            info.AddValue("iadcfiltertype", _iadcfilterType);
	        info.AddValue("eadcfiltertype", _eadcfilterType);
        }

	    /// <summary>
	    /// Pushes all five stored values to the instrument and, unlike the setters, ignores BLocal.
	    /// Any exception, including one from a null _parent, stops the remaining calls and yields
	    /// false; values already sent stay sent. With no instrument attached, nothing is sent and
	    /// the result is still true.
	    /// </summary>
	    public bool UpdateInstrument()
	    {
		    bool bUpdated = true;
            try
            {
                if (_parent.Instrument != null)
                {
                    _parent.Instrument.SetEACDRange(_EadcRange);
                    _parent.Instrument.SetTimeBase(_timebaseState);
                    _parent.Instrument.SetRotator(_rotatorSettings);
                    _parent.Instrument.SetIADCFilterType(_iadcfilterType);
                    _parent.Instrument.SetEADCFilterType(_eadcfilterType);
                }
            }
            catch (Exception)
            {
                bUpdated = false;
            }
		    return bUpdated;
	    }

	    /// <summary>
	    /// Shows a fixed placeholder instead of any setting values.
	    /// </summary>
	    public override string ToString()
	    {
		    return "(...)";
	    }      
	    
	    /// <summary>
	    /// Owning settings object; every setter reads its Instrument and BLocal, so it must be set
	    /// before any property is assigned.
	    /// </summary>
	    private ECInstrumentSettings _parent;

        private int _EadcRange = 2;
		[DisplayName("ADC Range")]    
		[Description("ADC Range")]    
		[RefreshProperties(RefreshProperties.All)]    
		[Category("Parameters")]    
		[TypeConverter(typeof(EadcRangeConverter))]
		public int EadcRange
		{
            get { return _EadcRange; }
            // Stores the value first, then forwards it only when an instrument is attached and the
            // parent is not local. In local mode the value is only kept, and it reaches the
            // instrument through UpdateInstrument. The other four setters follow this same
            // pattern.
            set 
            { 
                _EadcRange = value;
                if (_parent.Instrument != null && !_parent.BLocal)
                {
                    _parent.Instrument.SetEACDRange(_EadcRange);
                }
            }
		}
        public class EadcRangeConverter : StringRangeConverter
        {		    
		    /// <summary>
		    /// Labels shared by all instances; the field default of 2 is the position of the last
		    /// label.
		    /// </summary>
		    private static string[] _tables   = {"±2V","±5V","±15V"};
            public static string[] getTables()
            {
                return _tables;
            }
		    private EadcRangeConverter() : base()
		    {	
			    AddValues( _tables );
		    }
         }

        private int _timebaseState = 0;
        [Category("Parameters")]    
		[DisplayName("Timebase State")]    
		[Description("Timebase State")]    
		[TypeConverter(typeof(TimebaseConverter))]
        [RefreshProperties(RefreshProperties.All)]    
        public int TimebaseState
        {
            get { return _timebaseState; }
            set 
            {
                _timebaseState = value;
                if (_parent.Instrument != null && !_parent.BLocal)
                {                    
                    _parent.Instrument.SetTimeBase(_timebaseState);
                }
            }
        }
        public class TimebaseConverter : StringRangeConverter
        {
            private static string[] _tables = { "Auto", "Manual" };
            public static string[] getTables()
            {
                return _tables;
            }
            private TimebaseConverter()
                : base()
            {
                AddValues(_tables);
            }
        }

        private int _rotatorSettings = 0;
        /// <summary>
        /// The setter itself does no check on the 0 to 10000 bound; it stores and forwards any
        /// integer.
        /// </summary>
        [RangeValidationAttribute(0,10000)]
        [Category("Parameters")]    
		[DisplayName("Rotaror Settings")]
		[Description("Rotator Settings  (0-10000) mV")]  
        [RefreshProperties(RefreshProperties.All)]    
        public int RotatorSettings
        {
            get { return _rotatorSettings; }
            set 
            {
                _rotatorSettings = value;
                if (_parent.Instrument != null && !_parent.BLocal)
                {
                    _parent.Instrument.SetRotator(_rotatorSettings);
                }
            }
        }
       
        private int _eadcfilterType = 2;
        [Category("Filter Settings")]    
		[DisplayName("ADC Filter:Voltage")]    
		[Description("Select voltage adc filter")]    
		[TypeConverter(typeof(ACDFilterConverter))]
        [RefreshProperties(RefreshProperties.All)]    
        public int EADCfilterType
        {
            get { return _eadcfilterType; }
            set 
            { 
                _eadcfilterType = value;
                if (_parent.Instrument != null && !_parent.BLocal)
                {
                    _parent.Instrument.SetEADCFilterType(_eadcfilterType);
                }
            }
        }
        /// <summary>
        /// Looks up the stored index in the filter labels. The default 2 gives "10 kHz
        /// (anti-alias)", and any index outside 0 to 2 throws IndexOutOfRangeException.
        /// </summary>
        public string GetEADCFilterName()
        {
            return ACDFilterConverter.getTables()[_eadcfilterType];
        }

        private int _iadcfilterType = 2;
        [DisplayName("ADC Filter:Current")]    
        [TypeConverter(typeof(ACDFilterConverter))]
        [Description("Select current adc filter")]    
        [Category("Filter Settings")]    
        [RefreshProperties(RefreshProperties.All)]    
        public int IADCfilterType
        {
            get { return _iadcfilterType; }
            set 
            { 
                _iadcfilterType = value;
                if (_parent.Instrument != null && !_parent.BLocal)
                {
                    _parent.Instrument.SetIADCFilterType(_iadcfilterType);
                }
            }
        }
        public string GetIADCFilterName()
        {
            // Same lookup, but through the property getter, with the same 0 to 2 bound.
            return ACDFilterConverter.getTables()[IADCfilterType];
        }
        /// <summary>
        /// Index of the ACDFilterConverter table; 0 applies no filter.
        /// </summary>
        public enum ADCfilterType { filterOff = 0 };
        public class ACDFilterConverter : StringRangeConverter
        {
            private static string[] _tables = { "None", "10 Hz lowpass", "10 kHz (anti-alias)" };
            public static string[] getTables()
            {
                return _tables;
            }
            private ACDFilterConverter()
                : base()
            {
                AddValues(_tables);
            }
        }
       
        /// <summary>
        /// Lets a property grid show this object as an expandable node.
        /// </summary>
        private class CMiscsettingsConverter : ExpandableObjectConverter
        {
            public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
            {
                // Reports conversion to this same type as supported, on top of whatever the base
                // allows.
                if (destinationType == typeof(CMiscSettings))
                    return true;
                return base.CanConvertTo(context, destinationType);
            }

            public override object ConvertTo(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value, Type destinationType)
            {
                // As text, this object becomes an empty string, so its collapsed row shows no
                // summary. Other conversions fall through to the base.
                if ((destinationType == typeof(System.String)) &&
                    (value is CMiscSettings))
                {
                    CMiscSettings TheComplexType = (CMiscSettings)value;

                    return string.Empty;
                }
                return base.ConvertTo(context, culture, value, destinationType);

            }
        }
    }
}
