/*
 * Models measurement units as typed shared objects so that a value can be converted between units
 * of the same kind. Each subclass of LabUnits exposes its units as static readonly instances and
 * keeps a private unitInfo table indexed by the instance's InternalValue. That table supplies the
 * display name and a scale factor relative to a base unit. Linear kinds convert by multiplying by
 * the source factor and dividing by the target factor, while TemperatureUnits looks up an offset
 * formula in a source-by-target function table. UserDefinedUnits builds its units at run time in a
 * name-keyed dictionary and serializes them through custom ISerializable code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace BelraBex
{
    /// <summary>
    /// Dimensionless kind with a single unit N; getConversionFactor returns a constant 1.0, so
    /// converting to N leaves the value unchanged.
    /// </summary>
    [Serializable]
    public class NumericalUnits : LabUnits
    {
        /// <summary>
        /// Declared before table because static field initializers run in textual order; a unit
        /// field placed after table would still be null when stored in its row.
        /// </summary>
        public static readonly NumericalUnits N = new NumericalUnits(0);

        /// <summary>
        /// Number of positions getAllUnits walks; it must not exceed the table length, or getUnit
        /// throws IndexOutOfRangeException.
        /// </summary>
        public static int Size =1;


        private static unitInfo[] table = {
                   new unitInfo(0,"N",1.0,N)
                };
        /// <summary>
        /// Linear conversion with this as source and _units as target: value × source factor ÷
        /// target factor; the target's kind is not checked.
        /// </summary>
        public override double convert(LabUnits _units, double value)
        {
            return value * this.getConversionFactor() / _units.getConversionFactor();
        }


        public override int getSize()
        {
            return Size;
        }

        /// <summary>
        /// Returns a table row by position; a pos outside the table throws
        /// IndexOutOfRangeException.
        /// </summary>
        public static unitInfo getUnitInfo(int pos)
        {
            return table[pos];
        }
        public override LabUnits getUnit(int pos)
        {
            return table[pos].unit;
        }

        public override double getConversionFactor()
        {
            return 1.0;
        }

        public override string ToString()
        {
            // The name comes from the row picked by InternalValue, so each instance's constructor
            // argument must equal its row position.
            return table[this.InternalValue].unitName;
        }


        /// <summary>
        /// Protected so outside code cannot create further units; callers use the static readonly
        /// instances.
        /// </summary>
        protected NumericalUnits(int internalValue)
            : base(internalValue)
        {
        }

    }

    /// <summary>
    /// Pressure in Torr and mTorr, with factors relative to Torr.
    /// </summary>
    [Serializable]
    public class PressureUnits : LabUnits
    {
        public static readonly PressureUnits Torr = new PressureUnits(0);
        public static readonly PressureUnits mTorr = new PressureUnits(1);

        private static unitInfo[] table = {
                   new unitInfo(0,"Torr",1.0,Torr),
                   new unitInfo(1,"mTorr",.001,mTorr)
            };
        public static int Size = 2;


        /// <summary>
        /// Example: Torr.convert(mTorr, 2) gives 2 × 1.0 ÷ 0.001 = 2000.
        /// </summary>
        public override double convert(LabUnits _units, double value)
        {
            return value * this.getConversionFactor() / _units.getConversionFactor();
        }


        public override int getSize()
        {
            return Size;
        }

        public override string ToString()
        {
            return table[this.InternalValue].unitName;
        }



        protected PressureUnits(int internalValue)
            : base(internalValue)
        {
        }
        public static unitInfo getUnitInfo(int pos)
        {
            return table[pos];
        }

        public override LabUnits getUnit(int pos)
        {
            return table[pos].unit;
        }

        public override double getConversionFactor()
        {
            // Reads the factor from the row at InternalValue, unlike NumericalUnits, which returns
            // a constant.
            return table[this.InternalValue].conversionFactor;
        }

    }
     /// <summary>
     /// Voltage units from volts down to nanovolts, each factor a power of ten relative to V.
     /// </summary>
     [Serializable]
    public class VoltageUnits : LabUnits
    {
        public static readonly VoltageUnits V = new VoltageUnits(0);
        public static readonly VoltageUnits mV = new VoltageUnits(1);
        public static readonly VoltageUnits uV = new VoltageUnits(2);
        public static readonly VoltageUnits nV = new VoltageUnits(3);

        public static int Size = 4;


        /// <summary>
        /// Row order must equal the constructor arguments of the static fields above, because
        /// InternalValue indexes this array directly.
        /// </summary>
        private static unitInfo[] table = {
                   new unitInfo(0,"V",1.0,V),
                   new unitInfo(1,"mV",0.001,mV),
                   new unitInfo(2,"uV",0.000001,uV),
                   new unitInfo(3,"nV",0.000000001,nV)
                };
        /// <summary>
        /// Example: mV.convert(V, 1500) gives 1500 × 0.001 ÷ 1.0 = 1.5.
        /// </summary>
        public override double convert(LabUnits _units, double value)
        {
            return value * this.getConversionFactor() / _units.getConversionFactor();
        }


        public override int getSize()
        {
            return Size;
        }

        public override string ToString()
        {
            return table[this.InternalValue].unitName;
        }



        protected VoltageUnits(int internalValue)
            : base(internalValue)
        {
        }
        public static unitInfo getUnitInfo(int pos)
        {
            return table[pos];
        }

        public override LabUnits getUnit(int pos)
        {
            return table[pos].unit;
        }

        public override double getConversionFactor()
        {
            return table[this.InternalValue].conversionFactor;
        }

    }
     /// <summary>
     /// Current units from amperes down to nanoamperes, with factors relative to A.
     /// </summary>
     [Serializable]
    public class CurrentUnits : LabUnits
    {
        public static readonly CurrentUnits A = new CurrentUnits(0);
        public static readonly CurrentUnits mA = new CurrentUnits(1);
        public static readonly CurrentUnits uA = new CurrentUnits(2);
        public static readonly CurrentUnits nA = new CurrentUnits(3);

        public static int Size = 4;


        private static unitInfo[] table = {
                   new unitInfo(0,"A",1.0,A),
                   new unitInfo(1,"mA",0.001,mA),
                   new unitInfo(2,"uA",0.000001,uA),
                   new unitInfo(3,"nA",0.000000001,nA)
                };
        /// <summary>
        /// Example: uA.convert(mA, 250) gives 250 × 0.000001 ÷ 0.001 = 0.25.
        /// </summary>
        public override double convert(LabUnits _units, double value)
        {
            return value * this.getConversionFactor() / _units.getConversionFactor();
        }


        public override int getSize()
        {
            return Size;
        }



        protected CurrentUnits(int internalValue)
            : base(internalValue)
        {
        }

        public override string ToString()
        {
            return table[this.InternalValue].unitName;
        }


        public static unitInfo getUnitInfo(int pos)
        {
            return table[pos];
        }

        public override LabUnits getUnit(int pos)
        {
            return table[pos].unit;
        }

        public override double getConversionFactor()
        {
            return table[this.InternalValue].conversionFactor;
        }

    }
     /// <summary>
     /// Time units from hours down to microseconds, with factors in seconds (hr is 3600).
     /// </summary>
     [Serializable]
    public class TimeUnits : LabUnits
    {
        /// <summary>
        /// Starts as null and is assigned inside table's initializer, which runs after the other
        /// unit fields, so after type initialization hr refers to the instance stored in row 0.
        /// </summary>
        public static readonly TimeUnits hr = null;
        public static readonly TimeUnits min = new TimeUnits(1);
        public static readonly TimeUnits sec = new TimeUnits(2);
        public static readonly TimeUnits msec = new TimeUnits(3);
        public static readonly TimeUnits usec = new TimeUnits(4);

        public static int Size = 5;


        private static unitInfo[] table = {
                   new unitInfo(0,"hr",60.0*60.0,hr = new TimeUnits(0)),
                   new unitInfo(1,"min",60.0,min),
                   new unitInfo(2,"sec",1.0,sec),
                   new unitInfo(2,"msec",0.001,msec),
                   new unitInfo(3,"usec",0.000001,usec)
                };
        /// <summary>
        /// Example: hr.convert(min, 1.5) gives 1.5 × 3600 ÷ 60 = 90.
        /// </summary>
        public override double convert(LabUnits _units, double value)
        {
            return value * this.getConversionFactor() / _units.getConversionFactor();
        }


        public override int getSize()
        {
            return Size;
        }

        public override string ToString()
        {
            return table[this.InternalValue].unitName;
        }


        protected TimeUnits(int internalValue)
            : base(internalValue)
        {
        }

        public static unitInfo getUnitInfo(int pos)
        {
            return table[pos];
        }

        public override LabUnits getUnit(int pos)
        {
            return table[pos].unit;
        }

        public override double getConversionFactor()
        {
            return table[this.InternalValue].conversionFactor;
        }

    }
    /// <summary>
    /// Temperature units, whose conversions need offsets, so they use a function per source and
    /// target pair instead of factors.
    /// </summary>
    [Serializable]
    public class TemperatureUnits : LabUnits
    {
        public static readonly TemperatureUnits K = new TemperatureUnits(0);
        public static readonly TemperatureUnits celcius = new TemperatureUnits(1);
        public static readonly TemperatureUnits fahrenheit = new TemperatureUnits(2);

        /// <summary>
        /// The conversionFactor values here are returned only by getConversionFactor; convert in
        /// this class goes through conversionTable instead.
        /// </summary>
        private static unitInfo[] table = {
                   new unitInfo(0,"K",1.0,K),
                   new unitInfo(1,"celcius",1.0,celcius),
                   new unitInfo(2,"fahrenheit",2.0,fahrenheit)

                };
        /// <summary>
        /// Rows are indexed by the source unit, columns by the target unit; the static constructor
        /// fills it.
        /// </summary>
        private static conversionInfo[,] conversionTable = null;
        public static int Size = 3;

        /// <summary>
        /// A static constructor body runs after all static field initializers, so Size is already 3
        /// and K, celcius and fahrenheit already exist when the 3×3 table is allocated.
        /// </summary>
        static TemperatureUnits()
        {
            conversionTable = new conversionInfo[Size, Size];
            // kelvint to kelvin
            conversionTable[0, 0].function = FuncUnit;
            //kelvin to celcius
            conversionTable[0, 1].function = FuncKelvinToCelcius;
            //kelvin to fahrenheit
            conversionTable[0, 2].function = FuncKelvinToFahrenheit;

            // celcius to kelvin
            conversionTable[1, 0].function = FuncCelciusToKelvin;
            // celcius to celcius
            conversionTable[1, 1].function = FuncUnit;
            // celcius to fahrenheit
            conversionTable[1, 2].function = FuncCelciusToFahrenheit;

            // fahrenheit to kelvin
            conversionTable[2, 0].function = FuncFahrenheitToKelvin;
            // fahrenheit to celcius
            conversionTable[2, 1].function = FuncFahrenheitToCelcius;
            // fahrenheit to fahrenheit
            conversionTable[2, 2].function = FuncUnit;
        }

        /// <summary>
        /// Picks the function by this unit's InternalValue and the target's Index; for example,
        /// celcius.convert(K, 25) selects [1,0], FuncCelciusToKelvin, giving 298.15. _units.Index
        /// must be 0 to 2, or the lookup throws IndexOutOfRangeException.
        /// </summary>
        public override double convert(LabUnits _units, double value)
        {

            return conversionTable[InternalValue, _units.Index].function(value);
        }


        public override int getSize()
        {
            return Size;
        }

        /// <summary>
        /// Identity function placed on the diagonal, where source and target are the same unit.
        /// </summary>
        private static double FuncUnit(double val)
        {
            return val;
        }

        private static double FuncCelciusToKelvin(double val)
        {
            return val + 273.15;
        }

        private static double FuncKelvinToCelcius(double val)
        {
            return val - 273.15;
        }

        private static double FuncKelvinToFahrenheit(double val)
        {
            // Example: 300 K gives (300 − 273.15) × 1.8 + 32 = 80.33 °F.
            return ((val - 273.15) * (9.0 / 5.0)) + 32;
        }

        private static double FuncFahrenheitToKelvin(double val)
        {
            // Example: 212 °F gives 180 × 5/9 + 273.15 = 373.15 K.
            return (val - 32) * (5.0 / 9.0) + 273.15;
        }
        private static double FuncCelciusToFahrenheit(double val)
        {
            // Example: 100 °C gives 100 × 1.8 + 32 = 212 °F.
            return (val) * (9.0 / 5.0) + 32;
        }

        private static double FuncFahrenheitToCelcius(double val)
        {
            // Example: 98.6 °F gives 66.6 × 5/9 = 37 °C.
            return (val - 32) * (5.0 / 9.0);
        }


        protected TemperatureUnits(int internalValue)
            : base(internalValue)
        {
        }

        public static unitInfo getUnitInfo(int pos)
        {
            return table[pos];
        }

        public override LabUnits getUnit(int pos)
        {
            return table[pos].unit;
        }

        public override double getConversionFactor()
        {
            return table[this.InternalValue].conversionFactor;
        }

        public override string ToString()
        {
            return table[this.InternalValue].unitName;
        }

    }

    /// <summary>
    /// Area units with factors in square metres: 1 sqcm is 0.0001 sqm and 1 sqmm is 0.000001 sqm.
    /// </summary>
    [Serializable]
    public class AreaUnits : LabUnits
    {
        public static readonly AreaUnits sqm = new AreaUnits(0);
        public static readonly AreaUnits sqcm = new AreaUnits(1);
        public static readonly AreaUnits sqmm = new AreaUnits(2);

        public static int Size = 3;

        private static unitInfo[] table = {
                   new unitInfo(0,"sqm",1.0,sqm),
                   new unitInfo(1,"sqcm",0.0001,sqcm),
                   new unitInfo(2,"sqmm",0.000001,sqmm)
                };
        /// <summary>
        /// Example: sqcm.convert(sqmm, 3) gives 3 × 0.0001 ÷ 0.000001 = 300.
        /// </summary>
        public override double convert(LabUnits _units, double value)
        {
            return value * this.getConversionFactor() / _units.getConversionFactor();
        }


        public override int getSize()
        {
            return Size;
        }

        public override string ToString()
        {
            return table[this.InternalValue].unitName;
        }



        protected AreaUnits(int internalValue)
            : base(internalValue)
        {
        }

        public static unitInfo getUnitInfo(int pos)
        {
            return table[pos];
        }

        public override LabUnits getUnit(int pos)
        {
            return table[pos].unit;
        }

        public override double getConversionFactor()
        {
            return table[this.InternalValue].conversionFactor;
        }

    }

    /// <summary>
    /// Voltage-rate units that combine V through nV with per-second, per-minute and per-hour bases,
    /// with factors in volts per second.
    /// </summary>
    [Serializable]
    public class VRateUnits : LabUnits
    {

        /// <summary>
        /// InternalValue groups the units by time base: 0 to 3 per second, 4 to 7 per minute, 8 to
        /// 11 per hour, matching the table rows.
        /// </summary>
        public static readonly VRateUnits Vps = new VRateUnits(0);
        public static readonly VRateUnits mVps = new VRateUnits(1);
        public static readonly VRateUnits uVps = new VRateUnits(2);
        public static readonly VRateUnits nVps = new VRateUnits(3);

        public static readonly VRateUnits Vpm = new VRateUnits(4);
        public static readonly VRateUnits mVpm = new VRateUnits(5);
        public static readonly VRateUnits uVpm = new VRateUnits(6);
        public static readonly VRateUnits nVpm = new VRateUnits(7);

        public static readonly VRateUnits Vphr = new VRateUnits(8);
        public static readonly VRateUnits mVphr = new VRateUnits(9);
        public static readonly VRateUnits uVphr = new VRateUnits(10);
        public static readonly VRateUnits nVphr = new VRateUnits(11);

        /// <summary>
        /// getAllUnits returns the first Size rows (Vps through nVps with Size 4); getUnit and
        /// getUnitInfo accept any row index up to 11.
        /// </summary>
        public static int Size = 4;


        private static unitInfo[] table = {
                   new unitInfo(0,"Vps",1.0,Vps),
                   new unitInfo(1,"mVps",0.001,mVps), 
                   new unitInfo(2,"uVps",0.000001,uVps), 
                   new unitInfo(3,"nVps",0.000000001,nVps),

                   new unitInfo(4,"Vpm",1.0/60.0,Vpm), 
                   new unitInfo(5,"mVpm",0.001/60.0,mVpm), 
                   new unitInfo(6,"uVpm",0.000001/60.0,uVpm), 
                   new unitInfo(7,"nVpm",0.000000001/60.0,nVpm),

                   new unitInfo(8,"Vphr",1.0/(60.0*60.0),Vphr),
                   new unitInfo(9,"mVphr",0.001/(60.0*60.0),mVphr),
                   new unitInfo(10,"uVphr",0.000001/(60.0*60.0),uVphr),
                   new unitInfo(11,"nVphr",0.000000001/(60.0*60.0),nVphr)
                };
        /// <summary>
        /// Example: mVpm.convert(mVps, 60) gives 60 × (0.001/60) ÷ 0.001 = 1.
        /// </summary>
        public override double convert(LabUnits _units, double value)
        {
            return value * this.getConversionFactor() / _units.getConversionFactor();
        }


        public override int getSize()
        {
            return Size;
        }

        public override string ToString()
        {
            return table[this.InternalValue].unitName;
        }

        private int GetIndex()
        {
            return InternalValue;
        }



        protected VRateUnits(int internalValue)
            : base(internalValue)
        {
        }

        public static unitInfo getUnitInfo(int pos)
        {
            return table[pos];
        }

        public override LabUnits getUnit(int pos)
        {
            return table[pos].unit;
        }

        public override double getConversionFactor()
        {
            return table[this.InternalValue].conversionFactor;
        }

    }
    /// <summary>
    /// Same layout as VRateUnits for current rates, with factors in amperes per second.
    /// </summary>
    [Serializable]
    public class ARateUnits : LabUnits
    {

        public static readonly ARateUnits Aps = new ARateUnits(0);
        public static readonly ARateUnits mAps = new ARateUnits(1);
        public static readonly ARateUnits uAps = new ARateUnits(2);
        public static readonly ARateUnits nAps = new ARateUnits(3);

        public static readonly ARateUnits Apm = new ARateUnits(4);
        public static readonly ARateUnits mApm = new ARateUnits(5);
        public static readonly ARateUnits uApm = new ARateUnits(6);
        public static readonly ARateUnits nApm = new ARateUnits(7);

        public static readonly ARateUnits Aphr = new ARateUnits(8);
        public static readonly ARateUnits mAphr = new ARateUnits(9);
        public static readonly ARateUnits uAphr = new ARateUnits(10);
        public static readonly ARateUnits nAphr = new ARateUnits(11);

        /// <summary>
        /// As in VRateUnits, getAllUnits lists only the first Size rows, while getUnit reaches all
        /// twelve.
        /// </summary>
        public static int Size = 4;


        private static unitInfo[] table = {
                   new unitInfo(0,"Aps",1.0,Aps),
                   new unitInfo(1,"mAps",0.001,mAps), 
                   new unitInfo(2,"uAps",0.000001,uAps), 
                   new unitInfo(3,"nAps",0.000000001,nAps),

                   new unitInfo(4,"Apm",1.0/60.0,Apm), 
                   new unitInfo(5,"mApm",0.001/60.0,mApm), 
                   new unitInfo(6,"uApm",0.000001/60.0,uApm), 
                   new unitInfo(7,"nApm",0.000000001/60.0,nApm),

                   new unitInfo(8,"Aphr",1.0/(60.0*60.0),Aphr),
                   new unitInfo(9,"mAphr",0.001/(60.0*60.0),mAphr),
                   new unitInfo(10,"uAphr",0.000001/(60.0*60.0),uAphr),
                   new unitInfo(11,"nAphr",0.000000001/(60.0*60.0),nAphr)
                };
        /// <summary>
        /// Example: Aphr.convert(mAps, 36) gives 36 × (1/3600) ÷ 0.001 = 10.
        /// </summary>
        public override double convert(LabUnits _units, double value)
        {
            return value * this.getConversionFactor() / _units.getConversionFactor();
        }


        public override int getSize()
        {
            return Size;
        }

        public override string ToString()
        {
            return table[this.InternalValue].unitName;
        }

        private int GetIndex()
        {
            return InternalValue;
        }



        protected ARateUnits(int internalValue)
            : base(internalValue)
        {
        }

        public static unitInfo getUnitInfo(int pos)
        {
            return table[pos];
        }

        public override LabUnits getUnit(int pos)
        {
            return table[pos].unit;
        }

        public override double getConversionFactor()
        {
            return table[this.InternalValue].conversionFactor;
        }

    }
     /// <summary>
     /// Resistance in ohms and kilohms, with factors relative to Ohm.
     /// </summary>
     [Serializable]
    public class ResistanceUnits : LabUnits
    {
        /// <summary>
        /// Example: kOhm.convert(Ohm, 2.2) gives 2.2 × 1000 ÷ 1 = 2200.
        /// </summary>
        public override double convert(LabUnits _units, double value)
        {
            return value * this.getConversionFactor() / _units.getConversionFactor();
        }


        public override int getSize()
        {
            return Size;
        }

        /// <summary>
        /// Declared after the methods but before table, and only the order among static fields
        /// matters for initialization.
        /// </summary>
        public static readonly ResistanceUnits Ohm = new ResistanceUnits(0);
        public static readonly ResistanceUnits kOhm = new ResistanceUnits(1);

        public static int Size = 2;


        private static unitInfo[] table = {
                   new unitInfo(0,"Ohm",1.0,Ohm),
                   new unitInfo(1,"kOhm",1000.0,kOhm)
                };

        private int GetIndex()
        {
            return InternalValue;
        }

        public override string ToString()
        {
            return table[this.InternalValue].unitName;
        }

        protected ResistanceUnits(int internalValue)
            : base(internalValue)
        {
        }
        public static unitInfo getUnitInfo(int pos)
        {
            return table[pos];
        }

        public override LabUnits getUnit(int pos)
        {
            return table[pos].unit;
        }

        public override double getConversionFactor()
        {
            return table[this.InternalValue].conversionFactor;
        }

    }  
    /// <summary>
    /// Frequency units with factors in hertz; mHz here has factor 0.001, one thousandth of a hertz.
    /// </summary>
    [Serializable]
    public class FrequencyUnits : LabUnits
    {
        public static readonly FrequencyUnits Hz = new FrequencyUnits(0);
        public static readonly FrequencyUnits kHz = new FrequencyUnits(1);
        public static readonly FrequencyUnits mHz = new FrequencyUnits(2);
        public static readonly FrequencyUnits uHz = new FrequencyUnits(3);

        private static unitInfo[] table = {
                   new unitInfo(0,"Hz",1.0,Hz),
                   new unitInfo(1,"kHz",1000.0,kHz),
                   new unitInfo(2,"mHz",0.001,mHz),
                   new unitInfo(3,"uHz",0.000001,uHz)
                };

        /// <summary>
        /// getAllUnits lists the first Size rows, Hz and kHz, while getUnit and getUnitInfo reach
        /// rows up to 3 directly.
        /// </summary>
        public static int Size = 2;

        /// <summary>
        /// Example: kHz.convert(mHz, 1) gives 1 × 1000 ÷ 0.001 = 1000000.
        /// </summary>
        public override double convert(LabUnits _units, double value)
        {
            return value * this.getConversionFactor() / _units.getConversionFactor();
        }

        public override int getSize()
        {
            return Size;
        }

        private int GetIndex()
        {
            return InternalValue;
        }

        public override string ToString()
        {
            return table[this.InternalValue].unitName;
        }



        protected FrequencyUnits(int internalValue)
            : base(internalValue)
        {
        }

        public static unitInfo getUnitInfo(int pos)
        {
            return table[pos];
        }

        public override LabUnits getUnit(int pos)
        {
            return table[pos].unit;
        }

        public override double getConversionFactor()
        {
            return table[this.InternalValue].conversionFactor;
        }

    }  
    /// <summary>
    /// Single-unit kind for angles; converting to Degrees leaves the value unchanged.
    /// </summary>
    [Serializable]
    public class AngleUnits : LabUnits
    {
        public static readonly AngleUnits Degrees = new AngleUnits(0);

        public static int Size = 1;
        private static unitInfo[] table = {
                   new unitInfo(0,"Degrees",1.0,Degrees)
                };

        public override double convert(LabUnits _units, double value)
        {
            return value * this.getConversionFactor() / _units.getConversionFactor();
        }

        public override int getSize()
        {
            return Size;
        }

        private int GetIndex()
        {
            return InternalValue;
        }

        public override string ToString()
        {
            return table[this.InternalValue].unitName;
        }



        protected AngleUnits(int internalValue)
            : base(internalValue)
        {
        }

        public static unitInfo getUnitInfo(int pos)
        {
            return table[pos];
        }

        public override LabUnits getUnit(int pos)
        {
            return table[pos].unit;
        }

        public override double getConversionFactor()
        {
            return table[this.InternalValue].conversionFactor;
        }

    }  

     /// <summary>
     /// One table row: position, scale factor to the kind's base unit, display name and the shared
     /// unit instance. Being a struct, each getUnitInfo call returns a copy, so editing it leaves
     /// the table untouched.
     /// </summary>
     [Serializable]
    public struct unitInfo
    {
        public int index;
        public double conversionFactor;
        public string unitName;
        public LabUnits unit;
        public unitInfo(int _index, string _unitName, double _conversionFactor, LabUnits _unit)
        {
            index = _index;
            conversionFactor = _conversionFactor;
            unitName = _unitName;
            unit = _unit;
        }

    } 
      /// <summary>
      /// Abstract base that every unit kind derives from; InternalValue is the unit's row in its
      /// subclass's table and drives ToString, Name and the factors.
      /// </summary>
      [Serializable]
    public abstract class LabUnits
    {
          /// <summary>
          /// None is a null reference, so code holding it must check for null before calling
          /// members.
          /// </summary>
          public static readonly LabUnits None = null;

          

        private int _internalValue;

        public  abstract int getSize();
        public abstract double getConversionFactor();
        public abstract double convert(LabUnits units,double value);
        public abstract LabUnits getUnit(int nPos);

       



        /// <summary>
        /// Leaves InternalValue at 0; the public UserDefinedUnits constructor goes through this
        /// one.
        /// </summary>
        public LabUnits()
        {
        }

        public override string ToString()
        {
            
                return String.Empty;
        }

        /// <summary>
        /// The private setter lets only this base class assign the value, through the constructor
        /// or Index.
        /// </summary>
        protected int InternalValue
        {
            get { return _internalValue; }
            private set { _internalValue = value; }
        }


        protected LabUnits(int internalValue)
        {
            this.InternalValue = internalValue;

        }

        /// <summary>
        /// The setter changes this object's row, and with it its name and factor; the named units
        /// are shared static instances, so changing Index on one changes it for every holder.
        /// </summary>
        public virtual int Index
        {
            get { return InternalValue; }
            set { InternalValue = value; }
        }


        /// <summary>
        /// Looks up the unit at this object's own position and returns its ToString; for example,
        /// VoltageUnits.mV.Name yields "mV".
        /// </summary>
        public virtual string Name
        {
            get { return this.getUnit(_internalValue).ToString();
            }

        }

        /// <summary>
        /// Builds an array of getSize() entries by asking getUnit for positions 0 to getSize() − 1,
        /// so for VoltageUnits it holds V, mV, uV and nV. For the fixed kinds, any instance gives
        /// the same list.
        /// </summary>
        public virtual LabUnits[] getAllUnits()
        {
            int count = getSize();
            LabUnits[] allLabUnits = new LabUnits[count];
            for (int i = 0; i < count; i++)
            {
                allLabUnits[i] = this.getUnit(i);
            }

            return allLabUnits;
        }

        public static LabUnits[] GetUnits(ObservableType obsType)
        {
            return null;
        }

       



    };


    /// <summary>
    /// Run-time units that serve two roles. An instance made by the public constructor is a
    /// container whose dictionary maps names to entries. Each entry, made by the protected name and
    /// factor constructor, has no dictionary and carries its own name and ScalingFactor.
    /// </summary>
    [Serializable]
    public class UserDefinedUnits : LabUnits, ISerializable, IDeserializationCallback
    {
        /// <summary>
        /// Mirrors dictionary.Keys and gives the positions used by getUnit and the indexer; it is
        /// rebuilt after each Add, Remove and deserialization.
        /// </summary>
        private List<string> nameList = null;
        private List<UserDefinedUnits> unitList = null;

        private Dictionary<string, UserDefinedUnits> dictionary = null;

        private string _name;
        private double _ScalingFactor;


        /// <summary>
        /// Declared before defaultUnit so that its initializer reads "Default" rather than null.
        /// </summary>
        public static string DefaultName = "Default";
        /// <summary>
        /// Standalone entry returned by DefaultUnit; it is a different object from the Default
        /// entry each container creates through Add.
        /// </summary>
        private static UserDefinedUnits defaultUnit = new UserDefinedUnits(DefaultName, 1.0);
        /// <summary>
        /// Returns the stored name; for a container made by the public constructor this is null,
        /// because only the protected constructor and deserialization set it.
        /// </summary>
        public override string Name
        {
            get
            {
                return _name; 
            }

        }

        /// <summary>
        /// Example: an entry with ScalingFactor 2.0 converting 5 to a Default entry (1.0) gives 5 ×
        /// 2.0 ÷ 1.0 = 10.
        /// </summary>
        public override double convert(LabUnits _units, double value)
        {
            return value * this.getConversionFactor() / _units.getConversionFactor();
        }

        public static UserDefinedUnits DefaultUnit()
        {
            return defaultUnit;

        }

        /// <summary>
        /// Changing it alters later conversions for every reference to this entry.
        /// </summary>
        public double ScalingFactor
        {
            get { return _ScalingFactor; }
            set { _ScalingFactor = value; }

        }

        /// <summary>
        /// Creates a container holding a single Default entry with factor 1.0; its own name and
        /// factor stay unset.
        /// </summary>
        public UserDefinedUnits()
        {
            this.Add(DefaultName, 1.0);
            
        }

        /// <summary>
        /// Restores the two parallel lists and this object's name and factor; the dictionary is
        /// rebuilt later in OnDeserialization. Any read failure is caught and ignored, which leaves
        /// the fields at their defaults.
        /// </summary>
        protected UserDefinedUnits(SerializationInfo info, StreamingContext context)
        {
            try
            {
                nameList = (List<string>)info.GetValue("nameList", typeof(List<string>));
                unitList = (List<UserDefinedUnits>)info.GetValue("unitList", typeof(List<UserDefinedUnits>));

                _name = (string)info.GetValue("name", typeof(string));
                _ScalingFactor = (double)info.GetValue("scalingFactor", typeof(double));
            }
            catch (Exception)
            {
                
            }

        }

        /// <summary>
        /// Flattens the dictionary into parallel name and unit lists under the keys the
        /// deserialization constructor reads back. The local lists shadow the fields, and an entry
        /// without a dictionary writes two empty lists.
        /// </summary>
        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            List<string> nameList = new List<string>();
            List<UserDefinedUnits> unitList = new List<UserDefinedUnits>();

            if (this.dictionary != null)
            {
                foreach (KeyValuePair<string, UserDefinedUnits> item in this.dictionary)
                {
                    nameList.Add(item.Key);
                    unitList.Add(item.Value);
                }
            }

            info.AddValue("nameList", nameList);
            info.AddValue("unitList", unitList);

            info.AddValue("name", _name);
            info.AddValue("scalingFactor", _ScalingFactor);
        }

        /// <summary>
        /// Creates an entry rather than a container: dictionary and nameList stay null, which
        /// getUnit, Find and getSize treat as a single-unit object.
        /// </summary>
        protected UserDefinedUnits(string name, double scalingFactor)
        {
            this._name = name;
            this._ScalingFactor = scalingFactor;

        }
        #region IDeserializationCallback Members

        /// <summary>
        /// Runs after the whole object graph is deserialized, so the unit objects in unitList are
        /// complete when they go into a new dictionary keyed by the matching saved names.
        /// </summary>
        void IDeserializationCallback.OnDeserialization(object sender)
        {

            // With no saved names, the object becomes a container holding only Default, whichever
            // role it had when saved.
            if ((this.nameList == null) || (this.nameList.Count == 0))
            {
                this.dictionary = new Dictionary<string, UserDefinedUnits>();

                this.Add(DefaultName, 1.0);
                return;
            }

            dictionary = new Dictionary<string, UserDefinedUnits>();
            List<string> savedNames = this.nameList;
            // If Default is missing it is added first, then every saved pair is restored.
            if (!savedNames.Contains(DefaultName))
            {
                this.Add(DefaultName, 1.0);
            }
            // Names and units are paired by position, so unitList must have at least as many items
            // as nameList; a repeated name throws ArgumentException from Dictionary.Add.
            for (int i = 0; i < savedNames.Count; i++)
            {
                dictionary.Add(savedNames[i], this.unitList[i]);
            }
            // Brings nameList back in line with the keys, which now include any Default added
            // above.
            this.nameList = this.dictionary.Keys.ToList<string>();

        }
        #endregion

        /// <summary>
        /// Creates a new entry and stores it under name; a duplicate name throws ArgumentException
        /// and a null name throws ArgumentNullException from Dictionary.Add.
        /// </summary>
        public void Add(string name, double scalingFactor)
        {
            if (this.dictionary == null)
            {
                this.dictionary = new Dictionary<string, UserDefinedUnits>();
            }
            this.dictionary.Add(name, new UserDefinedUnits(name, scalingFactor));
            this.nameList = this.dictionary.Keys.ToList<string>();
        }

        /// <summary>
        /// Missing names and objects without a dictionary are ignored; removing "Default" is
        /// allowed, and nameList is rebuilt, so positions may change.
        /// </summary>
        public void Remove(string name)
        {
            if (this.dictionary == null)
            {
                return;
            }
            if (this.dictionary.ContainsKey(name))
            {
                this.dictionary.Remove(name);
                this.nameList = this.dictionary.Keys.ToList<string>();
            }
        }

        /// <summary>
        /// Position lookup. An entry (no nameList), or a container with an empty nameList, returns
        /// itself for 0; an entry returns null for anything else. A container otherwise returns the
        /// entry at nameList[nPos], or null when out of range, so nPos 5 with two names gives null.
        /// </summary>
        public override LabUnits getUnit(int nPos)
        {
            if (this.nameList == null)
            {
                if (nPos == 0)
                {
                    return this;
                }
                else
                {
                    return null;
                }
            }
            else if ((this.nameList.Count == 0) && (nPos == 0))
            {
                return this;
            }
            if ((nPos < 0) || (nPos >= nameList.Count))
            {
                return null;
            }

            return dictionary[this.nameList[nPos]];
        }

        /// <summary>
        /// Same lookup as getUnit, except that an empty, non-null nameList gives null even for
        /// index 0.
        /// </summary>
        public LabUnits this[int index]
        {
            get
            {
                if (this.nameList == null)
                {
                    if (index == 0)
                    {
                        return this;
                    }
                    else
                    {
                        return null;
                    }
                }
                if ((index < 0) || (index >= nameList.Count))
                {
                    return null;
                }
                return dictionary[nameList[index]];
            }
        }

        /// <summary>
        /// Case-insensitive match made by upper-casing both sides: an entry compares against its
        /// own name, and a container scans nameList and returns the matching entry or null. A null
        /// name throws as soon as it is compared.
        /// </summary>
        public UserDefinedUnits Find(string name)
        {
            if (this.dictionary == null)
            {
                if ((this._name != null) && (this._name.ToUpper().CompareTo(name.ToUpper()) == 0))
                {
                    return this;
                }
                else
                {
                    return null;
                }
            }

            string retVal = this.nameList.Find(delegate(string x) { return (x.ToUpper().CompareTo(name.ToUpper()) == 0); });

            if (retVal != null)
            {

                return dictionary[retVal];
            }
            return null;
        }

        /// <summary>
        /// An entry counts as one unit, while a container reports its dictionary size, which
        /// getAllUnits then walks.
        /// </summary>
        public override int getSize()
        {
            if (this.dictionary == null)
            {
                return 1;
            }
            return dictionary.Count;

        }

        public override string ToString()
        {
            return this._name;
        }

        /// <summary>
        /// Returns the entry's ScalingFactor; a container built by the public constructor never
        /// sets it, so it returns 0.0.
        /// </summary>
        public override double getConversionFactor()
        {
            return this._ScalingFactor;
        }


    }

}
