/*
 * Three observables that each take one field from a QCMDataPoint: time, frequency or resistance.
 * Each UpdateValue overwrites the value and forces the unit, so the unit given to the constructor
 * lasts only until the first QCM point arrives. Any other point type, or null, leaves the value
 * and unit unchanged.
 */
using System;
using BelraBex;

namespace MelroTor
{
    [Serializable()]
    public class QCMTimeObservable : TimeObservable
    {
        #region class definitions
        public QCMTimeObservable(string _tag, double _value, TimeUnits _unit)
            :base(_tag, _value, _unit)
        { }

        public QCMTimeObservable(double _value, TimeUnits _unit)
            :base(_value, _unit)
        { }

        /// <summary>
        /// Time is taken as microseconds, so a point Time of 2500 yields 2500 usec even if the
        /// observable was built in msec.
        /// </summary>
        public override void UpdateValue(LabDataPoint point)
        {
            QCMDataPoint cv_point = point as QCMDataPoint;
            if (cv_point == null)
            {
                return;
            }

            this._value = cv_point.Time;
            this.Unit = TimeUnits.usec;
        }
        #endregion 
    }

    [Serializable()]
    public class QCMFrequencyObservable : FrequencyObservable
    {
        #region class definitions
        public QCMFrequencyObservable(string _tag, double _value, FrequencyUnits _unit)
            :base(_tag, _value, _unit)
        { }

        public QCMFrequencyObservable(double _value, FrequencyUnits _unit)
            :base(_value, _unit)
        { }

        public override void UpdateValue(LabDataPoint point)
        {
            QCMDataPoint cv_point = point as QCMDataPoint;
            if (cv_point == null)
            {
                return;
            }

            // The raw Frequency field is copied without conversion and labeled Hz, whatever unit
            // the constructor set.
            this._value = cv_point.Frequency;
            this.Unit = FrequencyUnits.Hz;

        }
        #endregion
    }


[Serializable()]
    public class QCMResistanceObservable : ResistanceObservable
    {
        #region class definitions
        public QCMResistanceObservable(string _tag, double _value, ResistanceUnits _unit)
            :base(_tag, _value,_unit)
        {
        }

        public QCMResistanceObservable(double _value,ResistanceUnits _unit)
            :base(_value,_unit)
        {
        }

        public override void UpdateValue(LabDataPoint point)
        {
            QCMDataPoint cv_point = point as QCMDataPoint;
            if (cv_point == null)
            {
                return;
            }

            // Same pattern as frequency: the raw Resistance value, labeled Ohm.
            this._value = cv_point.Resistance;
            this.Unit = ResistanceUnits.Ohm;
        }
        #endregion

    }


}
