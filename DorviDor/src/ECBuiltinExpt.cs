/*
 * Abstract base for built-in electrochemical experiments that run on an ECInstrument. It owns an
 * ECInstrumentSettings object and the open-circuit flag, and writes both through GetObjectData.
 * The serialization constructor reads them back, and OnDeserialization then reattaches the
 * settings to this experiment. Run picks the instrument and drains any binary stream still
 * arriving. It then sets the averaging exponent if needed, sends the scan end mode and pushes the
 * settings. The start and stop commands switch binary data streaming on and off. Calculated
 * potential and current observables are built by calling CalculateVirtualForm once per time
 * sample, and that method returns null here.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using System.Xml.Serialization;
using System.Threading;
using System.Runtime.Serialization;
using BelraBex;

using DorviDor.Control;

namespace DorviDor
{
    [Serializable]
	public abstract class ECBuiltinExpt : ECAtomicStep, IDataErrorInfo, IDeserializationCallback
	{
        /// <summary>
        /// Backed by a field private to this class, so an override in a derived class keeps its own
        /// value without touching this one.
        /// </summary>
        [Browsable(false)]
        protected virtual int LocalSerializationVersion
        {
            get { return LocalSerializationVersion_ECBuiltinExpt; }
            set { LocalSerializationVersion_ECBuiltinExpt = value; }
        }
        private int LocalSerializationVersion_ECBuiltinExpt = 1;

        /// <summary>
        /// Run turns true into scan end mode 0 and false into mode 1 in the SCANEM command.
        /// </summary>
        protected bool _bEndsOpenCircuit = true;

		public ECBuiltinExpt()
		: base(true)		// superclass constructor
		{
            // Each new experiment gets its own settings object pointing back at it, marked local.
            _instrumentSettings = new ECInstrumentSettings(this);
            _instrumentSettings.BLocal = true;
        }
        [Description("Ends Open Circuit")]
        [DisplayName("Ends Open Circuit")]
        [Category("Common")]
        [Browsable(true)]
        [RefreshProperties(RefreshProperties.All)]
        public virtual bool BEndsOpenCircuit
        {
            get { return _bEndsOpenCircuit; }
            set { _bEndsOpenCircuit = value; }
        }

        /// <summary>
        /// Returning null reports no error, so binding code never sees a validation error for the
        /// object as a whole.
        /// </summary>
        string IDataErrorInfo.Error
        {
            get
            {
                return null;
            }
        }

        /// <summary>
        /// Null for every column name, so no property is ever flagged.
        /// </summary>
        string IDataErrorInfo.this[string columnName]
        {
            get
            {
                return null;
            }
        }

        /// <summary>
        /// Accepts any parameter set and gives an empty message.
        /// </summary>
        public override bool CheckParametersValidity(out string str)
        {
            str = string.Empty;
            return true;
        }
        protected virtual void CommonInit()
        {
            UpdateParameters();
        }

        [Browsable(false)]
        public override bool IsModified
        {
            get
            {
                // The step counts as modified if either its own flag or its instrument settings
                // report a change.
                if (_instrumentSettings != null)
                    return _isModified || _instrumentSettings.IsModified;
                else
                    return _isModified;
            }
            set
            {
                // Writes the same value to both flags, so clearing it here also clears the
                // settings' flag.
                _isModified = value;

                _instrumentSettings.IsModified = value;
            }
        }

        protected ECBuiltinExpt(SerializationInfo info, StreamingContext context)
        : base(info, context) 	// call superclass constructor
        {
            // These key names must match the ones written in GetObjectData, or reading them back
            // fails.
            _instrumentSettings = (ECInstrumentSettings)info.GetValue("InstrumentSettings1", typeof(ECInstrumentSettings));

            _bEndsOpenCircuit = (bool)info.GetValue("EndsOpenCircuit", typeof(bool));
        }

        #region IDeserializationCallback Members

        void IDeserializationCallback.OnDeserialization(object sender)
        {
            // Runs after the whole object graph is deserialized, so the settings object exists
            // here. It is set local again, linked back to this experiment and initialized.
            _instrumentSettings.BLocal = true;
            _instrumentSettings.Experiment = this;
            _instrumentSettings.Init();
        }

        #endregion

        public bool SendAll(LabInstrument instrument, string totalCommands, bool bConsole = true)
        {
            try
            {
                // Splitting on both delimiter and terminator and dropping empty pieces gives one
                // command per piece. For example, "A<DELIMITER>B<TERMINATOR>" becomes "A" and "B",
                // each sent with the terminator appended.
                string[] commands = totalCommands.Split(new String[] { RemoteCommands.DELIMITER, RemoteCommands.TERMINATOR }, StringSplitOptions.RemoveEmptyEntries);

                for (int i = 0; i < commands.Length; i++)
                {
                    instrument.RunCommand(commands[i] + RemoteCommands.TERMINATOR, true);
                }
                return true;
            }
            catch (Exception)
            {
                // Any exception ends the loop and returns false. Commands sent before the failure
                // are not undone.
                return false;
            }
        }

		public override void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			base.GetObjectData(info, context);

            // These keys must match the ones the serialization constructor reads.
            info.AddValue("InstrumentSettings1", _instrumentSettings);

            info.AddValue("EndsOpenCircuit", _bEndsOpenCircuit);
		}

        /// <summary>
        /// This function prepare the settings string to save in data file.
        /// </summary>
        public override string getSettingsString()
        {
            // The block starts and ends with a line break and lists binningRate, samplingRate and
            // average before the base class settings.
            string s = "\r\n";
            s += "binningRate " + _binningRate.ToString() + "\r\n";
            s += "samplingRate " + _samplingRate.ToString() + "\r\n";
            s += "average " + _average.ToString() + "\r\n";
            s += base.getSettingsString();
            s += "\r\n";
            return s;
        }
        /// <summary>
        /// It needs information about selected control_loop, cell_current_range for each experiment, because it affects displaying observables of control loop and cell_current_limit value.
        /// </summary>
        public override void PreInitObjectSelection()
        {
            // Shows either the calculated potential or the calculated current, based on the
            // feedback type stored in the control loop settings.
            UpdateFeedbackMode(_instrumentSettings.ControlLoopSettings.feedbacktype);
        }

        public override void Prerun()
        {
            if (Parent != null)
            {
                // The parent's sync flag is set and its sync event reset before the run. Without a
                // parent nothing happens.
                Parent.BSync = true;
                Parent.getSyncEvent().Reset();
            }
        }
        /// <summary>
        /// initialize experiment procedure for Remote GPIB Instrument Control
        /// </summary>
        protected override bool Run(List<LabInstrument> instrumentList, LabControl parent, BackgroundWorker worker)
        {

            ECInstrument selectedInstrument = null;
            // Uses the first ECInstrument in the list and ignores any later ones. If there is
            // none, Run returns false before anything is sent.
            foreach (ILabInstrument instrument in instrumentList)
            {
                if (instrument is ECInstrument)
                {
                    selectedInstrument = (ECInstrument)instrument;
                    break;
                }
            }
            if (selectedInstrument == null)
                return false;

            // Recreates the settings if they are missing so that SetInstrument has an object to
            // work on.
            if (_instrumentSettings == null)
                _instrumentSettings = new ECInstrumentSettings(this);

            _instrumentSettings.SetInstrument(selectedInstrument);


            ComLink link = selectedInstrument.ActiveLink;
            if (link == null)
                return false;

            int bufferSize = 10000;
            byte[] bufferBytes = new byte[bufferSize];

            // _average is assigned straight to the field, so the Average setter does not clamp or
            // round it. A sampling rate of 100 µs gives (int)(100 × 0.25) = 25.
            base.Run(instrumentList, parent, worker);
            _average = (int)(_samplingRate.getValue(TimeUnits.usec) * 0.25);

//        Stop binary sending
             link.Write(RemoteCommands.STOPBINARYDATA);
             Thread.Sleep(100);
            do { } while (link.ReadBytes(bufferSize, bufferBytes, 1000) != 0);
            link.ClearBuffer();

            int avg = 0;
            bool bMatch = false;
            if (selectedInstrument.GetAveraging(out avg))
            {
                // The instrument reports averaging as an exponent. An exponent of 4 matches an
                // _average of 16, while a value that is not a power of two, such as 25, never
                // matches, so avgexp is sent.
                if (Math.Pow(2.0, avg) == _average)
                   bMatch = true;
            }
            if (!bMatch)
            {
                link.Write("avgexp " + DataAverageInExponent(_average) + RemoteCommands.TERMINATOR);
                // Waits two seconds after the averaging change before anything else is written to
                // the link.
                Thread.Sleep(2000);
            }

            _elapsedTime.Value = 0;
            // Resetting the elapsed time first means each run starts timing from zero.
            int iCEMode = (_bEndsOpenCircuit)? 0: 1;
            link.Write(RemoteCommands.SCANEM + " " + iCEMode + RemoteCommands.TERMINATOR);
         
            // The settings are pushed only after the averaging and scan mode commands.
            _instrumentSettings.UpdateInstrument(selectedInstrument);
            return true;	// Returning true unconditionally allows experiment to complete cleanly
        }

        public LabObservable CalcVirtForm(ObservableInfo info, LabDataPoint point)
        {
            // Points that are not ECDataPoint give null. A GALVANOSTAT observable maps to
            // galvanostat mode and every other type maps to potentiostat mode.
            ECDataPoint datapoint = point as ECDataPoint;
            if (datapoint == null)
                return null;

            eFeedbackType tempType = eFeedbackType.eUnknown;
            if (info.Type == ObservableType.GALVANOSTAT)
                tempType = eFeedbackType.eGalvanostatMode;
            else
                tempType = eFeedbackType.ePotentiostatMode;
            return CalculateVirtualForm(tempType, datapoint.Time);
        }

        [Category("Common")]
        [Browsable(false)]
        [Description("The number of data averaging in this experiment. Must be a power-of-two interger in the range of 1 to 256.")]
        public int Average
        {
            get { return _average; }
            set
            {
                // Clamps to 1–256, then rounds down to a power of two by finding the highest set
                // bit i. For 100, 100>>6 is 1 and 100>>7 is 0, giving 64. For 3 the result is 2.
                // For 1 no i matches, so it stays 1.
                if (value < 1)
                    value = 1;
                else if (value > 256)
                    value = 256;
                for (int i = 1; i <= 8; i++)
                {
                    if (((value >> i) != 0) && ((value >> (i + 1)) == 0))
                    {
                        value = 1 << i;
                        break;
                    }
                }
                _average = value;
            }
        }
     
        protected override void SendStartExptCommand(LabInstrument instrument)
        {
            // Order is instrument Prerun, then the binary data request, then caching on the active
            // link.
            if( instrument != null)
                instrument.Prerun();
            instrument.RunCommand(RemoteCommands.GETBINARYDATA, false);
            instrument.ActiveLink.StartCaching();
        }
        protected override void SendStopExptCommand(LabInstrument instrument)
        {
            // Stops binary data and marks the instrument as no longer streaming.
            instrument.RunCommand(RemoteCommands.STOPBINARYDATA, false);
            instrument.DataStreaming = false;
        }

        /// <summary>
        /// No preprocessing here. Processing and PostProcessing just defer to the base class.
        /// </summary>
        protected override void Preprocessing()
        {
        }
        protected override void Processing(LabDataBlob blob, LabDataPoint point)
        {
            base.Processing( blob, point);
        }

        protected override List<LabDataBlob> PostProcessing()
        {
            return base.PostProcessing();
        }
        public override void RegisterObservables(LabProject project)
        {
            base.RegisterObservables(project);
            // Potential, current, time and temperature are registered active on their own axes.
            // S_AUX and AUX1–AUX3 start inactive, and state observables are added last.
            RegisterObservable(new ECObservableInfo(ObservableState.ACTIVE, ObservableTag.E, ObservableType.POTENTIOSTAT, VoltageUnits.mV, typeof(double), AxisType.SECOND_AXIS, ObservableInfoType.ORIGINAL, "", true, true));
            RegisterObservable(new ECObservableInfo(ObservableState.ACTIVE, ObservableTag.I, ObservableType.GALVANOSTAT, CurrentUnits.mA, typeof(double), AxisType.Y_AXIS, ObservableInfoType.ORIGINAL, "", true, true));
            RegisterObservable(new ECObservableInfo(ObservableState.ACTIVE, ObservableTag.T, ObservableType.TIME, TimeUnits.usec, typeof(double), AxisType.X_AXIS, ObservableInfoType.ORIGINAL, "", true, true));
            RegisterObservable(new ECObservableInfo(ObservableState.ACTIVE, ObservableTag.TEMP, ObservableType.TEMPERATURE, TemperatureUnits.celcius, typeof(double), AxisType.FIRST_AXIS, ObservableInfoType.ORIGINAL, "", true, true));
            RegisterObservable(new ECObservableInfo(ObservableState.INACTIVE, ObservableTag.S_AUX, ObservableType.POTENTIOSTAT, VoltageUnits.mV, typeof(double), AxisType.FIRST_AXIS, ObservableInfoType.ORIGINAL, "", true, true));
            RegisterObservable(new ECObservableInfo(ObservableState.INACTIVE, ObservableTag.AUX1, ObservableType.POTENTIOSTAT, VoltageUnits.mV, typeof(double), AxisType.FIRST_AXIS, ObservableInfoType.ORIGINAL, "", true, true));
            RegisterObservable(new ECObservableInfo(ObservableState.INACTIVE, ObservableTag.AUX2, ObservableType.POTENTIOSTAT, VoltageUnits.mV, typeof(double), AxisType.FIRST_AXIS, ObservableInfoType.ORIGINAL, "", true, true));
            RegisterObservable(new ECObservableInfo(ObservableState.INACTIVE, ObservableTag.AUX3, ObservableType.POTENTIOSTAT, VoltageUnits.mV, typeof(double), AxisType.FIRST_AXIS, ObservableInfoType.ORIGINAL, "", true, true));
            RegisterStateObservables();
        }
        public override void UnregisterObservables(LabProject project)
        {
            // Clears every observable whatever project is passed.
            ClearObservables();
        }

        /// <summary>
        /// This method will be override in the derived class.
        /// This calculate the theoretical potential or current and is required to compare experimental data and theoretical one.
        /// </summary>
        public virtual StandardObservable CalculateVirtualForm(eFeedbackType eType, double _dtime)
        {
            // Returns null in this class, so CalcVirtForm returns null and MakeCalculatedList
            // fills its list with nulls unless a derived class overrides this.
            return null;
        }

        public override void UpdateFeedbackMode(eFeedbackType feedbackType)
        {
            // Either observable may be missing and is then skipped. Feedback types other than
            // potentiostat and galvanostat change neither.
            ObservableInfo pot = GetObservableInfo(ObservableTag.CALC_E);
            ObservableInfo gal = GetObservableInfo(ObservableTag.CALC_I);
            if (feedbackType == eFeedbackType.ePotentiostatMode)
            {
                if (pot != null)
                {
                    pot.ActiveState = ObservableState.ACTIVE;
                    pot.BVisible = true;
                }
                if (gal != null)
                {
                    gal.ActiveState = ObservableState.INACTIVE;
                    gal.BVisible = false;
                }
            }
            else if (feedbackType == eFeedbackType.eGalvanostatMode)
            {
                if (pot != null)
                {
                    pot.ActiveState = ObservableState.INACTIVE;
                    pot.BVisible = false;
                }
                if (gal != null)
                {
                    gal.ActiveState = ObservableState.ACTIVE;
                    gal.BVisible = true;
                }
            }
            // A redisplay is requested only when a parent project is set.
            if (_parentProject != null)
                _parentProject.Redisplay(this, true);
        }

        /// <summary>
        /// This creates calculated observable.
        /// This should be overriden.
        /// </summary>
        protected override List<LabObservable> MakeCalculatedList(ObservableType observableType)
        {
            eFeedbackType tempType = eFeedbackType.eUnknown;
            // Only potentiostat and galvanostat types produce a list; any other type returns null.
            if (observableType == ObservableType.POTENTIOSTAT)
            {
                tempType = eFeedbackType.ePotentiostatMode;
            }
            else if (observableType == ObservableType.GALVANOSTAT)
            {
                tempType = eFeedbackType.eGalvanostatMode;
            }
            else
                    return null;

            ObservableInfo info = new ObservableInfo(ObservableTag.T, ObservableType.TIME, TimeUnits.msec);
            // The time observables are looked up, and each one's value is read in microseconds.
            // That gives one calculated entry per time sample, in the same order.
            List<LabObservable> list = getObservableList(info);
            if (list == null)
                    return null;

            List<LabObservable> newlist = new List<LabObservable>();
            for (int n = 0; n < list.Count; ++n)
                newlist.Add(CalculateVirtualForm(tempType, list[n].getValue(TimeUnits.usec)));
            return newlist;
        }
        public bool RunRampInit(LabInstrument instrument, int nRampType)
        {
            string str = string.Empty;
            // The query is "RAMPPG? <type>". A reply of 0 means success, while a failed query, a
            // nonzero code or an unparsable reply gives false.
            if( !instrument.QueryCommand(RemoteCommands.RAMPPG + "? " + nRampType.ToString() + RemoteCommands.TERMINATOR, ref str))
                return false;
            try
            {
                int errorNum = int.Parse(str);
                if (errorNum != 0)
                    return false;
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }
        public bool RunPulseInit(LabInstrument instrument )
        {
            string str = string.Empty;
            // Works like RunRampInit, using the PPROGM? query with no argument.
            if( !instrument.QueryCommand(RemoteCommands.PPROGM + "?" + RemoteCommands.TERMINATOR, ref str))
                return false;
            try
            {
                int errorNum = int.Parse(str);
                if (errorNum != 0)
                    return false;
            }
            catch (Exception )
            {
                return false;
            }
            return true;
        }
	}
}
