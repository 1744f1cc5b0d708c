/*
 * UnitObservable<TUnits> is the shared base of the typed observables. Its type parameter fixes the
 * class of unit a caller reads, and it converts values through the unit that is currently stored.
 * Each concrete class adds only constructors and the ObservableType tag that names its kind.
 * Frequency and resistance also have shortcuts that fix the unit at Hz or Ohm. StateObservable
 * wraps a 32-bit state word and reads four single-bit flags out of it.
 */
using System;

namespace BelraBex
{
    #region typed standard observables
    /// <summary>
    /// Standard observable held in one kind of unit: getValue and ConvertTo convert through that
    /// unit, Clone copies the object with its runtime type, and Unit is typed for callers.
    /// </summary>
    [Serializable]
    public abstract class UnitObservable<TUnits> : StandardObservable where TUnits : LabUnits
    {
        protected UnitObservable()
        {
        }

        protected UnitObservable(double value, TUnits unit)
            : base(value, unit)
        {
        }

        protected UnitObservable(string tag, double value, TUnits unit)
            : base(tag, value, unit)
        {
        }

        /// <summary>
        /// This hides the base Unit. The as cast returns null when the stored unit is of another
        /// class, which happens after ConvertTo with a foreign unit. Code that holds a
        /// StandardObservable reference still sees the untyped base property.
        /// </summary>
        public new TUnits Unit
        {
            get { return base.Unit as TUnits; }
            set { base.Unit = value; }
        }

        public override object Clone()
        {
            // MemberwiseClone makes a shallow copy with the same runtime type. Fields such as
            // Begin are copied, and the clone shares the same unit object, so it is safer to
            // replace a clone's unit than to change that shared object.
            return MemberwiseClone();
        }

        public override double getValue(LabUnits unit)
        {
            // This goes through base.Unit rather than the typed Unit, so a unit of another class
            // still converts. A null unit throws NullReferenceException.
            return base.Unit.convert(unit, Value);
        }

        public override void ConvertTo(LabUnits unit)
        {
            // The value has to be converted while the old unit is still stored. Swapping these two
            // lines would convert from the new unit to itself and leave the number unchanged.
            Value = getValue(unit);
            // The base setter accepts any LabUnits, so after this the typed Unit reads null if the
            // unit belongs to another class.
            base.Unit = unit;
        }
    }

    [Serializable]
    public class TimeObservable : UnitObservable<TimeUnits>
    {
        public TimeObservable() { }
        public TimeObservable(double value, TimeUnits unit) : base(value, unit) { }
        public TimeObservable(string tag, double value, TimeUnits unit) : base(tag, value, unit) { }
        /// <summary>
        /// Each subclass only names its kind, which is what LabUnitsManager.GetDefaultUnits
        /// switches on.
        /// </summary>
        public override ObservableType Type { get { return ObservableType.Time; } }

        /// <summary>
        /// Elapsed time, in this observable's unit, at which the step that stamped this time began.
        /// </summary>
        public double Begin { get; set; }
    }

    [Serializable]
    public class VoltageObservable : UnitObservable<VoltageUnits>
    {
        public VoltageObservable() { }
        public VoltageObservable(double value, VoltageUnits unit) : base(value, unit) { }
        public VoltageObservable(string tag, double value, VoltageUnits unit) : base(tag, value, unit) { }
        public override ObservableType Type { get { return ObservableType.Potential; } }
    }

    [Serializable]
    public class CurrentObservable : UnitObservable<CurrentUnits>
    {
        public CurrentObservable() { }
        public CurrentObservable(double value, CurrentUnits unit) : base(value, unit) { }
        public CurrentObservable(string tag, double value, CurrentUnits unit) : base(tag, value, unit) { }
        public override ObservableType Type { get { return ObservableType.Current; } }
    }

    [Serializable]
    public class FrequencyObservable : UnitObservable<FrequencyUnits>
    {
        public FrequencyObservable() { }
        public FrequencyObservable(double value, FrequencyUnits unit) : base(value, unit) { }
        public FrequencyObservable(string tag, double value, FrequencyUnits unit) : base(tag, value, unit) { }
        public override ObservableType Type { get { return ObservableType.Frequency; } }

        /// <summary>A value in Hz, as the QCM200 reports it.</summary>
        public FrequencyObservable(string tag, double value) : base(tag, value, FrequencyUnits.Hz) { }

        /// <summary>A value in Hz; the third number, which the QCM step's virtual run passes, is not kept.</summary>
        public FrequencyObservable(string tag, double value, double unused) : this(tag, value) { }
    }

    [Serializable]
    public class ResistanceObservable : UnitObservable<ResistanceUnits>
    {
        public ResistanceObservable() { }
        public ResistanceObservable(double value, ResistanceUnits unit) : base(value, unit) { }
        public ResistanceObservable(string tag, double value, ResistanceUnits unit) : base(tag, value, unit) { }
        public override ObservableType Type { get { return ObservableType.Resistance; } }

        /// <summary>A value in Ohm, as the QCM200 reports it.</summary>
        public ResistanceObservable(string tag, double value) : base(tag, value, ResistanceUnits.Ohm) { }

        /// <summary>A value in Ohm; the third number, which the QCM step's virtual run passes, is not kept.</summary>
        public ResistanceObservable(string tag, double value, double unused) : this(tag, value) { }
    }

    [Serializable]
    public class VRateObservable : UnitObservable<VRateUnits>
    {
        public VRateObservable() { }
        public VRateObservable(double value, VRateUnits unit) : base(value, unit) { }
        public VRateObservable(string tag, double value, VRateUnits unit) : base(tag, value, unit) { }
        public override ObservableType Type { get { return ObservableType.VRate; } }
    }

    [Serializable]
    public class ARateObservable : UnitObservable<ARateUnits>
    {
        public ARateObservable() { }
        public ARateObservable(double value, ARateUnits unit) : base(value, unit) { }
        public ARateObservable(string tag, double value, ARateUnits unit) : base(tag, value, unit) { }
        public override ObservableType Type { get { return ObservableType.ARate; } }
    }

    [Serializable]
    public class AreaObservable : UnitObservable<AreaUnits>
    {
        public AreaObservable() { }
        public AreaObservable(double value, AreaUnits unit) : base(value, unit) { }
        public AreaObservable(string tag, double value, AreaUnits unit) : base(tag, value, unit) { }
        public override ObservableType Type { get { return ObservableType.Area; } }
    }

    [Serializable]
    public class TemperatureObservable : UnitObservable<TemperatureUnits>
    {
        public TemperatureObservable() { }
        public TemperatureObservable(double value, TemperatureUnits unit) : base(value, unit) { }
        public TemperatureObservable(string tag, double value, TemperatureUnits unit) : base(tag, value, unit) { }
        public override ObservableType Type { get { return ObservableType.Temperature; } }
    }

    [Serializable]
    public class PhaseObservable : UnitObservable<AngleUnits>
    {
        public PhaseObservable() { }
        public PhaseObservable(double value, AngleUnits unit) : base(value, unit) { }
        public PhaseObservable(string tag, double value, AngleUnits unit) : base(tag, value, unit) { }
        public override ObservableType Type { get { return ObservableType.Phase; } }
    }

    [Serializable]
    public class PressureObservable : UnitObservable<PressureUnits>
    {
        public PressureObservable() { }
        public PressureObservable(double value, PressureUnits unit) : base(value, unit) { }
        public PressureObservable(string tag, double value, PressureUnits unit) : base(tag, value, unit) { }
        public override ObservableType Type { get { return ObservableType.Pressure; } }
    }

    [Serializable]
    public class NumericObservable : UnitObservable<NumericalUnits>
    {
        public NumericObservable() { }
        public NumericObservable(double value, NumericalUnits unit) : base(value, unit) { }
        public NumericObservable(string tag, double value, NumericalUnits unit) : base(tag, value, unit) { }
        public override ObservableType Type { get { return ObservableType.Numeric; } }
    }

    [Serializable]
    public class UserObservable : UnitObservable<UserDefinedUnits>
    {
        public UserObservable() { }
        public UserObservable(double value, UserDefinedUnits unit) : base(value, unit) { }
        public UserObservable(string tag, double value, UserDefinedUnits unit) : base(tag, value, unit) { }
        public override ObservableType Type { get { return ObservableType.UserDefined; } }
    }
    #endregion

    #region StateObservable
    /// <summary>
    /// The instrument state word of one frame; the bit tests read the generator flags with the
    /// masks the EC steps register for them.
    /// </summary>
    [Serializable]
    public class StateObservable : GenericUInt32Observable
    {
        /// <summary>
        /// Each mask tests exactly one bit of the state word: bit 11 here, then bits 14, 19 and 20.
        /// </summary>
        private const uint RAMP_STATUS = 0x00000800;
        private const uint FREQUENCY_TOGGLE = 0x00004000;
        private const uint PULSE_STATUS = 0x00080000;
        private const uint PULSE_EDGE = 0x00100000;

        /// <summary>
        /// A state word carries no tag and is held in plain numerical units.
        /// </summary>
        public StateObservable(uint state)
            : base(string.Empty, state, NumericalUnits.N)
        {
        }

        public uint State
        {
            // The raw word is returned as stored, with no unit conversion.
            get { return _value; }
        }

        public override object Clone()
        {
            // A shallow copy is enough here, since the state is a single number copied with the
            // object.
            return MemberwiseClone();
        }

        public override double getValue(LabUnits units)
        {
            // The state is converted through its numerical unit like any other value.
            return Unit.convert(units, Value);
        }

        public bool GetRampGeneratorStatus()
        {
            // For example, a state of 0x00000C00 has bit 11 set and gives true, while 0x00000400
            // gives false.
            return (_value & RAMP_STATUS) != 0;
        }

        public bool GetFrequencyToggleBit()
        {
            // The toggle bit is read as it stands in this frame; nothing here compares it with
            // earlier frames.
            return (_value & FREQUENCY_TOGGLE) != 0;
        }

        public bool GetPulseGeneratorStatus()
        {
            // The pulse bits are independent of each other: a state of 0x00180000 makes both this
            // test and GetEdgeMarker true.
            return (_value & PULSE_STATUS) != 0;
        }

        public bool GetEdgeMarker()
        {
            // Bit 20 is tested alone, so the edge marker can be set while the pulse status bit is
            // clear, and the reverse.
            return (_value & PULSE_EDGE) != 0;
        }
    }
    #endregion
}
