using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing.Design;
using System.Windows.Forms;
using System.Windows.Forms.Design;
using System.Threading;
using System.Runtime.Serialization;

using BelraBex;
using ECUtilLib;
using System.Text;

namespace DorviDor
{
    #region ECFreeRunSweepSine : ECAtomicStep
    [Serializable]
    public class ECFreeRunSweepSine : ECAtomicStep
    {
        /// <summary>
        /// First sample index used by PostProcessing when UseWholeRange is false; the window is
        /// half-open, so this index is included.
        /// </summary>
        private uint _startRange;
        private string _fileName = "sweepSine";
        private bool _useWholeRange = true;
        /// <summary>
        /// Exclusive end of the sample window; PostProcessing lowers it to the sample count if it
        /// is larger.
        /// </summary>
        private uint _stopRange = 1024;
        private FrequencyObservable _freq = new FrequencyObservable(10.0, FrequencyUnits.kHz);

        /// <summary>
        /// The base constructor gets true; the default settle time of 10 s is also the whole step
        /// time, because GetTotalStepTime returns the settle time.
        /// </summary>
        public ECFreeRunSweepSine():base(true)
		{
			_title = "Free-run Step with Sweep Sine Wave";
			SettleTime = new TimeObservable(10.0, TimeUnits.sec);
		}

		/// <summary>
		/// Passes straight to the base serialization constructor, so the fields declared in this
		/// class are not read here.
		/// </summary>
		protected ECFreeRunSweepSine(SerializationInfo info, StreamingContext context) : base(info, context)
		{
		}

		public override void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			base.GetObjectData(info, context);
		}
		
		public override string ToString()
		{
			return "ECFreeRunSweepSine";
		}

		[Description("The title of the current step.")]
		[CategoryAttribute("General")]
		public override string Title
		{
			get {return _title;}
			// Each change also notifies the parent control through UpdateParentControl.
			set 
			{
				_title = value;
				UpdateParentControl((LabAction)this);
			}
		}

		public override TimeObservable GetTotalStepTime()
		{
			// Builds a new TimeObservable holding the settle time in seconds, so callers do not
			// share the _settle instance.
			return new TimeObservable(_settle.getValue((LabUnits)TimeUnits.sec), TimeUnits.sec);
		}

		[BrowsableAttribute(false)]
		[DescriptionAttribute("Instrument Settings")]
		[CategoryAttribute("Instrument Settings")]
		[DisplayName("Parameters (Per experiment)")]
		public override ECInstrumentSettings InstrumentSettings
		{
			get {return _instrumentSettings;}
			set {_instrumentSettings = value;}
		}

        [DescriptionAttribute("FileName to dump the results")]
        [DisplayName("FileName")]
        [CategoryAttribute("Extra Parameters")]
        [RefreshPropertiesAttribute(RefreshProperties.All)]
        public string FileName
        {
            get { return _fileName; }
            set
            {
                _fileName = value;
            }
        }


        /// <summary>
        /// The leading tabs in these display names sort them ahead of plain names in an
        /// alphabetical property grid, so Whole Range, Start Range and End Range appear in that
        /// order.
        /// </summary>
        [CategoryAttribute("Extra Parameters")]
        [DisplayName("\t\t\tWhole Range")]
        [RefreshPropertiesAttribute(RefreshProperties.All)]
        [DescriptionAttribute("Using the whole data for calculation ")]
        public bool UseWholeRange
        {
            get { return _useWholeRange; }
            set { _useWholeRange = value; }
        }

        [DisplayName("\t\tStart Range")]
        [DescriptionAttribute("Start Range")]
        [CategoryAttribute("Extra Parameters")]
        [RefreshPropertiesAttribute(RefreshProperties.All)]
        public uint StartRange
        {
            get { return _startRange; }
            set { _startRange = value; }
        }

        [DisplayName("\tEnd Range")]
        [DescriptionAttribute("End Range")]
        [CategoryAttribute("Extra Parameters")]
        [RefreshPropertiesAttribute(RefreshProperties.All)]
        public uint StopRange
        {
            get { return _stopRange; }
            set { _stopRange = value; }
        }



        [DisplayName("F")]
        [Description("Frequency of sweep sine ")]
        [CategoryAttribute("Extra Parameters")]
        [RefreshPropertiesAttribute(RefreshProperties.All)]
        public FrequencyObservable Freq
        {
            get { return _freq; }
            set { _freq = value; }
        }

        #region Public EC Parameters

        [DisplayName("T1")]
        [Description("User defined duration of the experiment ")]
        [CategoryAttribute("EC Parameters")]
        [RefreshPropertiesAttribute(RefreshProperties.All)]
        public override TimeObservable SettleTime
        {
            get { return _settle; }
            // Setting the settle time also calls UpdateParameters, so values derived from it are
            // refreshed.
            set
            {
                _settle = value;
                UpdateParameters();
            }
        }

        [DescriptionAttribute("Time duration of this experiment")]
        [CategoryAttribute("EC Parameters")]
        [RefreshPropertiesAttribute(RefreshProperties.All)]
        [ReadOnly(true)]
        public override TimeObservable Duration
        {
            get { return _duration; }
            set
            {
                // In burst mode the duration is capped at _burstModeDuration, compared in
                // microseconds; for example, 8 s with a 5 s burst limit stores the burst duration
                // object itself.
                if (_burstMode)
                {
                    if (value.getValue((LabUnits)TimeUnits.usec) > _burstModeDuration.getValue((LabUnits)TimeUnits.usec))
                        _duration = _burstModeDuration;
                    else _duration = value;
                }
                else _duration = value;
            }
        }
        #endregion
        #region Overrides
        /// <summary>
        /// The order is Prerun, then the GETBINARYDATA command, then link caching.
        /// </summary>
        protected override void SendStartExptCommand(LabInstrument instrument)
        {
            if (instrument != null)
                instrument.Prerun();
            instrument.RunCommand(RemoteCommands.GETBINARYDATA, false, 0, 3000);
            instrument.ActiveLink.StartCaching();
        }

        protected override void SendStopExptCommand(LabInstrument instrument)
        {
            // Sends STOPBINARYDATA, then clears the instrument's DataStreaming flag.
            instrument.RunCommand(RemoteCommands.STOPBINARYDATA, false, 0, 3000);
            instrument.DataStreaming = false;
        }

        /// <summary>
        /// Returns false when there is no instrument list, no ECInstrument in it, no active link,
        /// or when any step throws; the exception text is shown in a message box.
        /// </summary>
        protected override bool Run(List<LabInstrument> instrumentList, BelraBex.LabControl parentCtl, System.ComponentModel.BackgroundWorker worker)
        {
            try
            {
                if (instrumentList == null)
                    return false;

                ECInstrument instrument = null;
                // Only the first ECInstrument found is used; other instruments in the list are
                // ignored.
                foreach (ILabInstrument i in instrumentList) //Find the ECInstrument
                {
                    if (i is ECInstrument)
                    {
                        instrument = (ECInstrument)i;
                        break;
                    }
                }
                if (instrument == null)
                    return false;

                ComLink com = instrument.ActiveLink;
                if (com == null)
                    return false;

                //Do the stuff that's done at the beginninng of all steps.
                base.Run(instrumentList, parentCtl, worker);


                // The read buffer is reused by every read in the drain loop below.
                int numBytes = 10000; //Number of bytes we'd like to read at a time from the port;
                byte[] buf = new byte[numBytes];

                StringBuilder sb = new StringBuilder();


                //We want to get approximately 4 points/s
                _average = (int)(_samplingRate.getValue((LabUnits)TimeUnits.usec) * 0.25);

                //We will send the STOPBINARYDATA command to make sure....
                com.Write(RemoteCommands.STOPBINARYDATA, true);
                int bytesRead = 0;
                int totRead = 0;
                // Reads blocks of up to numBytes until a read returns 0 bytes, which throws away
                // whatever the instrument was still sending before this run starts.
                while (true)
                {
                    bytesRead = com.ReadBytes(numBytes, buf, 1000);
                    if (bytesRead == 0)
                        break;
                    totRead += bytesRead;
                }
                //Empty whatever's in the instrument buffer...
                com.ClearBuffer();

                //Now set the average.
                int currAverage = 0;
                bool bAvgFound = false;
                // The instrument reports averaging as a power-of-two exponent: a reported 8
                // matches only when _average is 256. On a match no command is sent; otherwise
                // avgexp is written followed by a 2 s pause.
                if (instrument.GetAveraging(out currAverage))
                {
                    if (Math.Pow(2, (double)currAverage) == _average)
                        bAvgFound = true;
                }
                if (!bAvgFound)
                {
                    com.Write("avgexp " + DataAverageInExponent(_average).ToString() + RemoteCommands.TERMINATOR, true);
                    System.Threading.Thread.Sleep(2000);
                }



                _elapsedTime.Value = 0;
                _elapsedTime.Value = 0;

                //Send Start Data Binary Sampling Command
                TimeObservable totStepTime = GetTotalStepTime();
                TimeObservable expElapsedTime;

                // The elapsed-time clone is made after the reset above, so processing starts
                // counting from zero.
                expElapsedTime = _elapsedTime.Clone() as TimeObservable;
                // In burst mode the step lasts for Duration, already capped by its setter, instead
                // of the settle time.
                if (BurstMode) totStepTime = _duration;

                instrument.BurstMode = BurstMode;

                SendStartExptCommand(instrument);
                // The finally block sends the stop commands even when CommonDataProcessing throws;
                // the outer catch then reports the error and returns false.
                try
                {
                    CommonDataProcessing(instrument, expElapsedTime, totStepTime, worker, WaveType.eFreeRun);
                }
                finally
                {
                    SendStopExptCommand(instrument);
                }
            }
            catch (Exception err)
            {
                ECUtilLib.Utils.Message(err.Message, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
            return true;
        }

        protected override List<LabDataBlob> PostProcessing()
        {
            // The base blobs are returned unchanged; this method only adds the text file as a side
            // effect.
            List<LabDataBlob> blobs = base.PostProcessing();
            List<ObservableInfo> list = getObservableInfoList();
            ObservableInfo iInfo = null, eInfo = null, tsInfo = null;
            foreach (ObservableInfo inf in list)
            {
                if (inf.ShortName == ObservableTag.E)
                    eInfo = inf;
                else if (inf.ShortName == ObservableTag.I)
                    iInfo = inf;
                else if (inf.ShortName == ObservableTag.T)
                    tsInfo = inf;
            }

            List<double> resReal = new List<double>();
            List<double> resImag = new List<double>();
            List<double> eMon = new List<double>();

            List<LabObservable> observables = getObservableList(tsInfo);
            // At least two samples are required, because the spread calculation below divides by
            // Count - 1.
            if (observables.Count <= 1)
                return blobs;


            int lower_idx = 0;
            int upper_idx = 0;

            // The window is [lower_idx, upper_idx). StartRange is not checked against the sample
            // count; only the upper bound is clamped.
            if (_useWholeRange)
            {
                lower_idx = 0;
                upper_idx = observables.Count;
            }
            else
            {
                lower_idx = (int)_startRange;
                upper_idx = (int)_stopRange;
            }
            if (upper_idx > observables.Count)
                upper_idx = observables.Count;
            double Ax = 0;
            double Ay = 0;
            double Bx = 0;
            double By = 0;
            // Converts the frequency to cycles per microsecond to match timestamps in usec: 10 kHz
            // becomes 10000 / 1e6 = 0.01, so at t = 25 µs the angle is 2π·25·0.01 = π/2.
            double  sweepFreq =( (_freq as LabObservable).getValue((LabUnits)FrequencyUnits.Hz))/1000000F;
            for (int i = lower_idx; i < upper_idx; ++i)
            {
                LabObservable eOb = GetObservable(tsInfo, eInfo, observables[i],i);
                LabObservable iOb = GetObservable(tsInfo, iInfo, observables[i], i);
                double cosEx = eOb.getValue( (LabUnits)VoltageUnits.mV) * Math.Cos(2*Math.PI*observables[i].getValue((LabUnits)TimeUnits.usec)*sweepFreq);
                double sinEx =  eOb.getValue( (LabUnits)VoltageUnits.mV) * Math.Sin(2*Math.PI*observables[i].getValue((LabUnits)TimeUnits.usec)*sweepFreq);
                double cosIx =   iOb.getValue( (LabUnits)CurrentUnits.mA) * Math.Cos(2*Math.PI*observables[i].getValue((LabUnits)TimeUnits.usec)*sweepFreq);
                double sinIx =  iOb.getValue( (LabUnits)CurrentUnits.mA) * Math.Sin(2*Math.PI*observables[i].getValue((LabUnits)TimeUnits.usec)*sweepFreq);
                Ax += cosEx;
                Ay += sinEx;
                Bx += cosIx;
                By += sinIx;
            }
            // For a sinusoid of peak A sampled over whole periods, the mean of x·cos is
            // A·cos(φ)/2. Multiplying by √2 therefore makes the vector magnitude A/√2, the RMS
            // value; for example, A = 10 mV gives about 7.07.
            int range = upper_idx - lower_idx;
            Ax = Ax / range;
            Ax = Ax * Math.Sqrt(2);
            Ay = Ay / range;
            Ay = Ay * Math.Sqrt(2);
            Bx = Bx / range;
            Bx = Bx * Math.Sqrt(2);
            By = By / range;
            By = By * Math.Sqrt(2);

            double EvalueOut = Math.Sqrt(Ax * Ax + Ay*Ay);
            double IvalueOut = Math.Sqrt(Bx * Bx + By*By);
            double Z = EvalueOut / IvalueOut;

            // Atan2 gives each vector's angle in degrees in (-180, 180]; phase is their
            // difference, so it can fall anywhere between -360 and 360.
            double Ep = Math.Atan2(Ay, Ax) / Math.PI * 180;
            double Ip = Math.Atan2(By, Bx) / Math.PI * 180;
            double phase = Ep - Ip;



            double eMean = 0;
            double iMean = 0;
            double eVariance = 0;
            double iVariance = 0;

            // The mean and spread use every sample, not just the window chosen above.
            for (int i = 0; i < observables.Count; ++i)
            {
                LabObservable eOb = GetObservable(tsInfo, eInfo, observables[i], i);
                LabObservable iOb = GetObservable(tsInfo, iInfo, observables[i], i);
                eMean += eOb.getValue( (LabUnits)VoltageUnits.mV);
                iMean += iOb.getValue( (LabUnits)CurrentUnits.mA);
            }
            eMean /= observables.Count;
            iMean /= observables.Count;
            for (int i = 0; i < observables.Count; ++i)
            {
                LabObservable eOb = GetObservable(tsInfo, eInfo, observables[i], i);
                LabObservable iOb = GetObservable(tsInfo, iInfo, observables[i], i);
                eVariance += (eOb.getValue( (LabUnits)VoltageUnits.mV) - eMean) * (eOb.getValue( (LabUnits)VoltageUnits.mV) - eMean);
                iVariance += (iOb.getValue( (LabUnits)CurrentUnits.mA) - iMean) * (iOb.getValue( (LabUnits)CurrentUnits.mA) - iMean);
            }
            // Dividing by Count - 1 and then taking the square root leaves the sample standard
            // deviation in eVariance and iVariance, not the variance.
            eVariance /= (observables.Count - 1);
            iVariance /= (observables.Count - 1);
            eVariance = Math.Sqrt(eVariance);
            iVariance = Math.Sqrt(iVariance);

            string fileName = _fileName;
            string sp = "_";
            // The name is built from the frequency in kHz and the time below, so 10 kHz gives
            // "sweepSine_10kHz_<time>.txt" and a second run at the same frequency keeps the first.
            string targetFileName = fileName + sp + _freq.getValue((LabUnits)FrequencyUnits.kHz).ToString() + "kHz";

            //get the time
            DateTime currTime = DateTime.Now;
            // DateTime.ToString uses the current culture, so the exact pattern varies. Slashes,
            // spaces and colons are replaced with underscores so the text can be used in a file
            // name.
            string timeIDString = currTime.ToString().Replace('/', '_').Replace(' ', '_').Replace(':', '_');
            timeIDString = timeIDString.Trim();

            string lines = string.Empty;
            string writeLine = string.Empty;
            writeLine = "Ex=" + Ax.ToString() + " Ey=" + Ay.ToString() + " |E|=" + EvalueOut.ToString() + "\r\n\r\n";
            lines += writeLine;
            writeLine = "Ix=" + Bx.ToString() + " Iy=" + By.ToString() + " |I|=" + IvalueOut.ToString() + "\r\n\r\n";
            lines += writeLine;
            writeLine = "VarE=" + eVariance.ToString() + " VarI=" + iVariance.ToString() + "\r\n\r\n";
            lines += writeLine;
            writeLine = "Z=" + Z.ToString() + " phaseE=" + Ep.ToString() + " phaseI=" + Ip.ToString() + "  phase=" + phase.ToString();
            lines += writeLine;
            WriteLinesToFile(lines, targetFileName + sp + timeIDString + ".txt");

            return blobs;

        }

        /// <summary>
        /// Creates the file with CLogger.OpenNew and writes the text in one call. On any exception
        /// it shows the message and returns false; the logger is closed in every case.
        /// </summary>
        private bool WriteLinesToFile(string lines, string fileName)
        {
            CLogger fileLogger = new CLogger();
            fileLogger.FileName = fileName;
            try
            {
                fileLogger.OpenNew();
                fileLogger.Write(lines);
                return true;
            }
            catch (Exception x1)
            {
                MessageBox.Show(x1.Message);
                return false;
            }
            finally
            {
                fileLogger.Close();
            }
        }

        public override void RegisterObservables(LabProject project)
        {
            base.RegisterObservables(project);
            //register E
            base.RegisterObservable(new ECObservableInfo(ObservableState.eActive, ObservableTag.E,
                ObservableType.eVoltage, VoltageUnits.mV, typeof(double), AxisType.eLeft, ObservableInfoType.eTimeHistory, "", true, true));
            //register I
            base.RegisterObservable(new ECObservableInfo(ObservableState.eActive, ObservableTag.I,
                ObservableType.eCurrent, CurrentUnits.mA, typeof(double), AxisType.eRight, ObservableInfoType.eTimeHistory, "", true, true));
            //register timestamp.
            base.RegisterObservable(new ECObservableInfo(ObservableState.eActive, ObservableTag.T,
                ObservableType.eTime, TimeUnits.usec, typeof(double), AxisType.eBottom, ObservableInfoType.eTimeHistory, "", true, true));
            //register temperature
            base.RegisterObservable(new ECObservableInfo(ObservableState.eActive, ObservableTag.TEMP,
                ObservableType.eTemperature, TemperatureUnits.celcius, typeof(double), AxisType.eTop, ObservableInfoType.eTimeHistory, "", true, true));
            //register Sweep Voltage
            base.RegisterObservable(new ECObservableInfo(ObservableState.eInactive, ObservableTag.S_AUX,
                ObservableType.eVoltage, VoltageUnits.mV, typeof(double), AxisType.eTop, ObservableInfoType.eTimeHistory, "", true, true));
            //register AUX1
            base.RegisterObservable(new ECObservableInfo(ObservableState.eInactive, ObservableTag.AUX1,
                ObservableType.eVoltage, VoltageUnits.mV, typeof(double), AxisType.eTop, ObservableInfoType.eTimeHistory, "", true, true));
            //register AUX2
            base.RegisterObservable(new ECObservableInfo(ObservableState.eInactive, ObservableTag.AUX2,
                ObservableType.eVoltage, VoltageUnits.mV, typeof(double), AxisType.eTop, ObservableInfoType.eTimeHistory, "", true, true));
            //register AUX3
            base.RegisterObservable(new ECObservableInfo(ObservableState.eInactive, ObservableTag.AUX3,
                ObservableType.eVoltage, VoltageUnits.mV, typeof(double), AxisType.eTop, ObservableInfoType.eTimeHistory, "", true, true));
            // State observables are registered after the data channels.
            RegisterStateObservables();
        }

        public override void UnregisterObservables(LabProject project)
        {
            // Clears every observable, including those added by the base registration; the project
            // argument is not used.
            base.ClearObservables();
        }
        #endregion
    }
    #endregion
}
