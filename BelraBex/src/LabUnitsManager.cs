/*
 * Finds the base unit, the one whose conversion factor is 1. The first overload looks it up by
 * observable kind from a fixed table. The second overload searches the unit set of a unit it is
 * given.
 */
namespace BelraBex
{
    /// <summary>
    /// Default units of each kind: the unit with conversion factor 1 (V, A, sec, K, ...), in which
    /// the parser reads and writes the values of its equations.
    /// </summary>
    public static class LabUnitsManager
    {
        public static LabUnits GetDefaultUnits(ObservableType type)
        {
            switch (type)
            {
                case ObservableType.Potential: return VoltageUnits.V;
                case ObservableType.Current: return CurrentUnits.A;
                case ObservableType.Time: return TimeUnits.sec;
                case ObservableType.Area: return AreaUnits.sqm;
                case ObservableType.VRate: return VRateUnits.Vps;
                case ObservableType.ARate: return ARateUnits.Aps;
                case ObservableType.Temperature: return TemperatureUnits.K;
                case ObservableType.Frequency: return FrequencyUnits.Hz;
                case ObservableType.Resistance: return ResistanceUnits.Ohm;
                case ObservableType.Phase: return AngleUnits.Degrees;
                case ObservableType.Pressure: return PressureUnits.Torr;
                // User-defined units are asked for their default rather than read from a fixed
                // member.
                case ObservableType.UserDefined: return UserDefinedUnits.DefaultUnit();
                // Numeric, and any kind not listed above, falls back to N.
                default: return NumericalUnits.N;
            }
        }

        public static LabUnits GetDefaultUnits(LabUnits units)
        {
            // The first non-null unit in the set whose factor is exactly 1.0 wins. The comparison
            // is exact, so a factor that only rounds to 1 is not matched.
            foreach (LabUnits unit in units.getAllUnits())
            {
                if (unit != null && unit.getConversionFactor() == 1.0)
                {
                    return unit;
                }
            }
            // When no unit in the set qualifies, the unit that was passed in is returned
            // unchanged.
            return units;
        }
    }
}
