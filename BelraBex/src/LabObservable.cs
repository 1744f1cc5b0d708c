/*
 * Models a measured quantity as a number with a unit, a tag and a kind, and gives arithmetic on
 * it. The abstract base supplies inert defaults: Value reads 0 and ignores writes, there is no
 * unit, the tag is empty and the kind is None. The concrete classes keep the number in a byte,
 * UInt16 or UInt32 field, and the abstract double variant keeps it in a double; all of them expose
 * it as a double through Value. Adding or subtracting first requires both operands to report the
 * same Type. It then reads the right operand through getValue in the left operand's unit and
 * writes the result back into the left operand.
 */
using System;
using System.ComponentModel;
using BelraBex;

namespace BelraBex
{
    [Serializable]
	public abstract class LabObservable
	{
        [Description("The type of the observable.")]
        [Browsable(false)]
        public virtual ObservableType Type
        {
            get { return ObservableType.None; }
        }
        /// <summary>
        /// Works in place: a is changed and returned, so after c = a + b, c and a are the same
        /// object holding the sum. Example: a holds 10 and b holds 5 in a's unit, so getValue
        /// returns 5 and a.Value becomes 15.
        /// </summary>
        public static LabObservable operator + (LabObservable a, LabObservable b)
        {
            if (a.Type != b.Type) throw new System.Exception("cannot add 2 different observable types");
            double val = b.getValue(a.Unit);
            a.Value += val;
           
            return a;
        }
        /// <summary>
        /// Same type check and unit alignment as +, then subtracts from a in place.
        /// </summary>
        public static LabObservable operator - (LabObservable a, LabObservable b)
        {
            if (a.Type != b.Type) throw new System.Exception("cannot add 2 different observable types");
            double val = b.getValue(a.Unit);
            a.Value -= val;

            return a;
        }
        /// <summary>
        /// Scales a in place with no Type check or unit conversion; the reversed-operand overload
        /// below does the same.
        /// </summary>
        public static LabObservable operator * (LabObservable a, double val)
        {
            a.Value *= val;
           
            return a;
        }

        public static LabObservable operator * (double val,LabObservable a)
        {
            a.Value *= val;
         
            return a;
        }


        public abstract object Clone();

        public virtual void UpdateValue(LabDataPoint point) { }
        public virtual void UpdateValue(double val, LabUnits units) { }
        public virtual void ConvertTo(LabUnits _units) { }

        public virtual double getDefaultValue()
        {
            return 0;
        }
        /// <summary>
        /// Defaults for subclasses that do not convert: getValue gives 0 and getConversionFactor
        /// gives 1, and the UpdateValue and ConvertTo hooks above do nothing.
        /// </summary>
        public virtual double getValue(LabUnits _units) { return 0; }
        public virtual double getValue(ObservableInfo info) { return 0; }
        public virtual double getConversionFactor(LabUnits _units) { return 1;}
    


        /// <summary>
        /// Inert here; the operators only have an effect on subclasses that override Value with
        /// real storage.
        /// </summary>
        public virtual double Value {

            get { return 0; }
            set { }
        }

        public virtual string Tag {
            get { return string.Empty; }
            set { }
        }

        public virtual LabUnits Unit {
            get { return LabUnits.None; }
            set { }

        }

    }

    /// <summary>
    /// Keeps the number as a double, so writes keep fractions; Clone and Type are left to
    /// subclasses, whose Type stays None unless they override it.
    /// </summary>
    [Serializable]
    public abstract class GenericDoubleObservable : LabObservable
	{
        /// <summary>
        /// Protected so subclasses can set the number without going through Value.
        /// </summary>
        protected double _value;
        private LabUnits _unit;
        private string _tag;
        public override double Value
        {
            get { return _value; }
            set
            {
                _value = value;
            }
        }

        [Description("The unit of this observable.")]
        public override LabUnits Unit
        {
            get { return _unit; }
            set { _unit = value; }
        }

        public override string Tag {
            get
            {
                return _tag;
            }

            set
            {
                _tag = value;
            }
        }

       
    }

    /// <summary>
    /// Holds the number as UInt16 and reports Numeric, the same Type as the byte variant, so the
    /// two can be added to each other.
    /// </summary>
    public class GenericUInt16Observable : LabObservable
    {
        protected UInt16 _value;
        private LabUnits _unit;
        private string _tag;
        public override double Value
        {
            get { return (double)_value; }
            set
            {
                // The cast drops any fraction, e.g. setting 3.7 stores 3.
                _value = (UInt16)value;
            }
        }

        [Description("The unit of this observable.")]
        public override LabUnits Unit
        {
            get { return _unit; }
            set { _unit = value; }
        }

        public override string Tag
        {
            get
            {
                return _tag;
            }

            set
            {
                _tag = value;
            }
        }

        /// <summary>
        /// Rebuilds from Tag, Value and Unit; the cast throws InvalidCastException if Unit has been
        /// set to a LabUnits that is not NumericalUnits.
        /// </summary>
        public override object Clone() { return new GenericUInt16Observable(Tag, (UInt16)Value, (NumericalUnits)Unit); }
        public GenericUInt16Observable(string tag, UInt16 value, NumericalUnits unit)
        {
            _tag = tag;
            _value = value;
            _unit = unit;
        }
        public override double getValue(ObservableInfo info)
        {
            return getValue(info.Units);
        }
        /// <summary>
        /// Only NumericalUnits targets are accepted; the stored Unit then converts the raw value
        /// into them, which is how + aligns b with a's unit.
        /// </summary>
        public override double getValue(LabUnits _units)
        {          
            if (!(_units is NumericalUnits))
                throw new ArgumentException();
            return Unit.convert(_units, Value);
        }

        /// <summary>
        /// Leaves _tag null.
        /// </summary>
        public GenericUInt16Observable(UInt16 value, NumericalUnits unit)
        {
            _value = value;
            _unit = unit;
        }
        public override ObservableType Type
        {
            get { return ObservableType.Numeric; }
        }
    }

    /// <summary>
    /// Same design as the UInt16 variant over a byte field.
    /// </summary>
    public class GenericByteObservable : LabObservable
    {
        protected byte _value;
        private LabUnits _unit;
        private string _tag;
        public override double Value
        {
            get { return (double)_value; }
            set
            {
                _value = (byte)value;
            }
        }

        [Description("The unit of this observable.")]
        public override LabUnits Unit
        {
            get { return _unit; }
            set { _unit = value; }
        }

        public override string Tag
        {
            get
            {
                return _tag;
            }

            set
            {
                _tag = value;
            }
        }

        public override object Clone() { return new GenericByteObservable(Tag, (byte)Value, (NumericalUnits)Unit); }
        public GenericByteObservable(string tag, byte value, NumericalUnits unit)
        {
            _tag = tag;
            _value = value;
            _unit = unit;
        }
        public override double getValue(ObservableInfo info)
        {
            return getValue(info.Units);
        }
        public override double getValue(LabUnits _units)
        {
            if (!(_units is NumericalUnits))
                throw new ArgumentException();
            return Unit.convert(_units, Value);
        }

        public GenericByteObservable(byte value, NumericalUnits unit)
        {
            _value = value;
            _unit = unit;
        }
        public override ObservableType Type
        {
            get { return ObservableType.Numeric; }
        }
    }

    /// <summary>
    /// Reports State rather than Numeric, so + or - with the byte or UInt16 variants throws.
    /// </summary>
    [Serializable]
    public class GenericUInt32Observable : LabObservable
    {
        protected UInt32 _value;
        private LabUnits _unit;
        private string _tag;
        public override double Value {
            get { return (double)_value; }
            set {
                _value = (UInt32)value;
            }
        }
        public override object Clone() { return new GenericUInt32Observable(Tag, (UInt32)Value, (NumericalUnits)Unit); }
        public GenericUInt32Observable(string tag, UInt32 value, NumericalUnits unit)
        {
            _tag = tag;
            _value = value;
            _unit = unit;
        }

        [Description("The unit of this observable.")]
        public override LabUnits Unit {
            get { return _unit; }
            set { _unit = value; }
        }

        public override string Tag {
            get
            {
                return _tag;
            }

            set
            {
                _tag = value;
            }
        }
        public override ObservableType Type
        {
            get { return ObservableType.State; }
        }
    }
}
