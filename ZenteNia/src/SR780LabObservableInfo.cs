using System;
using System.Runtime.Serialization;
using BelraBex;

namespace ZenteNia
{
    /// <summary>
    /// Turns an SR780DataPoint into the observable named by the tag: F in Hz, Z, ZR and ZI in Ohm,
    /// PHASE in degrees and T in usec.
    /// </summary>
    [Serializable]
    public class SR780LabObservableInfo : ObservableInfo
    {
        public SR780LabObservableInfo(ObservableState activeState,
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

        protected SR780LabObservableInfo(SerializationInfo info, StreamingContext context)
            : base(info, context)
        { }

        /// <summary>
        /// Returns null for a point that is no SR780DataPoint or a tag it does not carry.
        /// </summary>
        public override LabObservable Processing(LabAction action, LabDataPoint point)
        {
            SR780DataPoint p = point as SR780DataPoint;
            if (p == null)
                return null;

            LabObservable obs = null;
            if (Tag == ObservableTag.F)
                obs = new FrequencyObservable(Tag, p.Frequency, FrequencyUnits.Hz);
            else if (Tag == ObservableTag.Z)
                obs = new ResistanceObservable(Tag, p.Z, ResistanceUnits.Ohm);
            else if (Tag == ObservableTag.ZR)
                obs = new ResistanceObservable(Tag, p.ZR, ResistanceUnits.Ohm);
            else if (Tag == ObservableTag.ZI)
                obs = new ResistanceObservable(Tag, p.ZI, ResistanceUnits.Ohm);
            else if (Tag == ObservableTag.PHASE)
                obs = new PhaseObservable(Tag, p.Phase, AngleUnits.Degrees);
            else if (Tag == ObservableTag.T)
                obs = new TimeObservable(Tag, p.Time, TimeUnits.usec);
            if (obs == null)
                return null;

            this.Observable = obs;
            this.TimeStamp = new TimeObservable(p.Time, TimeUnits.usec);
            return obs;
        }
    }
}
