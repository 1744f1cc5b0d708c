/*
 * Holds a double observable that carries a value, a unit and a tag, plus an equation-driven
 * observable description. StandardObservable compares, adds and subtracts another observable by
 * reading that observable's value in its own unit through getValue, and it plugs into a property
 * grid through a modal editor and a string-only converter. UserDefinedObservableInfo keeps an
 * equation string that it serializes and pushes into an attached parser. Its Processing method
 * runs the parser on a data point and wraps the number in a typed observable chosen by the runtime
 * type of the units.
 */
using System;
using System.Linq;
using System.Text;

namespace BelraBex
{
    #region StandardObservable
    [Serializable]
    [System.ComponentModel.Editor(typeof(ObservableTypeEditor), typeof(System.Drawing.Design.UITypeEditor))]
    [System.ComponentModel.TypeConverter(typeof(StandardObservableConverter))]
    public class StandardObservable : GenericDoubleObservable, ICloneable, IComparable
    {
        public StandardObservable()
        {
        }

        /// <summary>
        /// Same as the three-argument overload, but with an empty tag.
        /// </summary>
        public StandardObservable(double value, LabUnits unit)
        {
            Value = value;
            Unit = unit;
            Tag = String.Empty;
        }

        public StandardObservable(string tag, double value, LabUnits unit)
        {
            Value = value;
            Unit = unit;
            Tag = tag;
        }
        // Implementation GenericObservable
        public override object Clone()
        {
            return null;
        }

        /// <summary>
        /// The value is printed with the current culture's number format, then a space, then the
        /// unit's own ToString.
        /// </summary>
        public override String ToString()
        {
            return Value.ToString() + " " + Unit.ToString();
        }
        // Implementation LabObservable
        public override double getValue(ObservableInfo info)
        {
            return getValue(info.Units);
        }
        // Implementation LabObservable
        public override double getValue(LabUnits unit)
        {
            return 0;
        }

        // Implementation of IComparable
        public int CompareTo(Object obj)
        {
            if (obj is StandardObservable)
            {
                StandardObservable other = (StandardObservable)obj;
                if (Value > other.getValue(Unit))
                    return 1;
                else if (Value < other.getValue(Unit))
                    return -1;
                else
                    return 0;
            }
            else
                throw new ArgumentException();
        }

        /// <summary>
        /// Both sides must have the same Type or ArgumentException is thrown. The other operand is
        /// read in this object's Unit, so Unit itself never changes; a null argument fails on the
        /// Type access.
        /// </summary>
        public void Add(StandardObservable another)
        {
            if (another.Type != Type)
                throw new ArgumentException();
            else
                Value += another.getValue(Unit);
        }

        /// <summary>
        /// Follows the same rules as Add: types must match, and the other value is read in this
        /// Unit before it is subtracted.
        /// </summary>
        public void Subtract(StandardObservable another)
        {
            if (another.Type != Type)
                throw new ArgumentException();
            else
                Value -= another.getValue(Unit);
        }

        // set value to a specified units
        public void Assign(double value, LabUnits units)
        {
            Value = value;
            Unit = units;
        }

        // always convert a value in base units to other units
        private static double[] _unit_conversion ={1, 0.001, 0.000001, 0.000000001,
													1, 0.001, 0.000001, 0.000000001,
													3600, 60, 1, 0.001, 0.000001, 1,
													100, 1000000,
													1, 0.001, 0.000001, 0.000000001,
													0.016666666666666666, 1.6666666666666667e-05, 1.6666666666666667e-08, 1.6666666666666667e-11,
													0, 2.7777777777777776e-07, 2.7777777777777777e-10, 2.777777777777778e-13,
													1, 0.001, 0.000001, 0.000000001,
													0.016666666666666666, 1.6666666666666667e-05, 1.6666666666666667e-08, 1.6666666666666667e-11,
													0, 2.7777777777777776e-07, 2.7777777777777777e-10, 2.777777777777778e-13,
													1};


        // UITypeEditor for property grid editing by observable editor
        public class ObservableTypeEditor : System.Drawing.Design.UITypeEditor
        {
            public ObservableTypeEditor()
            {
            }

            /// <summary>
            /// Opens the editor on value as LabObservable, which is null when value is another
            /// type. OK returns the editor's observable; any other result returns the original
            /// value unchanged. The using block disposes the dialog on both paths.
            /// </summary>
            public override Object EditValue(System.ComponentModel.ITypeDescriptorContext context,
                                                            System.IServiceProvider provider, Object value)
            {
                using (BelraBex.ObservableEditor editor = new BelraBex.ObservableEditor(value as LabObservable))
                {
                    System.Windows.Forms.DialogResult result = editor.ShowDialog();
                    if (result == System.Windows.Forms.DialogResult.OK)
                    {
                        return editor.Observable;

                    }
                    else
                        return value;
                }
            }

            //  Indicates whether the UITypeEditor provides a form-based (modal) dialog, 
            //  drop down dialog, or no UI outside of the properties window.
            public override System.Drawing.Design.UITypeEditorEditStyle GetEditStyle(System.ComponentModel.ITypeDescriptorContext context)
            {
                // Modal makes the property grid show an ellipsis button that calls EditValue.
                return System.Drawing.Design.UITypeEditorEditStyle.Modal;
            }
        }

        // TypeConverter for property grid editing		
        public class StandardObservableConverter : System.ComponentModel.TypeConverter
        {
            /// <summary>
            /// For a string target this yields "Value (Unit)"; for example, a value of 2.5 with
            /// unit U gives "2.5 (U)". All other cases go to the base converter.
            /// </summary>
            public override object ConvertTo(System.ComponentModel.ITypeDescriptorContext context,
                                         System.Globalization.CultureInfo culture,
                                         object value, Type destinationType)
            {
                if (destinationType == typeof(string) &&
                    value is StandardObservable)
                {
                    StandardObservable obsValue = (StandardObservable)value;
                    return obsValue.Value + " (" + obsValue.Unit + ")";
                }
                return base.ConvertTo(context, culture, value, destinationType);
            }
            public override bool CanConvertTo(System.ComponentModel.ITypeDescriptorContext context,
                                              Type destinationType)
            {
                // Reports true for a StandardObservable target; any other target, string included,
                // is answered by the base TypeConverter.
                if (destinationType == typeof(StandardObservable))
                {
                    return true;
                }
                else return base.CanConvertTo(context, destinationType);
            }

            public override bool CanConvertFrom(System.ComponentModel.ITypeDescriptorContext context, Type sourceType)
            {
                // Returning false makes the grid's text cell read-only, so the value can change
                // only through the modal editor.
                return false;
            }
        }
    }
    #endregion

    #region ObservableInfo
    [Serializable]
    public class UserDefinedObservableInfo : ObservableInfo
    {
        private CParser parser;
        public CParser Parser
        {
            get { return parser; }
            set { parser = value; }
        }
        /// <summary>
        /// The setter copies the equation into the parser only when one is attached; with no parser
        /// it just stores the string.
        /// </summary>
        public String StrEquation
        {
            get { return strEquation; }
            set
            {
                strEquation = value;
                if (parser != null) parser.Line = value;
            }
        }
        private String strEquation = String.Empty;

        #region Constructors
        public UserDefinedObservableInfo(ObservableState activeState, String tag,
               ObservableType type, LabUnits units, Type storageType, AxisType aType,
               ObservableInfoType obsInfoType, String description = "",
               bool bVisible = true, bool bExport = true)
            : base(activeState, tag, type, units, storageType, aType, obsInfoType, description, bVisible, bExport)
        {
        }

        /// <summary>
        /// Restores the equation from the "strEquation" entry that GetObjectData writes. The parser
        /// is not stored, so Parser stays null after deserialization until it is set again.
        /// </summary>
        protected UserDefinedObservableInfo(System.Runtime.Serialization.SerializationInfo info,
                        System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        {
            CommonInit();
            strEquation = info.GetString("strEquation");
        }

        public UserDefinedObservableInfo()
        {
            CommonInit();
        }
        #endregion

        // common init for constructor
        private void CommonInit()
        {
        }

        //from ISerializable
        public override void GetObjectData(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
        {
            // This key must match the one the deserialization constructor reads.
            info.AddValue("strEquation", strEquation);

            base.GetObjectData(info, context);
        }

        /// <summary>
        /// Needs Parser to be set. The point, the Calculate mode and the equation are loaded before
        /// Analyze runs, and the Line assignment overrides whatever was set earlier. If Analyze
        /// fails, null is returned.
        /// </summary>
        public override LabObservable Processing(LabAction action, LabDataPoint point)
        {
            Double observableValue = 0d;
            parser.Point = point;
            parser.Mode = CParser.eMode.Calculate;
            parser.Line = strEquation;
            LabUnits labUnits = LabUnits.None;
            if (parser.Analyze(out observableValue))
            {
                // The result is tagged with this info's Tag and expressed in the default units
                // that LabUnitsManager gives for Units.
                labUnits = LabUnitsManager.GetDefaultUnits(Units);
                return MakeObservable(this.Tag, labUnits, typeof(double), observableValue);
            }
            return null;
        }

        // make an observable based on the units passed
        public LabObservable MakeObservable(string tag, LabUnits units, Type _obType, object dataValue)
        {
            if (!(dataValue is double)) return null;
            LabObservable newObservable = null;

            // create a new observable and initialize it

            if (units is VoltageUnits) newObservable = new VoltageObservable(tag, (double)dataValue, (VoltageUnits)units);
            else if (units is CurrentUnits) newObservable = new CurrentObservable(tag, (double)dataValue, (CurrentUnits)units);
            else if (units is TemperatureUnits) newObservable = new TemperatureObservable(tag, (double)dataValue, (TemperatureUnits)units);
            else if (units is TimeUnits) newObservable = new TimeObservable(tag, (double)dataValue, (TimeUnits)units);
            else if (units is AreaUnits) newObservable = new AreaObservable(tag, (double)dataValue, (AreaUnits)units);
            else if (units is FrequencyUnits) newObservable = new FrequencyObservable(tag, (double)dataValue, (FrequencyUnits)units);
            else if (units is ResistanceUnits) newObservable = new ResistanceObservable(tag, (double)dataValue, (ResistanceUnits)units);
            else if (units is AngleUnits) newObservable = new PhaseObservable(tag, (double)dataValue, (AngleUnits)units);
            else if (units is PressureUnits) newObservable = new PressureObservable(tag, (double)dataValue, (PressureUnits)units);
            else if (units is NumericalUnits) newObservable = new NumericObservable(tag, (double)dataValue, (NumericalUnits)units);
            else if (units is VRateUnits) newObservable = new VRateObservable(tag, (double)dataValue, (VRateUnits)units);
            else if (units is ARateUnits) newObservable = new ARateObservable(tag, (double)dataValue, (ARateUnits)units);
            else if ((units is UserDefinedUnits)) 
                newObservable = new UserObservable(tag, (double)dataValue, (UserDefinedUnits)units);

            // Still null when units matched none of the listed unit types, including a null units
            // argument.
            return newObservable;


        }
    }

    #endregion
}
