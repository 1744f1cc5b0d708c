/*
 * Holds the SR780 sweep, source and two-channel input settings, with property-grid attributes, and
 * pushes them to an SR780Instrument. The constructor used sets the mode: the instrument's copy
 * clears the local flag, so each settings property stores its value and forwards it through the
 * matching Set call, while a step's copy only stores values until UpdateInstrument sends them all
 * in one pass. GetObjectData and the serialization constructor save and restore the values and the
 * flag but not the owner links, so after loading nothing is sent until Instrument is set again.
 */
using System;
using System.ComponentModel;
using System.Runtime.Serialization;
using BelraBex;

namespace ZenteNia
{
    /// <summary>
    /// Sweep, source and input settings of the SR780. The instrument's own copy (BLocal false)
    /// sends each change at once; a step keeps a local copy that UpdateInstrument sends when the
    /// step runs.
    /// </summary>
    [Serializable, TypeConverter(typeof(ExpandableObjectConverter))]
    public class SR780InstrumentSettings : CSettings
    {
        /// <summary>
        /// Neither owner link is serialized; a loaded copy has neither until they are set again.
        /// </summary>
        private SR780Instrument _instrument;
        private SR780Step _experiment;
        /// <summary>
        /// Starts true, so only the instrument constructor, the BLocal setter or a loaded false
        /// value let changes go out at once.
        /// </summary>
        private bool _bLocal = true;

        /// <summary>
        /// By default the sweep runs from 100 kHz down to 1 Hz in 50 logarithmic points, with a
        /// 0.01 V source and no offset.
        /// </summary>
        private double _frequencyStart = 100000.0;
        private double _frequencyStop = 1.0;
        private int _pointNumber = 50;
        private SR780Instrument.FrequencyType _freqType = SR780Instrument.FrequencyType.Logarithmic;
        private SR780Instrument.RepeatMode _repeatMode = SR780Instrument.RepeatMode.Single;
        private double _sourceAmplitude = 0.01;
        private double _sourceOffset = 0.0;
        private int _userConstant = 0;
        /// <summary>
        /// Each per-channel array has two entries, index 0 for channel 1 and index 1 for channel 2;
        /// the Set helpers take the 1-based channel number.
        /// </summary>
        private SR780Instrument.ChannelCoupling[] _coupling = { SR780Instrument.ChannelCoupling.DC, SR780Instrument.ChannelCoupling.DC };
        private float[] _range = { 1.0f, 1.0f };
        private SR780Instrument.ONOFF[] _filter = { SR780Instrument.ONOFF.OFF, SR780Instrument.ONOFF.OFF };
        private SR780Instrument.GroundingMode[] _grounding = { SR780Instrument.GroundingMode.GROUND, SR780Instrument.GroundingMode.GROUND };

        public SR780InstrumentSettings(SR780Instrument instrument)
        {
            _instrument = instrument;
            // Clearing the flag makes every later property change go straight to this instrument.
            _bLocal = false;
        }

        public SR780InstrumentSettings(SR780Step experiment)
        {
            // The flag keeps its default of true, so changes stay in this copy until
            // UpdateInstrument.
            _experiment = experiment;
        }

        protected SR780InstrumentSettings(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            // Keys must match those written in GetObjectData; a missing key makes the info.Get
            // call throw a SerializationException, so a stream lacking one of these fields cannot
            // be loaded.
            _bLocal = info.GetBoolean("bLocal");
            _frequencyStart = info.GetDouble("frequencyStart");
            _frequencyStop = info.GetDouble("frequencyStop");
            _pointNumber = info.GetInt32("pointNumber");
            _freqType = (SR780Instrument.FrequencyType)info.GetValue("freqType", typeof(SR780Instrument.FrequencyType));
            _repeatMode = (SR780Instrument.RepeatMode)info.GetValue("repeatMode", typeof(SR780Instrument.RepeatMode));
            _sourceAmplitude = info.GetDouble("sourceAmplitude");
            _sourceOffset = info.GetDouble("sourceOffset");
            _userConstant = info.GetInt32("userConstant");
            // The arrays are restored whole, replacing the two-entry defaults, and take their
            // length from the stream.
            _coupling = (SR780Instrument.ChannelCoupling[])info.GetValue("coupling", typeof(SR780Instrument.ChannelCoupling[]));
            _range = (float[])info.GetValue("range", typeof(float[]));
            _filter = (SR780Instrument.ONOFF[])info.GetValue("filter", typeof(SR780Instrument.ONOFF[]));
            _grounding = (SR780Instrument.GroundingMode[])info.GetValue("grounding", typeof(SR780Instrument.GroundingMode[]));
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            // A key already written by the base call would make AddValue throw for a duplicate
            // name.
            base.GetObjectData(info, context);
            info.AddValue("bLocal", _bLocal);
            info.AddValue("frequencyStart", _frequencyStart);
            info.AddValue("frequencyStop", _frequencyStop);
            info.AddValue("pointNumber", _pointNumber);
            // Enums and arrays are stored as objects with their types, which the constructor reads
            // back by type.
            info.AddValue("freqType", _freqType);
            info.AddValue("repeatMode", _repeatMode);
            info.AddValue("sourceAmplitude", _sourceAmplitude);
            info.AddValue("sourceOffset", _sourceOffset);
            info.AddValue("userConstant", _userConstant);
            info.AddValue("coupling", _coupling);
            info.AddValue("range", _range);
            info.AddValue("filter", _filter);
            info.AddValue("grounding", _grounding);
        }

        /// <summary>
        /// Called after loading, once the owner is linked again: a step's copy stays local.
        /// </summary>
        public void Init()
        {
            // A copy with no step linked keeps the bLocal value it was loaded with.
            if (_experiment != null)
            {
                _bLocal = true;
            }
        }

        [Browsable(false)]
        public SR780Instrument Instrument
        {
            get { return _instrument; }
            set { _instrument = value; }
        }

        [Browsable(false)]
        public SR780Step Experiment
        {
            get { return _experiment; }
            set { _experiment = value; }
        }

        [Browsable(false)]
        public bool BLocal
        {
            get { return _bLocal; }
            set { _bLocal = value; }
        }

        /// <summary>
        /// True when a change is to be sent to the instrument at once.
        /// </summary>
        private bool SendNow
        {
            // Both checks are needed: a copy built for a step has no instrument unless one is set,
            // and a loaded copy may have bLocal false but no instrument until Instrument is set.
            get { return _instrument != null && !_bLocal; }
        }

        [Category("Sweep"), DisplayName("Start Frequency [Hz]"), Description("First frequency of the swept sine")]
        public double FrequencyStart
        {
            get { return _frequencyStart; }
            set
            {
                // The value is stored before sending, so it is kept even when nothing is sent;
                // every setter below keeps this order.
                _frequencyStart = value;
                if (SendNow) _instrument.SetStartFrequency(value);
            }
        }

        [Category("Sweep"), DisplayName("Stop Frequency [Hz]"), Description("Last frequency of the swept sine")]
        public double FrequencyStop
        {
            get { return _frequencyStop; }
            set
            {
                _frequencyStop = value;
                if (SendNow) _instrument.SetStopFrequencyStop(value);
            }
        }

        [Category("Sweep"), DisplayName("Number of Points"), Description("Number of frequencies in the sweep")]
        public int PointNumber
        {
            get { return _pointNumber; }
            set
            {
                _pointNumber = value;
                if (SendNow) _instrument.SetPointNumber(value);
            }
        }

        [Category("Sweep"), DisplayName("Frequency Spacing"), Description("Linear or logarithmic sweep")]
        public SR780Instrument.FrequencyType FreqType
        {
            get { return _freqType; }
            set
            {
                _freqType = value;
                if (SendNow) _instrument.SetFrequencyType(value);
            }
        }

        [Category("Sweep"), DisplayName("Repeat Mode"), Description("Single or continuous sweep")]
        public SR780Instrument.RepeatMode RepeatMode1
        {
            get { return _repeatMode; }
            set
            {
                _repeatMode = value;
                if (SendNow) _instrument.SetRepeatMode(value);
            }
        }

        [Category("Source"), DisplayName("Amplitude [V]"), Description("Source amplitude")]
        public double SourceAmplitude
        {
            get { return _sourceAmplitude; }
            set
            {
                _sourceAmplitude = value;
                if (SendNow) _instrument.SetSourceAmplitude(value);
            }
        }

        [Category("Source"), DisplayName("Offset [V]"), Description("Source offset")]
        public double SourceOffset
        {
            get { return _sourceOffset; }
            set
            {
                _sourceOffset = value;
                if (SendNow) _instrument.SetSourceOffset(value);
            }
        }

        /// <summary>
        /// The property grid edits this value through UserConstantConverter; only the integer is
        /// stored and sent.
        /// </summary>
        [Category("Input"), DisplayName("Current Gain"), Description("User constant of the current channel"),
        TypeConverter(typeof(UserConstantConverter))]
        public int UserConstant
        {
            get { return _userConstant; }
            set
            {
                _userConstant = value;
                if (SendNow) _instrument.SetUserConstant(value);
            }
        }

        [Category("Input"), DisplayName("Ch1 Coupling"), Description("Input coupling of channel 1")]
        public SR780Instrument.ChannelCoupling Coupling1
        {
            // Getters index the array with the channel minus one, while setters pass the channel
            // number to a helper that subtracts one.
            get { return _coupling[0]; }
            set { SetCoupling(1, value); }
        }

        [Category("Input"), DisplayName("Ch2 Coupling"), Description("Input coupling of channel 2")]
        public SR780Instrument.ChannelCoupling Coupling2
        {
            get { return _coupling[1]; }
            set { SetCoupling(2, value); }
        }

        [Category("Input"), DisplayName("Ch1 Range [V]"), Description("Input range of channel 1")]
        public float Range1
        {
            get { return _range[0]; }
            set { SetRange(1, value); }
        }

        [Category("Input"), DisplayName("Ch2 Range [V]"), Description("Input range of channel 2")]
        public float Range2
        {
            get { return _range[1]; }
            set { SetRange(2, value); }
        }

        [Category("Input"), DisplayName("Ch1 Filter"), Description("Anti-aliasing filter of channel 1")]
        public SR780Instrument.ONOFF Filter1
        {
            get { return _filter[0]; }
            set { SetFilter(1, value); }
        }

        [Category("Input"), DisplayName("Ch2 Filter"), Description("Anti-aliasing filter of channel 2")]
        public SR780Instrument.ONOFF Filter2
        {
            get { return _filter[1]; }
            set { SetFilter(2, value); }
        }

        [Category("Input"), DisplayName("Ch1 Grounding"), Description("Input grounding of channel 1")]
        public SR780Instrument.GroundingMode Grounding1
        {
            get { return _grounding[0]; }
            set { SetGrounding(1, value); }
        }

        [Category("Input"), DisplayName("Ch2 Grounding"), Description("Input grounding of channel 2")]
        public SR780Instrument.GroundingMode Grounding2
        {
            get { return _grounding[1]; }
            set { SetGrounding(2, value); }
        }

        private void SetCoupling(int nChannel, SR780Instrument.ChannelCoupling val)
        {
            // nChannel must be 1 or 2 here and in the three helpers below; any other number throws
            // IndexOutOfRangeException before anything is sent.
            _coupling[nChannel - 1] = val;
            if (SendNow) _instrument.SetChannelCoupling(nChannel, val);
        }

        private void SetRange(int nChannel, float val)
        {
            _range[nChannel - 1] = val;
            if (SendNow) _instrument.SetChannelRange(nChannel, val);
        }

        private void SetFilter(int nChannel, SR780Instrument.ONOFF val)
        {
            _filter[nChannel - 1] = val;
            if (SendNow) _instrument.SetChannelFilter(nChannel, val);
        }

        private void SetGrounding(int nChannel, SR780Instrument.GroundingMode val)
        {
            _grounding[nChannel - 1] = val;
            if (SendNow) _instrument.SetChannelGrounding(nChannel, val);
        }

        /// <summary>
        /// Sends every setting to the given SR780; false if it is no SR780.
        /// </summary>
        public override bool UpdateInstrument(LabInstrument instrument)
        {
            // A null argument or another instrument type gives null here, so nothing is sent and
            // false is returned.
            SR780Instrument sr780 = instrument as SR780Instrument;
            if (sr780 == null)
            {
                return false;
            }
            // Sends to the given instrument whatever _bLocal and _instrument hold: sweep values
            // first, then the source, then each channel's coupling, range, filter and grounding,
            // and the user constant last.
            sr780.SetFrequencyType(_freqType);
            sr780.SetStartFrequency(_frequencyStart);
            sr780.SetStopFrequencyStop(_frequencyStop);
            sr780.SetPointNumber(_pointNumber);
            sr780.SetRepeatMode(_repeatMode);
            sr780.SetSourceAmplitude(_sourceAmplitude);
            sr780.SetSourceOffset(_sourceOffset);
            // n runs over the 1-based channel numbers, so n minus one picks the array entry.
            for (int n = 1; n <= 2; n++)
            {
                sr780.SetChannelCoupling(n, _coupling[n - 1]);
                sr780.SetChannelRange(n, _range[n - 1]);
                sr780.SetChannelFilter(n, _filter[n - 1]);
                sr780.SetChannelGrounding(n, _grounding[n - 1]);
            }
            sr780.SetUserConstant(_userConstant);
            return true;
        }
    }
}
