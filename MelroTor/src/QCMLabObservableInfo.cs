/*
 * Describes one QCM observable and turns each incoming data point into a fresh observable object
 * for it. Processing picks the observable class from the tag and type through MakeQCMObservable
 * and fills it from the point. It then keeps that observable, with a microsecond time stamp, on
 * this instance as the latest reading.
 */
using System;
using System.Runtime.Serialization;
using BelraBex;
namespace MelroTor
{
//***************Observables
    [Serializable]
    class QCMLabObservableInfo : ObservableInfo
    {
        //**Constructor
        public QCMLabObservableInfo(ObservableState activeState,
                             string tag,
                             ObservableType type,
                             LabUnits units,
                             Type storageType,
                             AxisType aType,
                             ObservableInfoType obsInfoType,
                             string description = "",
                             bool bVisible = true,
                             bool bExport = true)
            : base(activeState, tag, type, units, storageType, aType, obsInfoType, description, bVisible, bExport)
        { }

        #region serialization stuffs:

        protected QCMLabObservableInfo(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        public QCMLabObservableInfo() : base()
        {
 
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
        }
        #endregion

        /// <summary>
        /// The tag is checked before the type. F, R and T give the QCM classes that read
        /// QCMDataPoint fields, so a T tag yields QCMTimeObservable even though no branch handles
        /// the time type. Other tags fall back by type to generic voltage, current, frequency or
        /// resistance observables. Anything else, such as a time type with another tag, returns
        /// null. Units are cast to the enum of the chosen class.
        /// </summary>
        protected LabObservable MakeQCMObservable(string tag, ObservableType obsType, LabUnits units)
        {
            if (tag == ObservableTag.F)
                return new QCMFrequencyObservable(tag, 0.0, (FrequencyUnits)units);
           else if (tag == ObservableTag.R)
                return new QCMResistanceObservable(tag, 0.0, (ResistanceUnits)units);
            else if (tag == ObservableTag.T)
                return new QCMTimeObservable(tag, 0.0, (TimeUnits)units);
            //***For Parent General purpose
            else if (obsType == ObservableType.potential)
                return new VoltageObservable(tag, 0.0, (VoltageUnits)units);
            else if (obsType == ObservableType.current)
                return new CurrentObservable(tag, 0.0, (CurrentUnits)units);
            else if (obsType == ObservableType.frequency)
                return new FrequencyObservable(tag, 0.0, (FrequencyUnits)units);
            else if (obsType == ObservableType.resistance)
                    return new ResistanceObservable(tag, 0.0, (ResistanceUnits)units);
           
            return null;
        }

        


        /// <summary>
        /// A null result returns straight away and leaves the previously stored Observable and
        /// TimeStamp as they were. Otherwise both are replaced on every call.
        /// </summary>
        public override LabObservable Processing(LabAction action, LabDataPoint point)
        {
            LabObservable obs = MakeQCMObservable(
                    this.Tag,
                    this.Type,
                    this.Units);

            if (obs == null)
                return obs;

            obs.UpdateValue(point);

            TimeObservable time = new TimeObservable(
                    point.Time,
                    TimeUnits.usec);


            //first store the inforamtion inside this for later use;
            this.Observable = obs;
            this.TimeStamp = time;

            return obs;
        }
    }// public class QCMLabObservableInfo : ObservableInfo
}
