using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using BelraBex;

namespace DorviDor
{
    /// <summary>
    /// Samples the source channel at the pulse edges. An edge is a change of the edge marker bit
    /// of the state word; it rises or falls as the edge observable (E or I) does across it. The
    /// sample is the mean of the source over the last Ts before the edge, taken at the edges of
    /// the experiment's GetEdgeType (any edge for eUnknown).
    /// </summary>
    [Serializable]
    public class SampledNormalPulseObservableInfo : ECObservableInfo
    {
        private string _sourceTag;
        private string _edgeObservableTag = ObservableTag.E;

        // Run state; a point earlier than the previous one starts a new run.
        private List<KeyValuePair<double, double>> _window;
        private bool _marker;
        private double _edgeValue;
        private double _lastTime;
        protected double? _reference;

        public SampledNormalPulseObservableInfo(ObservableState activeState, string tag, string sourceTag, ObservableType type, LabUnits units, Type storageType, AxisType aType, ObservableInfoType obsInfoType, string description = "", bool bVisible = true, bool bExport = true)
            : base(activeState, tag, type, units, storageType, aType, obsInfoType, description, bVisible, bExport)
        {
            _sourceTag = sourceTag;
        }

        protected SampledNormalPulseObservableInfo(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            _sourceTag = info.GetString("sourceTag");
            _edgeObservableTag = info.GetString("edgeObservableTag");
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("sourceTag", _sourceTag);
            info.AddValue("edgeObservableTag", _edgeObservableTag);
        }

        public string EdgeObservableTag
        {
            get { return _edgeObservableTag; }
            set { _edgeObservableTag = value; }
        }

        public override LabObservable Processing(LabAction action, LabDataPoint point)
        {
            ECDataPoint ecPoint = point as ECDataPoint;
            if (ecPoint == null || ecPoint.State == null)
                return null;

            bool marker = ecPoint.State.GetEdgeMarker();
            double edgeValue = RawValue(ecPoint, _edgeObservableTag);
            IPulse pulse = action as IPulse;
            LabObservable result = null;

            if (_window == null || ecPoint.Time < _lastTime)
            {
                _window = new List<KeyValuePair<double, double>>();
                _reference = null;
            }
            else if (marker != _marker && _window.Count > 0)
            {
                EdgesType wanted = (pulse == null) ? EdgesType.eUnknown : pulse.GetEdgeType();
                bool rising = edgeValue > _edgeValue;
                bool matching = wanted == EdgesType.eUnknown || (wanted == EdgesType.eRising) == rising;

                double sum = 0;
                foreach (KeyValuePair<double, double> sample in _window)
                    sum += sample.Value;
                double? value = OnEdge(matching, sum / _window.Count);
                if (value.HasValue)
                {
                    result = MakeObservable(value.Value);
                    Observable = result;
                    TimeStamp = new TimeObservable(_lastTime, TimeUnits.usec);
                    // Kept with its own time stamp in the step's data.
                    action.StoreObservable(result, TimeStamp);
                }
                _window.Clear();
            }

            _marker = marker;
            _edgeValue = edgeValue;
            _lastTime = ecPoint.Time;
            _window.Add(new KeyValuePair<double, double>(ecPoint.Time, RawValue(ecPoint, _sourceTag)));

            // Only the last Ts before the coming edge is averaged; the newest point always stays.
            LabObservable ts = (pulse == null) ? null : pulse.GetTs();
            double window = (ts == null) ? 0 : ts.getValue(TimeUnits.usec);
            while (_window.Count > 1 && _window[0].Key < ecPoint.Time - window)
                _window.RemoveAt(0);

            return result;
        }

        /// <summary>
        /// Value given at an edge, or null for none. matching tells whether the edge is of the
        /// experiment's edge type.
        /// </summary>
        protected virtual double? OnEdge(bool matching, double sample)
        {
            return matching ? sample : (double?)null;
        }
    }

    /// <summary>
    /// Differential pulse: the _DIFF tags give, at each edge of the other type, the sample minus
    /// the one of the edge before (pulse end minus pulse start); the other tags sample as the
    /// normal pulse does.
    /// </summary>
    [Serializable]
    public class SampledDifferentialPulseObservableInfo : SampledNormalPulseObservableInfo
    {
        public SampledDifferentialPulseObservableInfo(ObservableState activeState, string tag, string sourceTag, ObservableType type, LabUnits units, Type storageType, AxisType aType, ObservableInfoType obsInfoType, string description = "", bool bVisible = true, bool bExport = true)
            : base(activeState, tag, sourceTag, type, units, storageType, aType, obsInfoType, description, bVisible, bExport)
        {
        }

        protected SampledDifferentialPulseObservableInfo(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        protected override double? OnEdge(bool matching, double sample)
        {
            if (!Tag.EndsWith("_DIFF"))
                return base.OnEdge(matching, sample);
            if (matching)
            {
                _reference = sample;
                return null;
            }
            return (_reference.HasValue) ? sample - _reference.Value : (double?)null;
        }
    }

    /// <summary>
    /// Differential normal pulse: the _REVERSED tags sample at the edges of the other type; the
    /// others as the differential pulse does.
    /// </summary>
    [Serializable]
    public class DNPulseObservableInfo : SampledDifferentialPulseObservableInfo
    {
        public DNPulseObservableInfo(ObservableState activeState, string tag, string sourceTag, ObservableType type, LabUnits units, Type storageType, AxisType aType, ObservableInfoType obsInfoType, string description = "", bool bVisible = true, bool bExport = true)
            : base(activeState, tag, sourceTag, type, units, storageType, aType, obsInfoType, description, bVisible, bExport)
        {
        }

        protected DNPulseObservableInfo(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        protected override double? OnEdge(bool matching, double sample)
        {
            if (Tag.EndsWith("_REVERSED"))
                return matching ? (double?)null : sample;
            return base.OnEdge(matching, sample);
        }
    }

    /// <summary>
    /// Square wave: forward minus reverse half cycle for the _DIFF tags.
    /// </summary>
    [Serializable]
    public class SquareWavePulseObservableInfo : SampledDifferentialPulseObservableInfo
    {
        public SquareWavePulseObservableInfo(ObservableState activeState, string tag, string sourceTag, ObservableType type, LabUnits units, Type storageType, AxisType aType, ObservableInfoType obsInfoType, string description = "", bool bVisible = true, bool bExport = true)
            : base(activeState, tag, sourceTag, type, units, storageType, aType, obsInfoType, description, bVisible, bExport)
        {
        }

        protected SquareWavePulseObservableInfo(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }

    /// <summary>
    /// Tast: the staircase is sampled at the end of each step, before the edge to the next one.
    /// </summary>
    [Serializable]
    public class SampledTastObservableInfo : SampledNormalPulseObservableInfo
    {
        public SampledTastObservableInfo(ObservableState activeState, string tag, string sourceTag, ObservableType type, LabUnits units, Type storageType, AxisType aType, ObservableInfoType obsInfoType, string description = "", bool bVisible = true, bool bExport = true)
            : base(activeState, tag, sourceTag, type, units, storageType, aType, obsInfoType, description, bVisible, bExport)
        {
        }

        protected SampledTastObservableInfo(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
