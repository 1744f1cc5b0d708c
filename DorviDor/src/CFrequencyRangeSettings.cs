using System;
using System.ComponentModel;
using System.Runtime.Serialization;
using BelraBex;

namespace DorviDor
{
    /// <summary>
    /// Chooses the sampling rate of each EIS frequency point: the slowest rate of the instrument
    /// table (1024 to 4 µsec, powers of two) that still gives SamplesPerCycle samples per period.
    /// </summary>
    [Serializable]
    [TypeConverter(typeof(ExpandableObjectConverter))]
    public class CFrequencyRangeSettings : CSettings
    {
        private const int MinSamplingRate = 4;
        private const int MaxSamplingRate = 1024;

        private ECSweepSine _parent;
        private int _samplesPerCycle = 32;

        public CFrequencyRangeSettings(ECSweepSine parent)
        {
            _parent = parent;
        }

        protected CFrequencyRangeSettings(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            _samplesPerCycle = info.GetInt32("samplesPerCycle");
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("samplesPerCycle", _samplesPerCycle);
        }

        public void SetParent(ECSweepSine parent)
        {
            _parent = parent;
        }

        [DisplayName("Samples per cycle")]
        [Description("Minimum number of samples in one period of the frequency point")]
        [Category("Parameters")]
        [RefreshProperties(RefreshProperties.All)]
        public int SamplesPerCycle
        {
            get { return _samplesPerCycle; }
            set
            {
                _samplesPerCycle = Math.Max(1, value);
                // The sampling rates, and so the step duration, change with it.
                if (_parent != null)
                    _parent.UpdateValuesFromSettings();
            }
        }

        /// <summary>
        /// Sampling rate in µsec for a frequency in Hz. For example, 100 Hz with 32 samples per
        /// cycle gives 10000 / 32 = 312 µsec, which rounds down to 256.
        /// </summary>
        public int GetSamplingRateForFrequency(double frequency)
        {
            double limit = 1.0e6 / (frequency * _samplesPerCycle);
            int rate = MaxSamplingRate;
            while (rate > MinSamplingRate && rate > limit)
                rate /= 2;
            return rate;
        }

        public override string ToString()
        {
            return "(...)";
        }
    }
}
