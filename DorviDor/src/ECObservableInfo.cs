using System;
using System.Runtime.Serialization;
using BelraBex;

namespace DorviDor
{
    /// <summary>
    /// Observable read from one channel of an ECDataPoint, chosen by the tag.
    /// </summary>
    [Serializable]
    public class ECObservableInfo : ObservableInfo
    {
        public ECObservableInfo(ObservableState activeState, string tag, ObservableType type, LabUnits units, Type storageType, AxisType aType, ObservableInfoType obsInfoType = default(ObservableInfoType), string description = "", bool bVisible = true, bool bExport = true)
            : base(activeState, tag, type, units, storageType, aType, obsInfoType, description, bVisible, bExport)
        {
        }

        protected ECObservableInfo(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        /// <summary>
        /// Channel of the point in its base unit: V, A, µsec or °C. NaN for a tag the point does
        /// not carry.
        /// </summary>
        protected static double RawValue(ECDataPoint point, string tag)
        {
            if (tag == ObservableTag.T) return point.Time;
            if (tag == ObservableTag.E) return point.Voltage;
            if (tag == ObservableTag.I) return point.Current;
            if (tag == ObservableTag.TEMP) return point.RTD;
            if (tag == ObservableTag.S_AUX) return point.SAux;
            if (tag == ObservableTag.AUX1) return point.Aux1;
            if (tag == ObservableTag.AUX2) return point.Aux2;
            if (tag == ObservableTag.AUX3) return point.Aux3;
            return double.NaN;
        }

        /// <summary>
        /// Makes an observable of the kind of Units from a value in that kind's base unit and
        /// converts it to Units. For example, 0.25 with mV units gives 250 mV.
        /// </summary>
        protected LabObservable MakeObservable(double value)
        {
            LabObservable obs;
            if (Units is VoltageUnits)
                obs = new VoltageObservable(Tag, value, VoltageUnits.V);
            else if (Units is CurrentUnits)
                obs = new CurrentObservable(Tag, value, CurrentUnits.A);
            else if (Units is TimeUnits)
                obs = new TimeObservable(Tag, value, TimeUnits.usec);
            else if (Units is TemperatureUnits)
                obs = new TemperatureObservable(Tag, value, TemperatureUnits.celcius);
            else
                return new StandardObservable(Tag, value, Units);
            obs.ConvertTo(Units);
            return obs;
        }

        public override LabObservable Processing(LabAction action, LabDataPoint point)
        {
            ECDataPoint ecPoint = point as ECDataPoint;
            if (ecPoint == null)
                return null;
            double value = RawValue(ecPoint, Tag);
            if (double.IsNaN(value))
                return null;

            // Observable and TimeStamp always hold the latest point.
            Observable = MakeObservable(value);
            TimeStamp = new TimeObservable(ecPoint.Time, TimeUnits.usec);
            return Observable;
        }
    }

    /// <summary>
    /// The raw state word of each frame.
    /// </summary>
    [Serializable]
    public class ECStateObservableInfo : ECObservableInfo
    {
        public ECStateObservableInfo(ObservableState activeState, string tag, ObservableType type, Type storageType, LabUnits units, AxisType aType, ObservableInfoType obsInfoType, string description, bool bVisible, bool bExport)
            : base(activeState, tag, type, units, storageType, aType, obsInfoType, description, bVisible, bExport)
        {
        }

        protected ECStateObservableInfo(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        public override LabObservable Processing(LabAction action, LabDataPoint point)
        {
            ECDataPoint ecPoint = point as ECDataPoint;
            if (ecPoint == null || ecPoint.State == null)
                return null;

            StateObservable state = new StateObservable(ecPoint.State.State);
            state.Unit = Units;
            state.Tag = Tag;
            Observable = state;
            TimeStamp = new TimeObservable(ecPoint.Time, TimeUnits.usec);
            return state;
        }
    }

    /// <summary>
    /// One flag of the state word: 1 when any bit of the mask is set, else 0.
    /// </summary>
    [Serializable]
    public class ECStateBitObservableInfo : ECObservableInfo
    {
        private uint _mask;
        private ECStateObservableInfo _parentInfo;

        public ECStateBitObservableInfo(ObservableState activeState, string tag, uint mask, ECStateObservableInfo parentInfo, string description, bool bVisible, bool bExport)
            : base(activeState, tag, parentInfo.Type, parentInfo.Units, parentInfo.StorageType, parentInfo.AType, parentInfo.ObservableInfoType, description, bVisible, bExport)
        {
            _mask = mask;
            _parentInfo = parentInfo;
        }

        protected ECStateBitObservableInfo(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            _mask = info.GetUInt32("mask");
            _parentInfo = (ECStateObservableInfo)info.GetValue("parentInfo", typeof(ECStateObservableInfo));
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("mask", _mask);
            info.AddValue("parentInfo", _parentInfo);
        }

        public override LabObservable Processing(LabAction action, LabDataPoint point)
        {
            ECDataPoint ecPoint = point as ECDataPoint;
            if (ecPoint == null || ecPoint.State == null)
                return null;

            Observable = new StandardObservable(Tag, ((ecPoint.State.State & _mask) != 0) ? 1.0 : 0.0, Units);
            TimeStamp = new TimeObservable(ecPoint.Time, TimeUnits.usec);
            return Observable;
        }
    }

    /// <summary>
    /// The experiment's theoretical curve at the time of the point: the current form for current
    /// units, else the potential form.
    /// </summary>
    [Serializable]
    public class CalculatedFormObservableInfo : ECObservableInfo
    {
        public CalculatedFormObservableInfo(ObservableState activeState, string tag, ObservableType type, LabUnits units, Type storageType, AxisType aType, ObservableInfoType obsInfoType, string description = "", bool bVisible = true, bool bExport = true)
            : base(activeState, tag, type, units, storageType, aType, obsInfoType, description, bVisible, bExport)
        {
        }

        protected CalculatedFormObservableInfo(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        public override LabObservable Processing(LabAction action, LabDataPoint point)
        {
            ECBuiltinExpt experiment = action as ECBuiltinExpt;
            if (experiment == null || point == null)
                return null;

            eFeedbackType mode = (Units is CurrentUnits) ? eFeedbackType.eGalvanostatMode : eFeedbackType.ePotentiostatMode;
            StandardObservable form = experiment.CalculateVirtualForm(mode, point.Time);
            if (form == null)
                return null;

            form.Tag = Tag;
            form.ConvertTo(Units);
            Observable = form;
            TimeStamp = new TimeObservable(point.Time, TimeUnits.usec);
            return form;
        }
    }
}
