/*
 * Defines a square-wave experiment that holds its parameters as editable properties, checks them,
 * and turns them into a pulse program sent to an instrument as text commands. Each property setter
 * calls UpdateParameters. That method snaps the end value to a whole number of steps from the
 * start value and step size, then derives the step count and total duration. In potentiostat mode
 * it works on E1, E2 and E4; in galvanostat mode it uses I1, I2 and I4. Run validates the
 * parameters, then either simulates the run on a virtual link or sends the program, processes data
 * and always sends a stop. CalculateVirtualForm gives the potential expected at a given time for
 * simulation.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.ComponentModel;
using System.Windows.Forms;
using ECUtilLib;
using BelraBex;

namespace DorviDor
{
    /// <summary>
    /// Fields written by GetObjectData are read back by the protected constructor under the same
    /// key names, so a key renamed in one place must be renamed in the other.
    /// </summary>
    [Serializable()]
    public class ECSquareWave : ECBuiltinExpt, IPulse, IDataErrorInfo
    {

        #region IDataErrorInfo Members
        /// <summary>
        /// Returning null reports no object-level error; all validation goes through the
        /// per-property indexer below.
        /// </summary>
        string IDataErrorInfo.Error
        {
            get { return null; }
        }

        /// <summary>
        /// Called by data-binding grids with a property name; returns null when the value passes,
        /// or the message produced by CheckParameterValidity when it fails.
        /// </summary>
        string IDataErrorInfo.this[string columnName]
        {
            get
            {
                string str = string.Empty;
                if (columnName == "I1")
                {
                    if (!CheckParameterValidity(I1, "I1", out str))
                    {
                        return str;
                    }
                }
                if (columnName == "I2")
                {
                    if (!CheckParameterValidity(I2, "I2", out str))
                    {
                        return str;
                    }
                }
                if (columnName == "I3")
                {
                    if (!CheckParameterValidity(I3, "I3", out str))
                    {
                        return str;
                    }
                }
                if (columnName == "I4")
                {
                    if (!CheckParameterValidity(I4, "I4", out str))
                    {
                        return str;
                    }
                }
                // The E branch of CheckParameterValidity never reads its param argument, so null
                // is passed; the check depends only on the current E1, E2 and E4.
                if (columnName == "E1" || columnName == "E2" || columnName == "E3" || columnName == "E4")
                {
                    if (!CheckParameterValidity(null, columnName, out str))
                    {
                        return str;
                    }
                }
                return null;
            }
        }

        #endregion


        #region IPulse Members

        /// <summary>
        /// The pulse timing exposed to IPulse callers is the live _Ts object, not a copy, so
        /// changes made through it affect this experiment.
        /// </summary>
        public LabObservable GetTs()
		{
			return _Ts;
		}

		/// <summary>
		/// This experiment always reports rising edges, whatever the feedback mode.
		/// </summary>
		public EdgesType GetEdgeType()
		{
			return EdgesType.eRising;
		}

		/// <summary>
		/// Turns off both the potential and the current ADC filters. It does nothing if no
		/// instrument settings are attached yet.
		/// </summary>
		public void DefaultPulseSettings()
		{
            if (_instrumentSettings != null)
            {
                _instrumentSettings.MiscSettings.EADCfilterType = (int)eADCFilter.eNofilter;
                _instrumentSettings.MiscSettings.IADCfilterType = (int)eADCFilter.eNofilter;
            }
		}
        #endregion

        #region Data Members

        /// <summary>
        /// Default timing is Ts = 10 ms and T2 = 200 ms; the Ts and T2 setters keep Ts no larger
        /// than T2.
        /// </summary>
        private TimeObservable _Ts=new TimeObservable(10,TimeUnits.msec);
        private TimeObservable _T2 = new TimeObservable(200, TimeUnits.msec);
        /// <summary>
        /// With the default potentials E1 = 0, E2 = 100 mV and E4 = 500 mV, UpdateParameters
        /// computes (500 - 0) / 100 = 5 steps.
        /// </summary>
        private VoltageObservable _E1 = new VoltageObservable(0, VoltageUnits.V);
        private VoltageObservable _E2 = new VoltageObservable(100, VoltageUnits.mV);
        private VoltageObservable _E3 = new VoltageObservable(250, VoltageUnits.mV);
        private VoltageObservable _E4 = new VoltageObservable(500, VoltageUnits.mV);
        /// <summary>
        /// The default currents mirror the potentials: I1 = 0, step I2 = 100 uA, end I4 = 500 uA,
        /// which gives 5 steps in galvanostat mode.
        /// </summary>
        private CurrentObservable _I1 = new CurrentObservable(0, CurrentUnits.uA);
        private CurrentObservable _I2 = new CurrentObservable(100, CurrentUnits.uA);
        private CurrentObservable _I3 = new CurrentObservable(250, CurrentUnits.uA);
        private CurrentObservable _I4 = new CurrentObservable(500, CurrentUnits.uA);

        /// <summary>
        /// The initial 8 is overwritten by UpdateParameters in potentiostat or galvanostat mode; it
        /// survives only in any other feedback mode.
        /// </summary>
        private uint _nsteps = 8;

        #endregion


        #region Constructor

        /// <summary>
        /// CommonInit registers the observables and runs UpdateParameters before the ADC filters
        /// are reset to their pulse defaults.
        /// </summary>
        public ECSquareWave()
        {
            this._title = "Square Wave Experiment";
            this.CommonInit();
            DefaultPulseSettings();
        }

        /// <summary>
        /// The parameter fields are restored before CommonInit, so the UpdateParameters call inside
        /// it works from the saved values rather than the field defaults.
        /// </summary>
        protected ECSquareWave(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        {
            this._T2 = (TimeObservable)info.GetValue("T2", typeof(TimeObservable));
            this._E1 = (VoltageObservable)info.GetValue("E1", typeof(VoltageObservable));
            this._E2 = (VoltageObservable)info.GetValue("E2", typeof(VoltageObservable));
            this._E3 = (VoltageObservable)info.GetValue("E3", typeof(VoltageObservable));
            this._E4 = (VoltageObservable)info.GetValue("E4", typeof(VoltageObservable));
            this._I1 = (CurrentObservable)info.GetValue("I1", typeof(CurrentObservable));
            this._I2 = (CurrentObservable)info.GetValue("I2", typeof(CurrentObservable));
            this._I3 = (CurrentObservable)info.GetValue("I3", typeof(CurrentObservable));
            this._I4 = (CurrentObservable)info.GetValue("I4", typeof(CurrentObservable));

            this.CommonInit();


            // The sampled potential difference is hidden again after loading, matching the state
            // CommonInit gives it on a fresh instance.
            foreach (ObservableInfo oinfo in this._list)
            {
                if (oinfo.Tag == ObservableTag.E_SAMPLED_DIFF)
                {
                    oinfo.BVisible = false;
                }
            }
        }

        /// <summary>
        /// Check the validity of a parameter used in this experiment.
        /// </summary>
        /// <param name="param">value of the parameter. For example, it must be of type VoltageObservable for E1 parameter.</param>
        /// <param name="paramName">parameter name.</param>
        /// <param name="str">error message return.</param>
        /// <returns>True if no error in the parameter.</returns>
        public override bool CheckParameterValidity(object param, string paramName, out string str)
        {
            str = string.Empty;
            if (paramName == "I1")
            {
                if (!InstrumentSettings.CheckCurrentRange((CurrentObservable)param))
                {
                    str = paramName + " is not in the current range";
                    return false;
                }
                // The sweep direction must match the step sign. With I1 = 0, I4 = 500 uA and I2 =
                // 100 uA both signs are +1 and the check passes; with I2 = -100 uA they differ and
                // the check fails.
                if (Math.Sign(_I4.getValue(CurrentUnits.mA) - I1.getValue(CurrentUnits.mA)) != Math.Sign(_I2.getValue(CurrentUnits.mA)))
                {
                    str = "mutually exclusive parameters: I1,I2,I4";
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
                if (Math.Sign(_I4.getValue(CurrentUnits.mA) - I1.getValue(CurrentUnits.mA)) != Math.Sign(_I2.getValue(CurrentUnits.mA)))
                {
                    str = "mutually exclusive parameters: I1,I2,I4";
                    return false;
                }
                return true;
            }

            // I3 takes part in no sign rule, so only its range is checked.
            if (paramName == "I3")
            {
                if (!InstrumentSettings.CheckCurrentRange((CurrentObservable)param))
                {
                    str = paramName + " is not in the current range";
                    return false;
                }
                return true;
            }

            if (paramName == "I4")
            {
                if (!InstrumentSettings.CheckCurrentRange((CurrentObservable)param))
                {
                    str = paramName + " is not in the current range";
                    return false;
                }
                if (Math.Sign(_I4.getValue(CurrentUnits.mA) - I1.getValue(CurrentUnits.mA)) != Math.Sign(_I2.getValue(CurrentUnits.mA)))
                {
                    str = "mutually exclusive parameters: I1,I2,I4";
                    return false;
                }
                return true;
            }

            // All three names apply the same sign rule to E4 - E1 and E2, e.g. E1 = 0, E4 = 500 mV
            // and E2 = -100 mV fails because +1 differs from -1.
            if (paramName == "E1" || paramName == "E2" || paramName == "E4")
            {
                if (Math.Sign(_E4.getValue(VoltageUnits.mV) - E1.getValue(VoltageUnits.mV)) != Math.Sign(_E2.getValue(VoltageUnits.mV)))
                {
                    str = "mutually exclusive parameters: E1,E2,E4";
                    return false;
                }
                return true;
            }
            // Any other name, including E3, ends here with false and an empty message.
            return false;
        }

		/// <summary>
		/// Check the valididty of all necessary parameters for this experiment.
		/// </summary>
		/// <param name="param">a string that contains error messages of offending parameters.</param>
		/// <returns>True if success.</returns>
		public override bool CheckParametersValidity(out string param)
		{
			// Every failing check appends its message and a newline, so several problems are
			// reported together while success stays false.
			bool success = true;
			param = string.Empty;
			string msg = string.Empty;
			// In potentiostat mode one call with "E1" covers the shared E1/E2/E4 rule. In
			// galvanostat mode each current is checked in turn, so the I1/I2/I4 message can appear
			// up to three times. Any other mode passes.
			if (InstrumentSettings.ControlLoopSettings.feedbacktype == eFeedbackType.ePotentiostatMode)
			{
				if (!CheckParameterValidity(E1, "E1", out msg))
				{
					success = false;
					param += msg + "\n";
				}
			}
			else if (InstrumentSettings.ControlLoopSettings.feedbacktype == eFeedbackType.eGalvanostatMode)
			{
                if (!CheckParameterValidity(I1, "I1", out msg))
                {
                    success = false;
                    param += msg + "\n";
                }
                if (!CheckParameterValidity(I2, "I2", out msg))
                {
                    success = false;
                    param += msg + "\n";
                }
                if (!CheckParameterValidity(I3, "I3", out msg))
                {
                    success = false;
                    param += msg + "\n";
                }
                if (!CheckParameterValidity(I4, "I4", out msg))
                {
                    success = false;
                    param += msg + "\n";
                }
			}

			return success;
		}

        /// <summary>
        /// Registers the calculated and sampled observables, then applies the current feedback mode
        /// and recomputes parameters. It is called by both constructors after their fields are set.
        /// </summary>
        protected override void CommonInit()
        {
            base.CommonInit();
            // The calculated potential is registered as an output and the calculated current as an
            // input, both in base SI units on linear axes.
            CalculatedFormObservableInfo cfoi = new CalculatedFormObservableInfo(ObservableState.eEnabled,
                ObservableTag.CALC_E, ObservableType.eOutput, VoltageUnits.V, typeof(double), AxisType.eLinear,
                ObservableInfoType.eDefault, "Calculated Potential", true, true);
            RegisterObservable(cfoi);


            CalculatedFormObservableInfo cfoi2 = new CalculatedFormObservableInfo(ObservableState.eEnabled,
                ObservableTag.CALC_I, ObservableType.eInput, CurrentUnits.A, typeof(double), AxisType.eLinear,
                ObservableInfoType.eDefault, "Calculated Current", true, true);
            RegisterObservable(cfoi2);

            SquareWavePulseObservableInfo plsoi = new SquareWavePulseObservableInfo(
                ObservableState.eEnabled, ObservableTag.E_SAMPLED, ObservableTag.E, ObservableType.eOutput, VoltageUnits.V, typeof(double),
                AxisType.eLinear, ObservableInfoType.ePulse, "", true, true);
            plsoi.EdgeObservableTag = ObservableTag.E;
            RegisterObservable(plsoi);

            SquareWavePulseObservableInfo plsoi2 = new SquareWavePulseObservableInfo(
                ObservableState.eEnabled, ObservableTag.I_SAMPLED, ObservableTag.I, ObservableType.eInput, CurrentUnits.A, typeof(double),
                AxisType.eLinear, ObservableInfoType.ePulse, "", true, true);
            plsoi2.EdgeObservableTag = ObservableTag.E;
            RegisterObservable(plsoi2);

            SquareWavePulseObservableInfo plsoi3 = new SquareWavePulseObservableInfo(
                ObservableState.eEnabled, ObservableTag.I_SAMPLED_DIFF, ObservableTag.I, ObservableType.eInput, CurrentUnits.A, typeof(double),
                AxisType.eLinear, ObservableInfoType.ePulse, "", true, true);
            plsoi3.EdgeObservableTag = ObservableTag.E;
            RegisterObservable(plsoi3);

            SquareWavePulseObservableInfo plsoi4 = new SquareWavePulseObservableInfo(
                 ObservableState.eEnabled, ObservableTag.E_SAMPLED_DIFF, ObservableTag.E, ObservableType.eOutput, VoltageUnits.V, typeof(double),
                 AxisType.eLinear, ObservableInfoType.ePulse, "", true, true);
            plsoi4.EdgeObservableTag = ObservableTag.E;
            RegisterObservable(plsoi4);
            // The sampled potential difference is registered but hidden from view.
            plsoi4.BVisible = false;

            _shortName = "sw";

            // _instrumentSettings is dereferenced here, so it must already be set by the base
            // initialisation.
            UpdateFeedbackMode(_instrumentSettings.ControlLoopSettings.feedbacktype);
            UpdateParameters();
        }

        #endregion

        #region Methods

        /// <summary>
        /// Method to serialize the object.
        /// Notes: must be public.
        /// </summary>
        public override void GetObjectData(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
        {
            // Ts is not written here, and the protected constructor reads exactly these nine keys
            // after the base data.
            base.GetObjectData(info, context);
            info.AddValue("T2", _T2);
            info.AddValue("E1", _E1);
            info.AddValue("E2", _E2);
            info.AddValue("E3", _E3);
            info.AddValue("E4", _E4);
            info.AddValue("I1", _I1);
            info.AddValue("I2", _I2);
            info.AddValue("I3", _I3);
            info.AddValue("I4", _I4);
        }

        public override string ToString()
        {
            return "Square Wave";
        }
        #endregion

        #region Public Properties

        [Category("EC Parameters")]
        [DisplayName("Ts Interval")]
        [Description("Ts interval")]
        [RefreshProperties(RefreshProperties.All)]
        public TimeObservable Ts
        {
            get { return _Ts; }
            set
            {
                // A Ts longer than T2 is replaced by a clone of T2, so Ts never exceeds T2; e.g.
                // Ts = 300 ms with T2 = 200 ms becomes 200 ms.
                if (value.getValue(TimeUnits.usec) > _T2.getValue(TimeUnits.usec))
                {
                    _Ts = T2.Clone() as TimeObservable;
                }
                else if (value.Value < 0)
                {
                    // A negative value zeroes the existing _Ts object rather than storing the
                    // incoming one.
                    _Ts.Value = 0;
                }
                else
                {
                    _Ts = value;
                }
                UpdateParameters();
            }
        }

		public override void UpdateFeedbackMode(eFeedbackType feedbackType)
		{
            // Only the parameter set for the active feedback mode stays visible in the property
            // grid: currents for galvanostat, potentials for potentiostat.
            AttributeHelper.SetBrowsable(this, "I1", feedbackType == eFeedbackType.eGalvanostatMode);
            AttributeHelper.SetBrowsable(this, "I2", feedbackType == eFeedbackType.eGalvanostatMode);
            AttributeHelper.SetBrowsable(this, "I3", feedbackType == eFeedbackType.eGalvanostatMode);
            AttributeHelper.SetBrowsable(this, "I4", feedbackType == eFeedbackType.eGalvanostatMode);

            AttributeHelper.SetBrowsable(this, "E1", feedbackType == eFeedbackType.ePotentiostatMode);
            AttributeHelper.SetBrowsable(this, "E2", feedbackType == eFeedbackType.ePotentiostatMode);
            AttributeHelper.SetBrowsable(this, "E3", feedbackType == eFeedbackType.ePotentiostatMode);
            AttributeHelper.SetBrowsable(this, "E4", feedbackType == eFeedbackType.ePotentiostatMode);

			base.UpdateFeedbackMode(feedbackType);
			UpdateParameters();
		}

		[ReadOnly(true)]
		[Category("EC Parameters")]
		[RefreshProperties(RefreshProperties.All)]
		[Description("The number of steps to perform.")]
		public uint Steps
		{
			get { return _nsteps; }
			set
			{
				// Zero is ignored. Any stored value is recomputed by UpdateParameters in
				// potentiostat or galvanostat mode.
				if (value > 0)
				{
					_nsteps = value;
					UpdateParameters();
				}
			}
		}

        [Category("EC Parameters")]
        [DisplayName("T2 Interval")]
        [Description("T2 interval")]
        [RefreshProperties(RefreshProperties.All)]
        public TimeObservable T2
        {
            get { return _T2; }
            set
            {
                _T2 = value;
                // T2 is stored first; if the current Ts then exceeds it, Ts is set through its own
                // setter to a clone of T2.
                if (_Ts.getValue(TimeUnits.usec) > _T2.getValue(TimeUnits.usec))
                {
                    Ts = T2.Clone() as TimeObservable;
                }
                UpdateParameters();
            }
        }
		

        [Category("EC Parameters")]
        [Browsable(true)]
        [Description("E1 Potential")]
        [DisplayName("E1 Potential")]
        [RefreshProperties(RefreshProperties.All)]
        public VoltageObservable E1
        {
            get { return _E1; }
            set
            {
                // The field is not reassigned here. The new value reaches E1 only through
                // SetVoltageLimits, which receives the current E1 as its target. On false, the
                // message shows E1 as it stands after that call.
                if (!InstrumentSettings.SetVoltageLimits(value, E1))
                {
                    string str = value.ToString() + " is out of voltage ranges.  Automatically limited it to " + E1.ToString();
                    ECUtilLib.Utils.Message(str);
                }
                UpdateParameters();
            }
        }

        [Category("EC Parameters")]
        [Browsable(true)]
		[Description("E2 Potential")]
        [DisplayName("E2 Potential")]
		[RefreshProperties(RefreshProperties.All)]
        public VoltageObservable E2
        {
            get { return _E2; }
            set
            {
                if (!InstrumentSettings.SetVoltageLimits(value, E2))
                {
                    string str = value.ToString() + " is out of voltage ranges.  Automatically limited it to " + E2.ToString();
                    ECUtilLib.Utils.Message(str);
                }
                UpdateParameters();
            }
        }

        [Category("EC Parameters")]
        [Browsable(true)]
        [Description("E3 Potential")]
        [DisplayName("E3 Potential")]
        [RefreshProperties(RefreshProperties.All)]
        public VoltageObservable E3
        {
            get { return _E3; }
            set
            {
                if (!InstrumentSettings.SetVoltageLimits(value, E3))
                {
                    string str = value.ToString() + " is out of voltage ranges.  Automatically limited it to " + E3.ToString();
                    ECUtilLib.Utils.Message(str);
                }
                UpdateParameters();
            }
        }

        [Category("EC Parameters")]
        [Browsable(true)]
        [Description("E4 Potential")]
        [DisplayName("E4 Potential")]
        [RefreshProperties(RefreshProperties.All)]
        public VoltageObservable E4
        {
            get { return _E4; }
            set
            {
                // remember that the value E4 is determined thereafter.
                if (!InstrumentSettings.SetVoltageLimits(value, E4))
                {
                    string str = value.ToString() + " is out of voltage ranges.  Automatically limited it to " + E4.ToString();
                    ECUtilLib.Utils.Message(str);
                }
                // UpdateParameters may then move E4 again so that it lies a whole number of E2
                // steps from E1.
                UpdateParameters();
            }
        }

        [Category("EC Parameters")]
        [Browsable(false)]
        [Description("I1 Current")]
        [DisplayName("I1 Current")]
        [RefreshProperties(RefreshProperties.All)]
        public CurrentObservable I1
        {
            get { return _I1; }
            set
            {
                // An out-of-range current is reported and discarded, and parameters are not
                // recomputed.
                if (InstrumentSettings.CheckCurrentRange(value))
                {
                    _I1 = value;
                    UpdateParameters();
                }
                else
                {
                    string str = value.Value.ToString() + value.Unit.ToString() + " is not in the current range";
                    ECUtilLib.Utils.Message(str);
                }
            }
        }

        [Category("EC Parameters")]
        [Browsable(false)]
        [Description("I2 Current")]
        [DisplayName("I2 Current")]
        public CurrentObservable I2
        {
            get { return _I2; }
            set
            {
                if (InstrumentSettings.CheckCurrentRange(value))
                {
                    // A zero step is refused because UpdateParameters divides by I2. Parameters
                    // are still recomputed with the old step.
                    if (value.Value == 0)
                    {
                        ECUtilLib.Utils.Message("Step size cannot be zero!");
                    }
                    else
                    {
                        _I2 = value;
                    }
                    UpdateParameters();
                }
                else
                {
                    string str = value.Value.ToString() + value.Unit.ToString() + " is not in the current range";
                    ECUtilLib.Utils.Message(str);
                }
            }
        }

        [Category("EC Parameters")]
        [Browsable(false)]
        [Description("I3 Current")]
        [DisplayName("I3 Current")]
        public CurrentObservable I3
        {
            get { return _I3; }
            set
            {
                if (InstrumentSettings.CheckCurrentRange(value))
                {
                    _I3 = value;
                    UpdateParameters();
                }
                else
                {
                    string str = value.Value.ToString() + value.Unit.ToString() + " is not in the current range";
                    ECUtilLib.Utils.Message(str);
                }
            }
        }

        [Category("EC Parameters")]
        [Browsable(false)]
        [Description("I4 Current")]
        [DisplayName("I4 Current")]
        public CurrentObservable I4
        {
            get { return _I4; }
            set
            {
                if (InstrumentSettings.CheckCurrentRange(value))
                {
                    _I4 = value;
                    UpdateParameters();
                }
                else
                {
                    string str = value.Value.ToString() + value.Unit.ToString() + " is not in the current range";
                    ECUtilLib.Utils.Message(str);
                }
            }
        }

        [ReadOnly(true)]
        public override TimeObservable Duration
        {
            // Shown read-only; the value is normally assigned by UpdateParameters from
            // GetTotalStepTime.
            get { return _duration; }
            set
            {
                _duration = value;
            }
        }

		[Category("General")]
		[Description("The title of the current experiment.")]
		public override string Title
		{
			get
			{
				return _title;
			}
			set
			{
				_title = value;
                // The parent control is refreshed so the new title is displayed.
                this.UpdateParentControl(this);
			}
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Update the EC parameters in the current experiment and the parameters in
        /// the properties grid if the experiment is currently being displayed.
        /// </summary>
        protected override void UpdateParameters()
		{
			// The base update runs first and again at the end, after this method has changed
			// _nsteps, E4 or I4 and the duration.
			base.UpdateParameters();
            // compute nsteps
            if (InstrumentSettings.ControlLoopSettings.feedbacktype == eFeedbackType.ePotentiostatMode)
            {
                // If the direction of E4 - E1 does not match the sign of E2, the duration is
                // zeroed and nothing else is recomputed.
                if (Math.Sign(_E4.getValue(VoltageUnits.mV) - E1.getValue(VoltageUnits.mV)) != Math.Sign(_E2.getValue(VoltageUnits.mV)))
                {
                    _duration.Value = 0;
                    return;
                }
                LabUnits u = _E4.Unit;
                // Rounds to the nearest whole step count: E1 = 0, E2 = 100 mV and E4 = 530 mV
                // gives 5.3 + 0.5, which truncates to 5. E4 then becomes 0 + 100 * 5 = 500 mV.
                _nsteps = (uint)((_E4.getValue(VoltageUnits.mV) - _E1.getValue(VoltageUnits.mV)) / _E2.getValue(VoltageUnits.mV) + 0.5);
                _E4.Value = (_E1.getValue(VoltageUnits.mV) + (_E2.getValue(VoltageUnits.mV) * _nsteps));
                _E4.Unit = VoltageUnits.mV;
                // The snapped E4 is computed in mV and then converted back to the unit it had, so
                // an E4 entered in V stays in V.
                _E4.ConvertTo(u);

            }
            else if (InstrumentSettings.ControlLoopSettings.feedbacktype == eFeedbackType.eGalvanostatMode)
            {
                if (Math.Sign(_I4.getValue(CurrentUnits.mA) - I1.getValue(CurrentUnits.mA)) != Math.Sign(_I2.getValue(CurrentUnits.mA)))
                {
                    _duration.Value = 0;
                    return;
                }
                LabUnits u = _I4.Unit;
                // The same rounding as for potentials, in mA: I1 = 0, I2 = 0.1 mA and I4 = 0.47 mA
                // gives 4.7 + 0.5, so 5 steps, and I4 becomes 0.5 mA.
                _nsteps = (uint)((_I4.getValue(CurrentUnits.mA) - _I1.getValue(CurrentUnits.mA)) / _I2.getValue(CurrentUnits.mA) + 0.5);
                _I4.Value = (_I1.getValue(CurrentUnits.mA) + (_I2.getValue(CurrentUnits.mA) * _nsteps));
                _I4.Unit = CurrentUnits.mA;
                _I4.ConvertTo(u);
            }
            // Duration is recomputed only when the sign check passed or the mode is neither
            // potentiostat nor galvanostat.
            _duration = GetTotalStepTime();
            base.UpdateParameters();
        }



        public override TimeObservable GetTotalStepTime()
        {
            // Total time is one T2 per step plus the settle time, e.g. 5 steps of 200 ms with a
            // 100 ms settle gives 1100 ms.
            double ts = _T2.getValue(TimeUnits.msec);
            return new TimeObservable(ts * _nsteps + _settle.getValue(TimeUnits.msec), TimeUnits.msec);
        }
        #endregion

        #region Abstract Methods Implementation

        protected override void SendStartExptCommand(LabInstrument instrument)
        {
            // The whole pulse program is built as one string of delimited commands and sent at
            // once. The start command follows separately after the base start.
            StringBuilder sbuilder = new StringBuilder();
            //disable the control amplifier
            sbuilder.Append("CEENAB 0");
            sbuilder.Append(RemoteCommands.DELIMITER);

            // stop pulse program
            sbuilder.Append("PLSTOP");
            sbuilder.Append(RemoteCommands.DELIMITER);

            // clear program
            sbuilder.Append("PLINIT");
            sbuilder.Append(RemoteCommands.DELIMITER);
			sbuilder.Append("PPOINT 2");
            sbuilder.Append(RemoteCommands.DELIMITER);

            // The pulse limit sent to the instrument is one less than the step count; a count of 0
            // gives 0 rather than wrapping, and a result of 0 is raised to 1 below.
            uint psteps = _nsteps > 0 ? (uint)_nsteps - 1 : 0;
            // In potentiostat mode these hold E1, E2 and E3 in whole mV; in galvanostat mode they
            // hold the currents scaled to the current range.
            int e1 = 0, e2 = 0, e3 = 0;
            if (InstrumentSettings.ControlLoopSettings.feedbacktype == eFeedbackType.ePotentiostatMode)
            {
                e1 = (int)E1.getValue(VoltageUnits.mV);
                e2 = (int)E2.getValue(VoltageUnits.mV);
                e3 = (int)E3.getValue(VoltageUnits.mV);
				int e4 = (int)_E4.getValue(VoltageUnits.mV);
            }
			else
			{
				double crange = InstrumentSettings.GetCurrentRangeValue();

                // Each current in mA is multiplied by 1000, divided by the range value and
                // rounded; e.g. 0.1 mA with a range value of 1 gives 100.
                e1 = Utils.getRoundValue(I1.getValue(CurrentUnits.mA) * 1000 / crange);
                e2 = Utils.getRoundValue(I2.getValue(CurrentUnits.mA) * 1000 / crange);
                e3 = Utils.getRoundValue(I3.getValue(CurrentUnits.mA) * 1000 / crange);
                int e4 = Utils.getRoundValue(_I4.getValue(CurrentUnits.mA) * 1000 / crange);
			}
            
            // The step size e2 is sent as the per-step increment.
            sbuilder.Append(RemoteCommands.PSTEPS(e2));
            sbuilder.Append(RemoteCommands.DELIMITER);
            // A zero pulse limit is raised to 1, so both 1 step and 2 steps send a limit of 1.
            if (psteps == 0)
                psteps = 1;

            sbuilder.Append(RemoteCommands.PLIMIT(psteps));
            sbuilder.Append(RemoteCommands.DELIMITER);

            // Point 0 holds the start level, point 1 the start plus the pulse amplitude e3, and
            // point 2 the start plus one step e2.
            sbuilder.Append(RemoteCommands.PDATAP(0, e1));
            sbuilder.Append(RemoteCommands.DELIMITER);

            sbuilder.Append(RemoteCommands.PDATAP(1, e1 + e3));
            sbuilder.Append(RemoteCommands.DELIMITER);

            sbuilder.Append(RemoteCommands.PDATAP(2, e1 + e2));
            sbuilder.Append(RemoteCommands.DELIMITER);

            // A single-step run uses a different set of increment commands from multi-step runs.
            if (_nsteps == 1)
            {
                sbuilder.Append("PINCRM 0 0 0 ");
                sbuilder.Append(RemoteCommands.DELIMITER);

                sbuilder.Append("PINCRM 1 0 1");
                sbuilder.Append(RemoteCommands.DELIMITER);

                sbuilder.Append("PINCRM 2 0 1");
                sbuilder.Append(RemoteCommands.DELIMITER);
            }
            else
            {
                sbuilder.Append("PINCRM 0 0 0 ");
                sbuilder.Append(RemoteCommands.DELIMITER);

                sbuilder.Append("PINCRM 1 1 0");
                sbuilder.Append(RemoteCommands.DELIMITER);

                sbuilder.Append("PINCRM 2 1 1");
                sbuilder.Append(RemoteCommands.DELIMITER);
            }

            // Set Ts
            sbuilder.Append(RemoteCommands.PHOLDT(0, (uint)(_settle.getValue(TimeUnits.usec) / 4)));
            sbuilder.Append(RemoteCommands.DELIMITER);

            // Set Th
            sbuilder.Append(RemoteCommands.PHOLDT(1, (uint)(_T2.getValue(TimeUnits.usec) / 8)));
            sbuilder.Append(RemoteCommands.DELIMITER);

            // Hold slots 1 and 2 both take T2 in microseconds divided by 8; e.g. T2 = 200 ms gives
            // 25000. Slot 0 takes the settle time divided by 4.
            sbuilder.Append(RemoteCommands.PHOLDT(2, (uint)(_T2.getValue(TimeUnits.usec) / 8)));
            sbuilder.Append(RemoteCommands.DELIMITER);

            sbuilder.Append(RemoteCommands.DELIMITER);
            sbuilder.Append("PLENDM 1");
            sbuilder.Append(RemoteCommands.TERMINATOR);

            // The program is sent first, then RunPulseInit and the base start, and only after
            // those the pulse start command.
            this.SendAll(instrument, sbuilder.ToString(), true);

            RunPulseInit(instrument);

            base.SendStartExptCommand(instrument);

            sbuilder.Clear();
            sbuilder.Append(RemoteCommands.PSTART + " 0");
            sbuilder.Append(RemoteCommands.TERMINATOR);
            instrument.RunCommand(sbuilder.ToString(), false, 0, 3000);

        }

        protected override void SendStopExptCommand(LabInstrument instrument)
        {
            // send command line to the instrument
            base.SendStopExptCommand(instrument);
            // The base stop runs before the pulse program is stopped.
            instrument.RunCommand(RemoteCommands.PLSTOP + RemoteCommands.TERMINATOR, false, 0, 3000);
        }

        protected override void Preprocessing()
        {
            // Sampled observables take their edges from the potential in potentiostat mode and
            // from the current in galvanostat mode. Other modes leave the tags as they were.
            if (InstrumentSettings.ControlLoopSettings.feedbacktype == eFeedbackType.ePotentiostatMode)
            {
                SquareWavePulseObservableInfo oinfoE = (SquareWavePulseObservableInfo)GetObservableInfo(ObservableTag.E_SAMPLED);
                SquareWavePulseObservableInfo oinfoI = (SquareWavePulseObservableInfo)GetObservableInfo(ObservableTag.I_SAMPLED);
                SquareWavePulseObservableInfo oinfoE2 = (SquareWavePulseObservableInfo)GetObservableInfo(ObservableTag.E_SAMPLED_DIFF);
                SquareWavePulseObservableInfo oinfoI2 = (SquareWavePulseObservableInfo)GetObservableInfo(ObservableTag.I_SAMPLED_DIFF);
                oinfoE.EdgeObservableTag = ObservableTag.E;
                oinfoI.EdgeObservableTag = ObservableTag.E;
                oinfoE2.EdgeObservableTag = ObservableTag.E;
                oinfoI2.EdgeObservableTag = ObservableTag.E;
            }
            else if (InstrumentSettings.ControlLoopSettings.feedbacktype == eFeedbackType.eGalvanostatMode)
            {
                SquareWavePulseObservableInfo oinfoE = (SquareWavePulseObservableInfo)GetObservableInfo(ObservableTag.E_SAMPLED);
                SquareWavePulseObservableInfo oinfoI = (SquareWavePulseObservableInfo)GetObservableInfo(ObservableTag.I_SAMPLED);
                SquareWavePulseObservableInfo oinfoE2 = (SquareWavePulseObservableInfo)GetObservableInfo(ObservableTag.E_SAMPLED_DIFF);
                SquareWavePulseObservableInfo oinfoI2 = (SquareWavePulseObservableInfo)GetObservableInfo(ObservableTag.I_SAMPLED_DIFF);
                oinfoE.EdgeObservableTag = ObservableTag.I;
                oinfoI.EdgeObservableTag = ObservableTag.I;
                oinfoE2.EdgeObservableTag = ObservableTag.I;
                oinfoI2.EdgeObservableTag = ObservableTag.I;
            }
        }


        /// <summary>
        /// Runs the experiment on the first EC instrument in the list, or simulates it on a virtual link.
        /// </summary>
        /// <returns>True if the experiment ran.</returns>
        protected override bool Run(List<LabInstrument> instrumentList, LabControl parentCtl, BackgroundWorker worker)
        {
            try
            {
                // Only the first ECInstrument in the list is used; any others are ignored.
                ECInstrument enabledInstrument = null;
                foreach (ILabInstrument item in instrumentList)
                {
                    if (item is ECInstrument)
                    {
                        enabledInstrument = item as ECInstrument;
                        break;
                    }
                }

                string param = string.Empty;
                // Parameters are validated before the instrument is looked at, so a bad parameter
                // is reported even when no instrument is present.
                if (!CheckParametersValidity(out param))
                {
                    Utils.Message(param);
                    return false;
                }
                if (enabledInstrument == null)
                {
                    return false;
                }

                ComLink link = enabledInstrument.ActiveLink;
                if (link == null)
                {
                    return false;
                }
                // A virtual link runs the simulation instead, and none of the commands below are
                // sent.
                if (link is ECVirtualLink)
                {
                    // do virtual test here
                    ECVirtualLink vcomlink = link as ECVirtualLink;
                    return VirtualRun(vcomlink, instrumentList, parentCtl, worker);
                }
                else
                {
                    base.Run(instrumentList, parentCtl, worker);

                    ClearData();

                    // Begin The experiment here ==============

                    TimeObservable totalStepTime = GetTotalStepTime();
                    // A clone is used so that processing does not change the stored _elapsedTime.
                    TimeObservable elapsedTime = _elapsedTime.Clone() as TimeObservable;
                    // In burst mode the expected time comes from the stored duration. Burst is
                    // disabled on the instrument unless _bClippedTime is set.
                    if (BurstMode)
                    {
                        totalStepTime = this._duration;
                    }
                    enabledInstrument.BurstMode = BurstMode;
                    if (!_bClippedTime)
                    {
                        enabledInstrument.BurstMode = false;
                    }
                    SendStartExptCommand(enabledInstrument);

                    // The stop command is sent even if data processing throws.
                    try
                    {
                        CommonDataProcessing(enabledInstrument, elapsedTime, totalStepTime, worker, WaveType.ePulse);
                    }
                    finally
                    {
                        SendStopExptCommand(enabledInstrument);
                    }
                }

            }
            catch (Exception ex)
            {
                // Any failure during the run is shown to the user and reported as false, not
                // rethrown.
                Utils.Message(ex.Message, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
            return true;
        }

        protected override List<LabDataBlob> PostProcessing()
        {
            // No extra work is done after the run; the base result is returned unchanged.
            return base.PostProcessing();
        }

        public override StandardObservable CalculateVirtualForm(eFeedbackType etype, double dTime)
        {
            // Returns the simulated potential at dTime, which is compared with microsecond values,
            // in mV. Each step period T2 has a pulse level in its first half and the stepped level
            // in its second half.
            VoltageObservable E = new VoltageObservable();
            double ts = _settle.getValue(TimeUnits.usec);
            double th = _T2.getValue(TimeUnits.usec);
            double e1 = _E1.getValue(VoltageUnits.mV);
            double e2 = _E2.getValue(VoltageUnits.mV);
            double e3 = _E3.getValue(VoltageUnits.mV);
            double td = th;
            E.Value = e1;
            E.Unit=VoltageUnits.mV;
            // k is the index of the step period containing dTime; e.g. with settle 0 and T2 =
            // 200000 us, dTime = 250000 gives k = 1.
            int k = (int)((dTime - ts) / (td));
            if (dTime < ts)
                E.Value = e1;
            else if (k < _nsteps && k * td + ts <= dTime && dTime <= k * td + ts + td / 2)
            {
                // First half of period k: e1 + e3 + k * e2. With E1 = 0, E2 = 100 and E3 = 250,
                // dTime = 250000 gives 350 mV.
                E.Value = (e1 + e3 + (k) * e2);
            }
            else if (k < _nsteps && dTime > k * td + ts + td / 2 && dTime <= k * td + ts + td)
            {
                // Second half of period k: e1 + (k + 1) * e2, e.g. dTime = 150000 gives 100 mV.
                E.Value = (e1 + (k + 1) * e2);
            }
            // Before the settle time ends, or after the last step, the value stays at e1.
            return E;
        }
        #endregion
    }
}
