/*
 * Sets up and runs a single-frequency sine experiment on an electrochemical instrument. Amplitude,
 * DC offset and frequency are stored as voltage or current observables, and they are persisted by
 * the serialization constructor and GetObjectData under matching keys. UpdateFeedbackMode picks
 * which of the voltage or current properties the property grid shows. Run takes the first
 * ECInstrument in the list, drains any leftover binary stream and sets the averaging exponent if
 * it differs. It then sends the start commands, processes data until collection ends, and sends
 * the stop commands even if processing throws. RegisterObservables declares the channels the run
 * produces.
 */
using System;
using BelraBex;
using System.Collections.Generic;
using System.Windows.Forms;
using System.ComponentModel;
using System.Text;
using ECUtilLib;
using System.Threading;

namespace DorviDor
{
    /// <summary>
    /// Defines an experiment to produce a sine wave and measure the response to it.
    /// </summary>
    [Serializable()]
    public class ECSine : ECBuiltinExpt, IDataErrorInfo
    {
        /// <summary>
        /// Restores a saved experiment. The five sine fields are read only when the stored version
        /// is 2; any other version leaves them at their field-initializer defaults.
        /// </summary>
        protected ECSine(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        {
            try
            {
                // Streams written before this key existed have no such entry, so GetInt32 throws
                // and the catch treats the data as version 1.
                _localSerializationVersion_ECSine = info.GetInt32("localSerializationVersion_ECSine");
            }
            catch (Exception)
            {
                _localSerializationVersion_ECSine = 1;	//upgrade when .Net Settings change
            }
            if (_localSerializationVersion_ECSine == 2)
            {
                _DCOffset = (VoltageObservable)info.GetValue("DCOffset", typeof(VoltageObservable));
                _DCCurrentOffset = (CurrentObservable)info.GetValue("DCCurrentOffset", typeof(CurrentObservable));
                _E0 = (VoltageObservable)info.GetValue("E0", typeof(VoltageObservable));
                _I0 = (CurrentObservable)info.GetValue("I0", typeof(CurrentObservable));
                _freq = (FrequencyObservable)info.GetValue("freq", typeof(FrequencyObservable));

            }
        }

        /// <summary>
        /// A new experiment gets a 10 s settle time, which GetTotalStepTime also returns as the
        /// step length unless burst mode applies.
        /// </summary>
        public ECSine()
		{
			_instrumentSettings = new ECInstrumentSettings(this);
		    _instrumentSettings.BLocal = true;
			_title = "Single Frequency Sine Wave Experiment";
			SettleTime = new TimeObservable(10.0, TimeUnits.sec);
            CommonInit();
        }

        /// <summary>
        /// The value GetObjectData writes. The restoring constructor reads the sine fields only for
        /// version 2, so raising this number also means extending that check.
        /// </summary>
        private static int currentSerializationVersion_ECSine = 2;

        /// <summary>
        /// The version read back by the deserialization constructor, set to 1 when the stream has
        /// none.
        /// </summary>
        private int _localSerializationVersion_ECSine;


        /// <summary>
        /// The keys written here must match the ones the deserialization constructor reads, or the
        /// restored fields silently fall back to defaults.
        /// </summary>
        public override void GetObjectData(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
        {
            base.GetObjectData(info, context);

            info.AddValue("localSerializationVersion_ECSine", currentSerializationVersion_ECSine);

            info.AddValue("DCOffset", this._DCOffset);
            info.AddValue("DCCurrentOffset", this._DCCurrentOffset);

            info.AddValue("E0", this._E0);
            info.AddValue("I0", this._I0);

            info.AddValue("freq", this._freq);
        }

        public override string ToString()
        {
            return "ECSine";
        }

        /// <summary>
        /// Galvanostat mode shows the current amplitude and offset, and potentiostat mode shows the
        /// voltage pair. Any other feedback type hides all four.
        /// </summary>
        public override void UpdateFeedbackMode(eFeedbackType feedbackType)
        {
            AttributeHelper.SetBrowsable(this, "DCCurrentOffset", (feedbackType == eFeedbackType.eGalvanostatMode));
            AttributeHelper.SetBrowsable(this, "I0", (feedbackType == eFeedbackType.eGalvanostatMode));
            AttributeHelper.SetBrowsable(this, "DCOffset", (feedbackType == eFeedbackType.ePotentiostatMode));
            AttributeHelper.SetBrowsable(this, "E0", (feedbackType == eFeedbackType.ePotentiostatMode));

        }
        /// <summary>
        /// User defined title.
        /// </summary>
        [Category("General")]
		[Description("Sine wave experiment.")]
		public override string Title
		{
			get { return _title; }
			set
			{
				_title = value;
				UpdateParentControl(this);
			}
		}

		/// <summary>
		/// Gets the total step time (including settle-time).
		/// </summary>
		/// <returns>Total step time.</returns>
		public override TimeObservable GetTotalStepTime()
		{
            // Builds a new object from the settle time in msec, so callers cannot change _settle
            // through the returned value.
            return new TimeObservable(_settle.getValue(TimeUnits.msec), TimeUnits.msec);
        }

		#region STEP ACTION PROPERTIES

        
        /// <summary>
        /// The DC potential offset of the sine wave.
        /// </summary>
        [Category("Extra Parameters")]
        [Browsable(true)]
        [DisplayName("DC VOffset")]
        [RefreshProperties(RefreshProperties.All)]
        [Description("DC VOffset  of sine wave ")]
        public VoltageObservable DCOffset
        {
            get { return _DCOffset; }
            set
            {
                _DCOffset = value;
            }
        }


        /// <summary>
        /// The voltage amplitude used in potentiostat mode. SendStartExptCommand rounds it in mV,
        /// so the 50 mV default is sent as "EISAMP 50".
        /// </summary>
        [Category("Extra Parameters")]
        [Browsable(true)]
        [DisplayName("Amplitude")]
        [RefreshProperties(RefreshProperties.All)]
        [Description("Amplitude of sine wave ")]
        public VoltageObservable E0
        {
            get { return _E0; }
            set
            {
                _E0 = value;
            }
        }
        /// <summary>
        /// The current amplitude of the sine wave.
        /// </summary>
        [Category("Extra Parameters")]
        [Browsable(false)]
        [DisplayName("Amplitude")]
        [RefreshProperties(RefreshProperties.All)]
        [Description("Amplitude of sine wave")]
        public CurrentObservable I0
        {
            get { return _I0; }
            set
            {
                // An out-of-range value is rejected with a message and _I0 keeps its old value.
                // UpdateParameters runs in both cases.
                if (InstrumentSettings.CheckCurrentRange(value) == true)
                {
                    _I0 = value;
                }
                else
                {
                    string stringCurrent = value.Value.ToString() + value.Unit.ToString() + " is not in the current range";
                    Utils.Message(stringCurrent);
                }
                UpdateParameters();
            }
        }

        [Category("Extra Parameters")]
        [Browsable(false)]
        [DisplayName("DC Current Offset")]
        [RefreshProperties(RefreshProperties.All)]
        [Description("DC Current Offset  of sine wave ")]
        public CurrentObservable DCCurrentOffset
        {
            get { return _DCCurrentOffset; }
            set
            {
                _DCCurrentOffset = value;
            }
        }

        /// <summary>
        /// The frequency of the waveform.
        /// Defaults to 10 kHz.
        /// </summary>
        [Category("Extra Parameters")]
        [DisplayName("F")]
        [RefreshProperties(RefreshProperties.All)]
        [Description("Frequency of sine wave ")]
        public FrequencyObservable Freq
        {
            get { return _freq; }
            set
            {

                // SendStartExptCommand sends this value in uHz, so the 10 kHz default goes out as
                // 10^10 uHz.
                _freq = value;
            }
        }

        /// <summary>
        /// The experiment's user defined length.
        /// </summary>
        [Category("EC Parameters")]
		[Description("User defined duration of the experiment ")]
		[RefreshProperties(RefreshProperties.All)]
		[DisplayName("T1")]
		public override TimeObservable SettleTime
		{
			get
			{
				return _settle;
			}
			set
			{
				_settle = value;
				UpdateParameters();
			}
		}
		
		/// <summary>
		/// The experiment's duration.
		/// </summary>
		[Category("EC Parameters")]
		[Description("Time duration of this experiment")]
		[ReadOnly(true)]
		[RefreshProperties(RefreshProperties.All)]
		public override TimeObservable Duration
		{
			get { return _duration; }
			set
			{
				// In burst mode, any request longer than _burstModeDuration (compared in usec) is
				// replaced by that duration object itself. For example, a 2 s request against a
				// 500 ms burst limit stores the 500 ms object.
				if (_burstMode)
					if (value.getValue(TimeUnits.usec) > _burstModeDuration.getValue(TimeUnits.usec))
					{
						_duration = _burstModeDuration;
						return;
					}
				_duration = value;
			}
		}
        #endregion

        #region SINE EXECUTION AND VALIDATION
        /// <summary>
		/// Sends the message (consisting of the command strings) that will start the potential sequence.
		/// </summary>
		/// <param name="instrument">The ECInstrument that is to run this action.</param>
		protected override void SendStartExptCommand(LabInstrument instrument)
		{
			// With no instrument, nothing is sent and no error is raised.
			if (instrument == null)
				return;
			StringBuilder strBulder = new StringBuilder();
			//We override logic from base class
            double amp = 0, offset = 0;
            // Potentiostat mode sends the amplitude and offset in rounded mV. Any other mode
            // scales the current instead: mA × 1000 / current range, so 10 mA with a range value
            // of 100 sends 100.
            if (InstrumentSettings.ControlLoopSettings.feedbacktype == eFeedbackType.ePotentiostatMode)
            {
                amp = Utils.getRoundValue(_E0.getValue(VoltageUnits.mV));
                offset = Utils.getRoundValue(DCOffset.getValue(VoltageUnits.mV));
            }
            else
            {
                double currentRange = InstrumentSettings.GetCurrentRangeValue();
                double fullScaleCurrent = InstrumentSettings.GetMaxCurrentRate();
                amp = Utils.getRoundValue(_I0.getValue(CurrentUnits.mA) * 1000 / currentRange);
                offset = Utils.getRoundValue(_DCCurrentOffset.getValue(CurrentUnits.mA) * 1000 / currentRange);
            }

            // The reset, amplitude, frequency and offset commands go out as one batch before the
            // base start sequence. The output and counter-electrode enables are sent only after
            // it.
            strBulder.Append(RemoteCommands.EISRST).Append(RemoteCommands.DELIMITER);
            strBulder.Append("EISAMP " + amp).Append(RemoteCommands.DELIMITER);
			strBulder.Append("EISFRQ " + _freq.getValue(FrequencyUnits.uHz)).Append(RemoteCommands.DELIMITER);
			strBulder.Append("EISOFS " + offset).Append(RemoteCommands.DELIMITER);
            SendAll(instrument, strBulder.ToString(), true);
			base.SendStartExptCommand(instrument);
			strBulder.Clear();
			strBulder.Append(RemoteCommands.EISOUT).Append(RemoteCommands.DELIMITER);
			strBulder.Append("CEENAB 1").Append(RemoteCommands.TERMINATOR);
			// The enable string ends with the terminator, not a delimiter, which closes the
			// command line. The call uses a 3000 timeout argument.
			instrument.RunCommand(strBulder.ToString(), false, 0, 3000);
		}

		/// <summary>
		/// Sends the message (consisting of the command string) that will stop the
		/// EC instrument.
		/// </summary>
		/// <param name="instrument">The ECInstrument that is to run this action.</param>
		protected override void SendStopExptCommand(LabInstrument instrument)
		{
			// Binary streaming is stopped and the streaming flag is cleared before the EIS reset,
			// so the reset is not sent while data is still being streamed.
			instrument.RunCommand(RemoteCommands.STOPBINARYDATA, false, 0, 3000);
			instrument.DataStreaming = false;
			instrument.RunCommand(RemoteCommands.EISRST + RemoteCommands.TERMINATOR, false, 0, 3000);
		}
	
		/// <summary>
		/// Main entry point for this action.
		/// All acitons are run in a separate thread, so this method cannot
		/// explicitly manipulate GUI controls.
		/// </summary>
		/// <param name="instrumentList">List of instruments to perform experiment.</param>
		/// <param name="parentCtl">Parent control that owns this action. Can be used to set alarms and send other messages. Also is used to lock edits if needed.</param>
		/// <param name="worker">Backgroundworker for the thread that is executing the action. Can be used to check for cancellation of this action.</param>
		/// <returns>true if sequence completed successfully else false.</returns>
		protected override bool Run(List<LabInstrument> instrumentList, LabControl parentCtl, System.ComponentModel.BackgroundWorker worker)
		{
			// Any exception in setup, start or data processing is shown as an error box, and the
			// run reports false.
			try 
			{
				if (instrumentList == null)
					return false;
				//Find EC instrument.
				ECInstrument instrument = null;
				// Only the first ECInstrument found is used; any other instruments in the list are
				// ignored here.
				foreach (ILabInstrument i in instrumentList)
					if (i is ECInstrument)
					{
						instrument = (ECInstrument) i;
						break;
					}
				if (instrument == null)
					return false;
		
				ComLink comLink = instrument.ActiveLink;
				if (comLink == null)
					return false;

				base.Run(instrumentList, parentCtl, worker);
			
                //Need buffer large enough to handle request.
                int bufferSize = 10000;
                byte[] completedBuffer = new byte[bufferSize];
                StringBuilder strBuilder = new StringBuilder();
                // The averaging target is a quarter of the sampling interval in usec. For example,
                // a 256 usec interval gives 64.
                _average = (int)(_samplingRate.getValue(TimeUnits.usec) * 0.25);
                comLink.Write(RemoteCommands.STOPBINARYDATA, true);      //stop any binary streaming
                int rc = 0;
                int totalAllRc = 0;
                // Reads in 1000-timeout chunks until a read returns nothing, discarding data still
                // queued from an earlier stream. totalAllRc counts the drained bytes.
                do
                {
                    rc = comLink.ReadBytes(bufferSize, completedBuffer, 1000);
                    totalAllRc += rc;
                } while (rc != 0);
                comLink.ClearBuffer();	//clear any serial or GPIB overflow
                int averging;
                bool blAveragingOK = false;
                if(instrument.GetAveraging(out averging))
                {
                    // The instrument reports an exponent, and it matches only when 2 raised to it
                    // equals _average. For example, exponent 6 matches 64. A target that is not a
                    // power of two never matches, so avgexp is re-sent on every run.
                    if (Math.Pow(2,averging) == _average)
                    {
                        blAveragingOK = true;
                    }
                }
                
                if (!blAveragingOK)
                {
                    comLink.Write("avgexp " + DataAverageInExponent(_average).ToString() + RemoteCommands.TERMINATOR, true);
                    // Waits two seconds after the averaging command before anything else is sent.
                    Thread.Sleep(2000);
                }
                _elapsedTime.Value = 0;
                _elapsedTime.Value = 0;		
                //	run sequence
                TimeObservable stepTime = GetTotalStepTime();
				// Data processing gets a copy, so _elapsedTime is not advanced through this
				// object.
				TimeObservable timeElapsed = _elapsedTime.Clone() as TimeObservable;

                // In burst mode the step length is the clamped duration instead of the settle
                // time.
                if (BurstMode == true)
                    stepTime = _duration;

                instrument.BurstMode = BurstMode;
                SendStartExptCommand(instrument);

                // Blocks while data is collected, so the stop command is sent only after
                // processing ends. An exception still sends the stop and returns false.
                try
                {
                    // Data is processed as a free-running wave.
                    CommonDataProcessing(instrument, timeElapsed, stepTime, worker,WaveType.eFreeRun);
                }
                finally
                {
                    SendStopExptCommand(instrument);
                }
             
            }
            catch (Exception except)
            {
                Utils.Message(except.Message, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
            return true;
		}


        /// <summary>
        /// After the base channels, registers computed E (mV, upper left), I (mA, lower left), T
        /// (usec, bottom axis) and temperature. It also registers four external voltage channels in
        /// mV that have no plot axis.
        /// </summary>
        public override void RegisterObservables(LabProject project)
        {
            base.RegisterObservables(project);
            
            RegisterObservable(new ECObservableInfo(ObservableState.eCOMPUTED, ObservableTag.E,ObservableType.eTIME_VARYING, VoltageUnits.mV, typeof(Double),
                                                    AxisType.UpperLeftY, ObservableInfoType.eNONE, "", true, true));
            RegisterObservable(new ECObservableInfo(ObservableState.eCOMPUTED, ObservableTag.I, ObservableType.eCURRENT, CurrentUnits.mA, typeof(Double),
                                                    AxisType.LowerleftY, ObservableInfoType.eNONE, "", true, true));
            RegisterObservable(new ECObservableInfo(ObservableState.eCOMPUTED,
                                      ObservableTag.T, ObservableType.eTIME,TimeUnits.usec,typeof(Double),
                                       AxisType.BottomX, ObservableInfoType.eNONE, "", true, true));


            RegisterObservable(new ECObservableInfo(ObservableState.eCOMPUTED,
                                   ObservableTag.TEMP, ObservableType.eTEMPERATURE, TemperatureUnits.celcius, typeof(Double),
                                    AxisType.None, ObservableInfoType.eNONE, "", true, true));
          
            RegisterObservable(new ECObservableInfo(ObservableState.eEXTERNAL,
                                    ObservableTag.S_AUX, ObservableType.eTIME_VARYING, VoltageUnits.mV, typeof(Double),
                                    AxisType.None, ObservableInfoType.eNONE, "", true, true));

            RegisterObservable(new ECObservableInfo(ObservableState.eEXTERNAL,
                       ObservableTag.AUX1, ObservableType.eTIME_VARYING, VoltageUnits.mV, typeof(Double),
                       AxisType.None, ObservableInfoType.eNONE, "", true, true));

            RegisterObservable(new ECObservableInfo(ObservableState.eEXTERNAL,
                       ObservableTag.AUX2, ObservableType.eTIME_VARYING, VoltageUnits.mV, typeof(Double),
                       AxisType.None, ObservableInfoType.eNONE, "", true, true));

            RegisterObservable(new ECObservableInfo(ObservableState.eEXTERNAL,
                       ObservableTag.AUX3, ObservableType.eTIME_VARYING, VoltageUnits.mV, typeof(Double),
                       AxisType.None, ObservableInfoType.eNONE, "", true, true));
            RegisterStateObservables();
        }

        /// <summary>
        /// Clears every registered observable without calling the base method.
        /// </summary>
        public override void UnregisterObservables(LabProject project)
        {
            ClearObservables();
        }
        #endregion



        //For settings/Voltage versus current offset
        VoltageObservable _DCOffset = new VoltageObservable(0, VoltageUnits.mV);
        /// <summary>
        /// The default 50 mV voltage amplitude.
        /// </summary>
        VoltageObservable _E0 = new VoltageObservable(50,VoltageUnits.mV);

        /// <summary>
        /// The default 10 mA current amplitude. It is set directly, so it is not passed through the
        /// current-range check in the I0 setter.
        /// </summary>
        CurrentObservable _I0 = new CurrentObservable(10.0, CurrentUnits.mA);
        CurrentObservable _DCCurrentOffset = new CurrentObservable(0, CurrentUnits.mA);


        /// <summary>
        /// The default 10 kHz frequency.
        /// </summary>
        FrequencyObservable _freq = new FrequencyObservable(10.0, FrequencyUnits.kHz);
    }


}
