namespace DorviDor
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Diagnostics.CodeAnalysis;
    using System.Runtime.Serialization;
    using System.Text;
    using System.Windows.Forms;
    using ECUtilLib;
    using BelraBex;

    /// <summary>
    ///     Experiment to run a CV experiment on the instrument.
    /// </summary>
    [Serializable]
    public class ECCv : ECBuiltinExpt, IDataErrorInfo
    {
        #region private fields
        /// <summary>VoltageObservable of the start step.</summary>
        private VoltageObservable _E1 = new VoltageObservable(0.0, VoltageUnits.V);

        /// <summary>CurrentObservable of the start step.</summary>
        private CurrentObservable _I1 = new CurrentObservable(0.0, CurrentUnits.A);

        /// <summary>VoltageObservable of the reverse step.</summary>
        private VoltageObservable _E2 = new VoltageObservable(1, VoltageUnits.V);

        /// <summary>CurrentObservable of the reverse step.</summary>
        private CurrentObservable _I2 = new CurrentObservable(1, CurrentUnits.A);

        /// <summary>The number of repeated cycles to run, 1 by default.</summary>
        private uint _ncycles = 1;

        /// <summary>The voltage rate of the scans.</summary>
        private VRateObservable _vrate = new VRateObservable(100, VRateUnits.mVps);

        /// <summary>The current rate of the scans.</summary>
        private ARateObservable _irate = new ARateObservable(100, ARateUnits.mAps);
        #endregion


        #region Construction
        /// <summary>
        ///     Initializes a new instance of the <see cref="ECCv"/> class.
        ///     Constructor.
        /// </summary>
        public ECCv()
        {
            this._title = "CV Experiment";
            this.CommonInit();
        }

        /// <summary>
        ///     Constructor for serialization.
        /// </summary>
        /// <param name="info">The SerializationInfo.</param>
        /// <param name="context">The StreamingContext.</param>
        protected ECCv(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            // The keys must match those written in GetObjectData. A renamed key breaks loading of
            // saved experiments.
            this._vrate = (VRateObservable)info.GetValue("VRate", typeof(VRateObservable));
            this._ncycles = info.GetUInt32("Cycles");
            this._E1 = (VoltageObservable)info.GetValue("E1", typeof(VoltageObservable));
            this._E2 = (VoltageObservable)info.GetValue("E2", typeof(VoltageObservable));
            this._irate = (ARateObservable)info.GetValue("IRate", typeof(ARateObservable));
            this._I1 = (CurrentObservable)info.GetValue("I1", typeof(CurrentObservable));
            this._I2 = (CurrentObservable)info.GetValue("I2", typeof(CurrentObservable));
            // A deserialized instance does not pass through the default constructor, so the shared
            // initialization must be repeated here.
            this.CommonInit();
        }
        #endregion


        #region Parameter validation
        #region IDataErroInfo

        string IDataErrorInfo.Error
        {
            get { return null; }
        }

        /// <summary>
        /// Gets the item with the specified index. 
        /// </summary>
        string IDataErrorInfo.this[string columnName]
        {
            get
            {
                string errStr = string.Empty;

                // Each property name is checked on its own. A null return tells the binding that
                // the field has no error.
                if (columnName == "I1")
                {
                    if (!this.CheckParameterValidity(this.I1, "I1", out errStr))
                    {
                        return errStr;
                    }
                }

                if (columnName == "I2")
                {
                    if (!this.CheckParameterValidity(this.I2, "I2", out errStr))
                    {
                        return errStr;
                    }
                }

                if (columnName == "IRate")
                {
                    if (!this.CheckParameterValidity(this._irate, "IRate", out errStr))
                    {
                        return errStr;
                    }
                }

                if (columnName == "VRate")
                {
                    if (!this.CheckParameterValidity(this._vrate, "VRate", out errStr))
                    {
                        return errStr;
                    }
                }

                // E1 and E2 always pass, because CheckParameterValidity accepts them without
                // looking at the value.
                if (columnName == "E1" || columnName == "E2")
                {
                    if (!this.CheckParameterValidity(null, columnName, out errStr))
                    {
                        return errStr;
                    }
                }

                return null;
            }
        }

        /// <summary>
        /// CheckParameterValidity.  See base implementation for detailed description.
        /// </summary>
        /// <param name="param">The object that is in question.</param>
        /// <param name="paramName">The property name.</param>
        /// <param name="str">The error string.</param>
        /// <returns>true if valid, otherwise false.</returns>
        public override bool CheckParameterValidity(object param, string paramName, out string str)
        {
            str = string.Empty;

            // Current values are checked against the instrument's selected current range. Unknown
            // names return false with an empty message.
            if (paramName == "I1")
            {
                if (!InstrumentSettings.CheckCurrentRange((CurrentObservable)param))
                {
                    str = paramName + " is not in the current range";
                    return false;
                }

                return true;
            }

            if (paramName == "I2")
            {
                if (!InstrumentSettings.CheckCurrentRange((CurrentObservable)param))
                {
                    str = paramName + " is not in the current range";
                    return false;
                }

                return true;
            }

            if (paramName == "I3")
            {
                if (!InstrumentSettings.CheckCurrentRange((CurrentObservable)param))
                {
                    str = paramName + " is not in the current range";
                    return false;
                }

                return true;
            }

            // Potentials are accepted here without a range check.
            if (paramName == "E1" || paramName == "E2")
            {
                return true;
            }

            if (paramName == "IRate")
            {
                if (!InstrumentSettings.CheckCurrentRateRange((ARateObservable)param))
                {
                    str = paramName + " is not in the rate range";
                    return false;
                }

                return true;
            }

            if (paramName == "VRate")
            {
                if (!InstrumentSettings.CheckVoltageRateRange((VRateObservable)param))
                {
                    str = paramName + " is not in the rate range";
                    return false;
                }

                return true;
            }

            return false;
        }

        /// <summary>
        ///     Validates the parameter values to ensure they are within the selected 
        ///     current range and the selected voltage rates are valid.  Notice that
        ///     the check is based on the control mode.  For instance, in potentiostat
        ///     mode, the current range/rates are ignored and only the voltage settings 
        ///     are checked.  If errors are found, the error string param is populated 
        ///     with the appropriate errors.
        ///     This is used by the higher level caller to do the check before the 
        ///     experiment runs.  Other supported experiment types should also implement
        ///     this virtual member to ensure a consistent behavior.
        /// </summary>
        /// <param name="param">The Error string.</param>
        /// <returns>true if the check passed, otherwise false.</returns>
        [SuppressMessage("Microsoft.Globalization", "CA1303:Do not pass literals as localized parameters", MessageId = "DorviDor.ECCv.CheckParametersValidity(System.String@)", Justification = "Nobody care about these for now.")]
        public override bool CheckParametersValidity(out string param)
        {
            bool retVal = true;
            param = string.Empty;
            string str = string.Empty;

            // In potentiostat mode only the voltage rate is checked, and the method returns early.
            // Any mode other than the two handled here passes with no checks.
            if (this.InstrumentSettings.ControlLoopSettings.feedbacktype == eFeedbackType.ePotentiostatMode)
            {
                if (!this.CheckParameterValidity(this.VRate, "VRate", out str))
                {
                    retVal = false;
                    // Every failing check appends its own line, so the caller can show all errors
                    // at once.
                    param = param + str + "\n";
                }

                return retVal;
            }

            if (this.InstrumentSettings.ControlLoopSettings.feedbacktype == eFeedbackType.eGalvanostatMode)
            {
                if (!this.CheckParameterValidity(this.I1, "I1", out str))
                {
                    retVal = false;
                    param = param + str + "\n";
                }

                if (!this.CheckParameterValidity(this.I2, "I2", out str))
                {
                    retVal = false;
                    param = param + str + "\n";
                }

                if (!this.CheckParameterValidity(this.IRate, "IRate", out str))
                {
                    retVal = false;
                    param = param + str + "\n";
                }
            }

            return retVal;
        }
        #endregion
        #endregion


        #region ECExperiment override
        /// <summary>
        ///     Do the common initialization.  This is denoted as virtual so
        ///     that derived experiment can override it so that experiment specific
        ///     operations can be made.  Note that base implementation still needs
        ///     to be called if overriden.
        /// </summary>
        protected override void CommonInit()
        {
            // The base initialization runs first. This method then registers the calculated
            // potential and current traces and applies the current feedback mode to property
            // visibility.
            base.CommonInit();
            CalculatedFormObservableInfo rt = new CalculatedFormObservableInfo(
                                                    ObservableState.Normal,
                                                    ObservableTag.CALC_E,
                                                    ObservableType.Voltage,
                                                    VoltageUnits.mV,
                                                    typeof(double),
                                                    AxisType.LHS,
                                                    ObservableInfoType.Calculated,
                                                    "Calculated Potential",
                                                    true,
                                                    true);
            this.RegisterObservable(rt);
            CalculatedFormObservableInfo li = new CalculatedFormObservableInfo(
                                                    ObservableState.Normal,
                                                    ObservableTag.CALC_I,
                                                    ObservableType.Current,
                                                    CurrentUnits.A,
                                                    typeof(double),
                                                    AxisType.LHS,
                                                    ObservableInfoType.Calculated,
                                                    "Calculated Current",
                                                    true,
                                                    true);
            this.RegisterObservable(li);
            this._shortName = "cv";
            // Called last so that visibility and derived parameters reflect the mode loaded from
            // the instrument settings.
            this.UpdateFeedbackMode(this._instrumentSettings.ControlLoopSettings.feedbacktype);
        }

        /// <summary>
        ///     For serialization.
        /// </summary>
        /// <param name="info">The SerializationInfo.</param>
        /// <param name="context">The StreamingContext.</param>
        [SuppressMessage("Microsoft.Globalization", "CA1303:Do not pass literals as localized parameters", MessageId = "System.Runtime.Serialization.SerializationInfo.AddValue(System.String,System.Object)", Justification = "Avoid minor changes in string table.")]
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);

            // The key names here are the contract read by the serialization constructor.
            info.AddValue("VRate", this._vrate);
            info.AddValue("Cycles", this._ncycles);
            info.AddValue("E1", this._E1);
            info.AddValue("E2", this._E2);
            info.AddValue("IRate", this._irate);
            info.AddValue("I1", this._I1);
            info.AddValue("I2", this._I2);
        }

        /// <summary>
        ///     Gets a string representation of this instance.
        /// </summary>
        /// <returns>The string representing this instance.</returns>
        public override string ToString()
        {
            return "Cyclic Voltammetry";
        }

        /// <summary>
        ///     Gets the string of the experiment setting that
        ///     the ExperimentInfo needs to present.
        /// </summary>
        /// <returns>string of settings.</returns>
        [SuppressMessage("Microsoft.Globalization", "CA1303:Do not pass literals as localized parameters", MessageId = "DorviDor.ECCv.getSettingsString()", Justification = "Helper function not for release.")]
        public override string getSettingsString()
        {
            string settings = this.ToString() + "\r\n";

            settings = settings + "VRate " + this._vrate.ToString() + "\r\n";
            settings += base.getSettingsString();

            return settings;
        }

        /// <summary>
        /// Updates the feedback mode in experiment controls.
        /// Derived implementation will override this function to add
        /// more details.
        /// </summary>
        /// <param name="feedbackType">The new feedback mode.</param>
        public override void UpdateFeedbackMode(eFeedbackType feedbackType)
        {
            // Only the fields of the active mode are shown: currents and current rate in
            // galvanostat mode, potentials and voltage rate in potentiostat mode.
            AttributeHelper.SetBrowsable(this, "I1", (feedbackType == eFeedbackType.eGalvanostatMode));
            AttributeHelper.SetBrowsable(this, "I2", (feedbackType == eFeedbackType.eGalvanostatMode));
            AttributeHelper.SetBrowsable(this, "IRate", (feedbackType == eFeedbackType.eGalvanostatMode));
            AttributeHelper.SetBrowsable(this, "VRate", (feedbackType == eFeedbackType.ePotentiostatMode));
            AttributeHelper.SetBrowsable(this, "E1", (feedbackType == eFeedbackType.ePotentiostatMode));
            AttributeHelper.SetBrowsable(this, "E2", (feedbackType == eFeedbackType.ePotentiostatMode));
            base.UpdateFeedbackMode(feedbackType);
            // Parameters are refreshed after the base has applied the mode, since the derived
            // values depend on it.
            this.UpdateParameters();
        }
        #endregion


        #region Properties
        /// <summary>
        /// Gets or sets the duration of the experiment.
        /// The derived class just overrides the default level of control so that
        /// it can't be changed.
        /// </summary>
        [ReadOnly(true)]
        [RefreshProperties(RefreshProperties.All)]
        public override TimeObservable Duration
        {
            get
            {
                return base.Duration;
            }

            set
            {
                base.Duration = value;
            }
        }

        /// <summary>
        /// Gets or sets the settle time of the experiment.
        /// The derived class overrides it so that the parameters are
        /// updated whenever the settle time changes.
        /// </summary>
        [Description("The settle time during which the cell is rest at the potential indicated by E1.")]
        [DisplayName("T1(Settle Time)")]
        [Category("EC Parameters")]
        [RefreshProperties(RefreshProperties.All)]
        public override TimeObservable SettleTime
        {
            get
            {
                return base.SettleTime;
            }

            set
            {
                base.SettleTime = value;
                // The settle time feeds the duration and the ramp dwell, so the parameters are
                // refreshed on every change.
                this.UpdateParameters();
            }
        }

        /// <summary>
        ///     Gets or sets the voltage sweep rate.  ARate is overloaded 
        ///     depending on the control mode, so the property name is still
        ///     the same.
        /// </summary>
        [Description("The sweep rate of the CV.")]
        [DisplayName("R1 SweepRate")]
        [Browsable(true)]
        [Category("EC Parameters")]
        public VRateObservable VRate
        {
            get
            {
                return this._vrate;
            }

            set
            {
                // An out-of-range rate is not rejected. The limit call adjusts the stored rate,
                // and the user is told which value was used.
                if (!this.InstrumentSettings.SetVoltageRateLimits(value, this._vrate))
                {
                    string msg = value.ToString() + " is out of voltage rate ranges."
                                  + "  Automatically limited it to " + this._vrate.ToString();
                    Utils.Message(msg);
                }

                this.UpdateParameters();
            }
        }

        /// <summary>
        ///     Gets or sets the current sweep rate.  ARate is overloaded 
        ///     depending on the control mode, so the property name is still
        ///     the same.
        /// </summary>
        [Description("The sweep rate of the CV.")]
        [DisplayName("R1 SweepRate")]
        [Category("EC Parameters")]
        [Browsable(false)]
        public ARateObservable IRate
        {
            get
            {
                return this._irate;
            }

            set
            {
                if (this.InstrumentSettings.CheckCurrentRateRange(value))
                {
                    this._irate = value;
                }
                else
                {
                    string msg = value.Value + value.Unit.ToString() + " is not in the current rate range";
                    Utils.Message(msg);
                }

                this.UpdateParameters();
            }
        }

        /// <summary>
        ///     Gets or sets the cycles.
        /// </summary>
        [RefreshProperties(RefreshProperties.All)]
        [Category("EC Parameters")]
        [Description("The number of CV cycles to perform.")]
        public uint Cycles
        {
            get
            {
                return this._ncycles;
            }

            set
            {
                // A zero cycle count is ignored and the previous value is kept, so the count stays
                // at least 1 through this setter.
                if (value > 0)
                {
                    this._ncycles = value;
                    this.UpdateParameters();
                }
            }
        }

        /// <summary>
        ///     Gets or sets the voltage of the start step.
        /// </summary>
        [Browsable(true)]
        [Description("The start potential of the CV.")]
        [Category("EC Parameters")]
        [DisplayName("E1 Potential")]
        [RefreshProperties(RefreshProperties.All)]
        public VoltageObservable E1
        {
            get
            {
                return this._E1;
            }

            set
            {
                // The potential is limited rather than rejected, and the message reports the value
                // that was kept.
                if (!this.InstrumentSettings.SetVoltageLimits(value, this.E1))
                {
                    string msg = value.ToString() + " is out of voltage ranges."
                                  + "  Automatically limited it to " + this.E1.ToString();
                    Utils.Message(msg);
                }

                this.UpdateParameters();
            }
        }

        /// <summary>
        ///     Gets or sets the current of the start step.
        /// </summary>
        [Description("The start current of the CV.")]
        [Category("EC Parameters")]
        [RefreshProperties(RefreshProperties.All)]
        [Browsable(false)]
        [DisplayName("I1 Current")]
        public CurrentObservable I1
        {
            get
            {
                return this._I1;
            }

            set
            {
                // An out-of-range current is not stored. The previous value stays, and the user is
                // told why.
                if (this.InstrumentSettings.CheckCurrentRange(value))
                {
                    this._I1 = value;
                }
                else
                {
                    string msg = value.Value + value.Unit.ToString() + " is not in the current range";
                    Utils.Message(msg);
                }

                this.UpdateParameters();
            }
        }

        /// <summary>
        ///     Gets or sets the voltage of the reverse step.
        /// </summary>
        [Description("The reverse potential of the CV.")]
        [Category("EC Parameters")]
        [DisplayName("E2 Potential")]
        [RefreshProperties(RefreshProperties.All)]
        [Browsable(true)]
        public VoltageObservable E2
        {
            get
            {
                return this._E2;
            }

            set
            {
                if (!this.InstrumentSettings.SetVoltageLimits(value, this.E2))
                {
                    string msg = value.ToString() + " is out of voltage ranges."
                                  + "  Automatically limited it to " + this.E2.ToString();
                    Utils.Message(msg);
                }

                this.UpdateParameters();
            }
        }

        /// <summary>
        ///     Gets or sets the current of the reverse step.
        /// </summary>
        [Description("The reverse current of the CV.")]
        [Category("EC Parameters")]
        [RefreshProperties(RefreshProperties.All)]
        [Browsable(false)]
        [DisplayName("I2 Current")]
        public CurrentObservable I2
        {
            get
            {
                return this._I2;
            }

            set
            {
                if (this.InstrumentSettings.CheckCurrentRange(value))
                {
                    this._I2 = value;
                }
                else
                {
                    string msg = value.Value + value.Unit.ToString() + " is not in the current range";
                    Utils.Message(msg);
                }

                this.UpdateParameters();
            }
        }

        /// <summary>
        ///     Gets or sets the title of the experiment.
        /// </summary>
        [Description("The title of the current experiment.")]
        [Category("General")]
        [RefreshProperties(RefreshProperties.All)]
        public override string Title
        {
            get
            {
                return _title;
            }

            set
            {
                _title = value;
                this.UpdateParentControl(this);
            }
        }
        #endregion


        #region ILabExpt implementation
        /// <summary>
        /// Get the total time of step operation (i.e all the acquire time).
        /// </summary>
        /// <returns>Time in seconds.</returns>
        public override TimeObservable GetTotalStepTime()
        {
            double totalTime;
            if (this.InstrumentSettings.ControlLoopSettings.feedbacktype == eFeedbackType.eGalvanostatMode)
            {
                // One cycle is a forward and a return sweep over the same span, hence the factor
                // 2. Abs makes the time positive whichever end is higher. A zero rate divides by
                // zero here.
                totalTime = 2.0 * Math.Abs((_I2.getValue(CurrentUnits.mA) - _I1.getValue(CurrentUnits.mA)) / _irate.getValue(ARateUnits.mAps));
            }
            else
            {
                totalTime = 2.0 * Math.Abs((_E2.getValue(VoltageUnits.mV) - _E1.getValue(VoltageUnits.mV)) / _vrate.getValue(VRateUnits.mVps));
            }

            // Cycles scale only the sweep time; the settle time is added once. For example, with
            // E1 0 mV, E2 1000 mV, 100 mV/s, 3 cycles and a 5 s settle, the run is 3 * 2 * 10 + 5
            // = 65 s.
            return new TimeObservable(_ncycles * totalTime + _settle.getValue(TimeUnits.sec), TimeUnits.sec);
        }
        #endregion


        #region ECBuiltinExpt implementation
        /// <summary>
        ///     Sends the start expt command.
        /// </summary>
        /// <param name="instrument">The instrument object.</param>
        [SuppressMessage("Microsoft.Globalization", "CA1303:Do not pass literals as localized parameters", MessageId = "DorviDor.ECCv.SendStartExptCommand(BelraBex.LabInstrument)", Justification = "Common coding pattern.")]
        protected override void SendStartExptCommand(LabInstrument instrument)
        {
            // Without an instrument nothing is sent, and the method returns quietly.
            if (instrument == null)
            {
                return;
            }

            var builder = new StringBuilder();

            // The batch begins by sending CEENAB 0 and resetting the ramp with RAMPRS, before any
            // new points are loaded.
            builder.Append("CEENAB 0");
            builder.Append(RemoteCommands.DELIMITER);
            builder.Append(RemoteCommands.DELIMITER);
            builder.Append(RemoteCommands.RAMPRS);
            builder.Append(RemoteCommands.DELIMITER);

            double p0 = 0.0;
            double p1 = 0.0;
            double p2 = 0.0;

            if (this.InstrumentSettings.ControlLoopSettings.feedbacktype == eFeedbackType.ePotentiostatMode)
            {
                // The command takes the potentials in millivolts.
                p0 = Utils.getRoundValue(this._E1.getValue(VoltageUnits.mV));
                p1 = Utils.getRoundValue(this._E2.getValue(VoltageUnits.mV));
                // The rate is sent as a count of 100 uV/s steps, so 100 mV/s (100000 uV/s) is sent
                // as 1000.
                p2 = Utils.getRoundValue(this._vrate.getValue(VRateUnits.uVps) / 100);
            }
            else
            {
                // the value has to be a porportional to the max val, (range)
                double currentRange = InstrumentSettings.GetCurrentRangeValue();
                double maxCurrentRate = InstrumentSettings.GetMaxCurrentRate();
                // In galvanostat mode the setpoints are scaled against the selected current range
                // rather than sent as absolute values. With a range value of 1, an I1 of 0.5 mA is
                // sent as 500.
                p0 = Utils.getRoundValue(this.I1.getValue(CurrentUnits.mA) * 1000.0 / currentRange);
                p1 = Utils.getRoundValue(this.I2.getValue(CurrentUnits.mA) * 1000.0 / currentRange);
                // The current rate is scaled against the instrument's maximum current rate with a
                // factor of 2000, not 1000 as the setpoints are.
                p2 = Utils.getRoundValue(this._irate.getValue(ARateUnits.mAps) * 2000.0 / maxCurrentRate);
            }

            // SCANTP 0 is sent when more than one cycle is run and SCANTP 1 for a single cycle.
            // RAMPCY below is sent only in the multi-cycle case.
            if (this._ncycles > 1)
            {
                builder.Append(RemoteCommands.SCANTP + " 0 ");
                builder.Append(RemoteCommands.DELIMITER);
            }
            else
            {
                builder.Append(RemoteCommands.SCANTP + " 1 ");
                builder.Append(RemoteCommands.DELIMITER);
            }

            // The ramp has three points: start, reverse and back to start. Point 2 reuses p0 so
            // each cycle ends where it began.
            builder.Append(RemoteCommands.RAMPPT + " 0 " + p0);
            builder.Append(RemoteCommands.DELIMITER);
            builder.Append(RemoteCommands.RAMPPT + " 1 " + p1);
            builder.Append(RemoteCommands.DELIMITER);
            builder.Append(RemoteCommands.RAMPPT + " 2 " + p0);
            builder.Append(RemoteCommands.DELIMITER);

            // Note that the value is "10 * time".
            builder.Append(RemoteCommands.RAMPDT + " 0 " + (10 * this._settle.getValue(TimeUnits.msec)));
            builder.Append(RemoteCommands.DELIMITER);
            // Points 1 and 2 have no dwell, so the sweep turns at the reverse point and at the end
            // without pausing.
            builder.Append(RemoteCommands.RAMPDT + " 1  0");
            builder.Append(RemoteCommands.DELIMITER);
            builder.Append(RemoteCommands.RAMPDT + " 2  0");
            builder.Append(RemoteCommands.DELIMITER);
            // Both legs use the same rate p2, which keeps the forward and return sweeps symmetric
            // as GetTotalStepTime assumes.
            builder.Append(RemoteCommands.RAMPRT + " 0 " + p2);
            builder.Append(RemoteCommands.DELIMITER);
            builder.Append(RemoteCommands.RAMPRT + " 1 " + p2);
            builder.Append(RemoteCommands.DELIMITER);
            if (this._ncycles > 1)
            {
                // RAMPCY receives the count minus one. For example, 3 cycles sends 2, and a single
                // cycle sends nothing.
                builder.Append(RemoteCommands.RAMPCY + " " + (this._ncycles - 1));
                builder.Append(RemoteCommands.DELIMITER);
            }

            this.SendAll(instrument, builder.ToString(), true);

            // The SEPVT 0 and SEPVT 1 command is initiated by firmware, 0-> ch0; 1->ch1
            System.Threading.Thread.Sleep(100);
            this.RunRampInit(instrument, RemoteCommands.CVPARAM);

            instrument?.Prerun();

            instrument.ActiveLink.StartCaching();
            builder.Clear();
            builder.Append("GETBDA 1");
            builder.Append(RemoteCommands.DELIMITER);
            builder.Append(RemoteCommands.RAMPST + " 0");
            // Only this final batch is sent with the terminator, and RAMPST 0 is its last command.
            // The read cache is started first so that data arriving right after the ramp starts is
            // kept.
            builder.Append(RemoteCommands.TERMINATOR);
            instrument.RunCommand(builder.ToString(), false, 0, 3000);
        }

        /// <summary>
        ///     Sends the stop expt command.
        /// </summary>
        /// <param name="instrument">The instrument object.</param>
        [SuppressMessage("Microsoft.Globalization", "CA1303:Do not pass literals as localized parameters", MessageId = "DorviDor.ECCv.SendStopExptCommand(BelraBex.LabInstrument)", Justification = "Common coding pattern.")]
        protected override void SendStopExptCommand(LabInstrument instrument)
        {
            // The base stop runs first, and then RAMPRS resets the ramp so the next experiment
            // starts from a clean ramp state.
            base.SendStopExptCommand(instrument);
            instrument.RunCommand(RemoteCommands.RAMPRS + RemoteCommands.TERMINATOR, false, 0, 3000);
        }

        /// <summary>
        /// Preprocessing.  Nothing to do for this experiment.
        /// </summary>
        protected override void Preprocessing()
        {
        }

        /// <summary>
        ///     Processing.  Hands the acquired point to the base implementation.
        /// </summary>
        /// <param name="blob">Point to the calculated DataBlob.</param>
        /// <param name="point">Point to the acquired DataPoint.</param>
        protected override void Processing(LabDataBlob blob , LabDataPoint point)
        {
            base.Processing(blob , point);          
        }

        /// <summary>
        ///     Gets a BelraBex.Lab.StandardObservable which can represent
        ///     the ideal signal for this experiment calculated by an input variable
        ///     such as time for a parameterized cell.  This function is different
        ///     from that in the Exp level because it is common to all CV experiments.
        /// </summary>
        /// <param name="etype">The experiment mode.</param>
        /// <param name="dTime">The independent variable, time, in us.</param>
        /// <returns>The calcuated value.</returns>
        public override StandardObservable CalculateVirtualForm(eFeedbackType etype, double dTime)
        {
            StandardObservable val = null;
            double dStart = 0.0;
            double dEnd = 0.0;
            double dRate = 0.0;
            LabUnits unit = LabUnits.None;

            // Get the input parameters and compute the total CV time.
            dTime /= 1000.0; // us->ms
            double dCVTime = 0.0;
            if (etype == eFeedbackType.ePotentiostatMode)
            {
                val = new VoltageObservable();
                dStart = this._E1.getValue(VoltageUnits.mV);
                dEnd = this._E2.getValue(VoltageUnits.mV);
                dRate = this._vrate.getValue(VRateUnits.mVps);
                // The rate is always given as a positive magnitude, so its sign is set here from
                // the sweep direction.
                if (dStart > dEnd)
                {
                    dRate = -dRate;
                }

                unit = VoltageUnits.mV;
                dCVTime = Math.Abs((this._E2.getValue(VoltageUnits.mV) -
                    this._E1.getValue(VoltageUnits.mV)) /
                    this._vrate.getValue(VRateUnits.mVps));
            }
            else if (eFeedbackType.eGalvanostatMode == etype)
            {
                // In galvanostat mode the same sweep is computed on I1, I2 and IRate in mA. Any
                // other mode leaves val null, which is what this method then returns.
                val = new CurrentObservable();
                dStart = this._I1.getValue(CurrentUnits.mA);
                dEnd = this._I2.getValue(CurrentUnits.mA);
                dRate = this._irate.getValue(ARateUnits.mAps);
                if (dStart > dEnd)
                {
                    dRate = -dRate;
                }

                unit = CurrentUnits.mA;
                dCVTime = Math.Abs((this._I2.getValue(CurrentUnits.mA) -
                    this._I1.getValue(CurrentUnits.mA)) /
                    this._irate.getValue(ARateUnits.mAps));
            }

            if (val == null)
            {
                return null;
            }

            // We use milliseconds for CV Total Time, because the
            // dTime is in millisec
            dCVTime *= 1000.0;

            // Get the settle time in ms.
            double settleTime = this._settle.getValue(TimeUnits.msec);
            double currVal = 0.0;

            // Computation of the calculated value is straightforward.
            // In pre-settle state, the start signal is the return value.
            if (dTime < settleTime)
            {
                val.Value = dStart;
                val.Unit = unit;
            }

            // In post CV state, the start signal is the return value.
            else if (dTime >= (settleTime + (this._ncycles * 2 * dCVTime)))
            {
                val.Value = dStart;
                val.Unit = unit;
            }
            else
            {
                // k counts completed half cycles since the settle ended. Even k is a forward leg
                // from the start value, and odd k is a return leg from the reverse value.
                int k = (int)((dTime - settleTime) / dCVTime);

                // Calculates the time for current step
                double dCurr = dTime - settleTime - (k * dCVTime);
                if ((k % 2) == 0)
                {
                    // dRate was made negative when the start is above the reverse value, so the
                    // same formula sweeps in the right direction. For example, with 0 to 1000 mV
                    // at 100 mV/s, the half cycle lasts 10000 ms, and 2500 ms into a forward leg
                    // gives 250 mV.
                    currVal = dStart + ((dRate / 1000) * dCurr);
                }
                else
                {
                    // Subtracting the signed rate walks back from the reverse value toward the
                    // start value at the same speed.
                    currVal = dEnd - ((dRate / 1000) * dCurr);
                }

                val.Value = currVal;
                val.Unit = unit;
            }

            return val;
        }
        #endregion


        #region Protected methods (common to all built in types)
        /// <summary>
        /// Run.  The point we do our own stuff.
        /// </summary>
        /// <param name="instrumentList">The instrument list.</param>
        /// <param name="parentCtl">The parent lab control.</param>
        /// <param name="worker">The back ground worker.</param>
        /// <returns>Return true if succeeded.</returns>
        [SuppressMessage("Microsoft.Globalization", "CA1303:Do not pass literals as localized parameters", MessageId = "DorviDor.ECCv.Run(System.Collections.Generic.List`1<BelraBex.LabInstrument>,BelraBex.LabControl,System.ComponentModel.BackgroundWorker)", Justification = "We are using message box purely for debugging issues.")]
        protected override bool Run(List<LabInstrument> instrumentList, LabControl parentCtl, BackgroundWorker worker)
        {
            try
            {
                // CheckParametersValidity ensures only valid parameter ranges from the settings
                // are allowed.  It also gives a list of errors to be displayed here.  In case
                // some param is out of range, we will stop the experiment from running and 
                // show the error list to the user.
                // If there is no ECInstrument selected, we return.  
                ECInstrument ecInst = null;
                // The first ECInstrument in the list is used, and any others are ignored.
                foreach (ILabInstrument inst in instrumentList)
                {
                    if (inst is ECInstrument)
                    {
                        ecInst = (ECInstrument)inst;
                        break;
                    }
                }

                string error = string.Empty;
                // Validation runs before the instrument checks, so the user sees parameter errors
                // even when no instrument is selected.
                if (!this.CheckParametersValidity(out error))
                {
                    Utils.Message(error);
                    return false;
                }

                if (ecInst == null)
                {
                    return false; //no ECInstrument selected. nothing to do
                }

                ComLink inputPort = ecInst.ActiveLink;

                if (inputPort == null)
                {
                    return false;
                }

                // The base run must succeed before any ramp command is sent.
                if (!base.Run(instrumentList, parentCtl, worker))
                {
                    return false;
                }

                TimeObservable acqTime = this.timeToAcquire;
                TimeObservable elapsed = this._elapsedTime.Clone() as TimeObservable;
                if (this.BurstMode)
                {
                    // In burst mode the whole duration is acquired instead of the normal acquire
                    // time.
                    acqTime = this._duration;
                }

                ecInst.BurstMode = this.BurstMode;
                // Burst mode is passed to the instrument only when the time was clipped.
                if (!this._bClippedTime)
                {
                    ecInst.BurstMode = false;
                }

                // The order is fixed: the ramp is set up and started, data is collected until
                // done, and then the ramp is reset.
                this.SendStartExptCommand(ecInst);
                try
                {
                    this.CommonDataProcessing(ecInst, elapsed, acqTime, worker, WaveType.eRamp);
                }
                finally
                {
                    this.SendStopExptCommand(ecInst);
                }
            }
            catch (Exception ex)
            {
                // Any failure during the run is reported to the user and the run counts as failed.
                Utils.Message(ex.Message, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }

            return true;
        }
        #endregion
    }
}
