using System;
using System.Text;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms.PropertyGridInternal;
using System.ComponentModel;
using System.Windows.Forms;
using System.Linq;
using System.Diagnostics.CodeAnalysis;
using ECUtilLib;
using ECUtilLib.EditClasses;
using ECUtilLib.EditClasses.ExptModifiedValue;
using DorviDor.RemoteComponents;
using BelraBex;
using Owf.Controls.A1Panel;




namespace DorviDor
{
    [Serializable()]   
    public class ECTast : ECBuiltinExpt, IPulse, IDataErrorInfo
    {

        #region Fields
        private bool bInitEdgeMarker;
        private bool bCurrentEdgeMarker;
        private double VoltageValue;
        private double CurrentValue;

        string IDataErrorInfo.Error => null;

        string IDataErrorInfo.this[string columnName]
        {
            get
            {
                string str = "";
                // Grid validation passes the stored current values; returning null means the
                // column has no error.
                if (columnName == "I1" && !CheckParameterValidity(I1, "I1", out str))
                {
                    return str;
                }
                if (columnName == "I2" && !CheckParameterValidity(I2, "I2", out str))
                {
                    return str;
                }
                if (columnName == "I3" && !CheckParameterValidity(I3, "I3", out str))
                {
                    return str;
                }
                if (columnName == "E1" || columnName == "E2" || columnName == "E3")
                {
                    if (!CheckParameterValidity(null, columnName, out str))
                    {
                        return str;
                    }
                }
                return null;
            }
        }
        private bool bFirstEdge = true;
        private EdgesType eNeededEdge = EdgesType.eUnknown;
        private TimeObservable _Ts = new TimeObservable(10, TimeUnits.msec);
        private TimeObservable _T2 = new TimeObservable(300, TimeUnits.msec);
        private VoltageObservable _E1 = new VoltageObservable(0, VoltageUnits.mV);
        private CurrentObservable _I1 = new CurrentObservable(0, CurrentUnits.mA);
        private VoltageObservable _E2 = new VoltageObservable(100, VoltageUnits.mV);
        private CurrentObservable _I2 = new CurrentObservable(10, CurrentUnits.mA);
        private VoltageObservable _E3 = new VoltageObservable(1000, VoltageUnits.mV);
        private CurrentObservable _I3 = new CurrentObservable(100, CurrentUnits.mA);
        private uint _nsteps = 4;

        /// <summary>
        /// Gets the ts time observable
        /// </summary>
        /// <returns></returns>
        public LabObservable GetTs()
        {
            return _Ts;
        }

        /// <summary>
        /// Gets the edge type
        /// </summary>
        /// <returns></returns>
        public EdgesType GetEdgeType()
        {
            // A positive step gives rising edges. A zero or negative step is treated as falling.
            if (_E2.Value > 0)
            {
                return EdgesType.eRising;
            }
            return EdgesType.eFalling;
        }

        public void DefaultPulseSettings()
        {
            if (_instrumentSettings != null)
            {
                _instrumentSettings.MiscSettings.EADCfilterType = 0;
                _instrumentSettings.MiscSettings.IADCfilterType = 0;
            }

        }
        #endregion

        #region Constructors

        /// <summary>
        /// Constructs a ECTast object (constructor)
        /// </summary>
        public ECTast() : base()
        {
            _title = "Current Sampled (Tast) Polarography Experiment";
            CommonInit();
            DefaultPulseSettings();
        }

        // Deserialization!
        /// <summary>
        /// Constructs a ECTast object (constructor)
        /// </summary>
        /// <param name="info">The serialization information</param>
        /// <param name="context">The streaming context</param>
        protected ECTast(SerializationInfo info, StreamingContext context) : base(info, context)
        {
            // Ts is not read back and keeps its 10 ms field default. Steps is also not stored; it
            // is recalculated.
            _T2 = (TimeObservable)info.GetValue("T2", typeof(TimeObservable));
            _E1 = (VoltageObservable)info.GetValue("E1", typeof(VoltageObservable));
            _E2 = (VoltageObservable)info.GetValue("E2", typeof(VoltageObservable));
            _E3 = (VoltageObservable)info.GetValue("E3", typeof(VoltageObservable));
            _I1 = (CurrentObservable)info.GetValue("I1", typeof(CurrentObservable));
            _I2 = (CurrentObservable)info.GetValue("I2", typeof(CurrentObservable));
            _I3 = (CurrentObservable)info.GetValue("I3", typeof(CurrentObservable));

            // CommonInit runs after the fields are restored, because it ends in UpdateFeedbackMode
            // and UpdateParameters, which recompute the step count and snap E3/I3 from those
            // values.
            CommonInit();

            // NOTE - We don't serialize the _Ts observable because it's calculated
        }

        /// <summary>
        /// Checks the parameter validity
        /// </summary>
        /// <param name="param">The parameter</param>
        /// <param name="paramName">The name of the parameter</param>
        /// <param name="str">The error string if applicable</param>
        /// <returns>True or false</returns>
        public override bool CheckParameterValidity(object param, string paramName, out string str)
        {
            str = "";

            if (paramName == "I1")
            {
                // Need to check against our instrument settings
                if (!InstrumentSettings.CheckCurrentRange((CurrentObservable)param))
                {
                    str = paramName + " is not in the current range";
                    return false;
                }
                // Valid only when I2 has the same sign as I3 minus I1, meaning the step moves from
                // I1 toward I3. All three current parameters share this cross-check, so changing
                // one can invalidate the others.
                if (Math.Sign(_I3.getValue(CurrentUnits.mA) - I1.getValue(CurrentUnits.mA)) != Math.Sign(_I2.getValue(CurrentUnits.mA)))
                {
                    str = "mutually exclusive parameters: I1,I2,I3";
                    return false;
                }
                return true;
            }
            else if (paramName == "I2")
            {
                // Need to check against our instrument settings
                if (!InstrumentSettings.CheckCurrentRange((CurrentObservable)param))
                {
                    str = paramName + " is not in the current range";
                    return false;
                }
                if (Math.Sign(_I3.getValue(CurrentUnits.mA) - I1.getValue(CurrentUnits.mA)) != Math.Sign(_I2.getValue(CurrentUnits.mA)))
                {
                    str = "mutually exclusive parameters: I1,I2,I3";
                    return false;
                }
                return true;
            }
            else if (paramName == "I3")
            {
                // Need to check against our instrument settings
                if (!InstrumentSettings.CheckCurrentRange((CurrentObservable)param))
                {
                    str = paramName + " is not in the current range";
                    return false;
                }
                if (Math.Sign(_I3.getValue(CurrentUnits.mA) - I1.getValue(CurrentUnits.mA)) != Math.Sign(_I2.getValue(CurrentUnits.mA)))
                {
                    str = "mutually exclusive parameters: I1,I2,I3";
                    return false;
                }
                return true;
            }
            else if (paramName == "E1" || paramName == "E2" || paramName == "E3")
            {
                // Need to check against our instrument settings
                if (Math.Sign(_E3.getValue(VoltageUnits.mV) - E1.getValue(VoltageUnits.mV)) != Math.Sign(_E2.getValue(VoltageUnits.mV)))
                {
                    str = "mutually exclusive parameters: E1,E2,E3";
                    return false;
                }
                return true;
            }

            // Unknown parameter names are reported as invalid with an empty message.
            return false;
        }

        /// <summary>
        /// Checks the parameters validity
        /// </summary>
        /// <param name="param">The parameter</param>
        /// <returns>True or false</returns>
        public override bool CheckParametersValidity(out string param)
        {
            var bRet = true;
            param = "";
            string str = "";

            // Only E1 is checked in potentiostat mode, and it triggers the shared E1/E2/E3 sign
            // test. Any other feedback mode performs no checks and passes.
            if (InstrumentSettings.ControlLoopSettings.feedbacktype == eFeedbackType.ePotentiostatMode)
            {
                if (!CheckParameterValidity(E1, "E1", out str))
                {
                    bRet = false; param += str + "\n";
                }
            }
            else
            if (InstrumentSettings.ControlLoopSettings.feedbacktype == eFeedbackType.eGalvanostatMode)
            {
                if (!CheckParameterValidity(I1, "I1", out str))
                {
                    bRet = false; param += str + "\n";
                }
                if (!CheckParameterValidity(I2, "I2", out str))
                {
                    bRet = false; param += str + "\n";
                }
                if (!CheckParameterValidity(I3, "I3", out str))
                {
                    bRet = false; param += str + "\n";
                }
            }

            return bRet;
        }

        /// <summary>
        /// Common initialization with the constructor
        /// </summary>
        override protected void CommonInit()
        {
            base.CommonInit();

            // No need to do anything, we will register our "local" observables and just let the base class put the data there.
            CalculatedFormObservableInfo localObservableInfo; // Keep this local - we don't need to keep references around
            localObservableInfo = new CalculatedFormObservableInfo(ObservableState.eNominal, ObservableTag.CALC_E, ObservableType.SCALAR, VoltageUnits.V, typeof(double), AxisType.primary, ObservableInfoType.EXPERIMENT_CALCULATED, "Calculated Potential", true, true);
            RegisterObservable(localObservableInfo);

            localObservableInfo = new CalculatedFormObservableInfo(ObservableState.eNominal, ObservableTag.CALC_I, ObservableType.VECTOR, CurrentUnits.A, typeof(double), AxisType.primary, ObservableInfoType.EXPERIMENT_CALCULATED, "Calculated Current", true, true);
            RegisterObservable(localObservableInfo);

            SampledTastObservableInfo sampledInfo; // Keep this local - we don't need to keep references around

            sampledInfo = new SampledTastObservableInfo(ObservableState.eNominal, ObservableTag.E_SAMPLED, ObservableTag.E, ObservableType.SCALAR, VoltageUnits.V, typeof(double), AxisType.primary, ObservableInfoType.SAMPLED_ARRAY, "", true, true);
            sampledInfo.EdgeObservableTag = ObservableTag.E; // Change the edge to E
            RegisterObservable(sampledInfo);

            sampledInfo = new SampledTastObservableInfo(ObservableState.eNominal, ObservableTag.I_SAMPLED, ObservableTag.I, ObservableType.VECTOR, CurrentUnits.A, typeof(double), AxisType.primary, ObservableInfoType.SAMPLED_ARRAY, "", true, true);
            sampledInfo.EdgeObservableTag = ObservableTag.E; // Change the edge to E
            RegisterObservable(sampledInfo);

            this._shortName = "tast";

            // This will call the UpdateParameters so we don't have to do it here
            UpdateFeedbackMode(_instrumentSettings.ControlLoopSettings.feedbacktype);
        }

        /// <summary>
        /// Populates a System.Runtime.Serialization.SerializationInfo with the data needed
        /// to serialize this object
        /// </summary>
        /// <param name="info"></param>
        /// <param name="context"></param>
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("T2", _T2);
            info.AddValue("E1", _E1);
            info.AddValue("E2", _E2);
            info.AddValue("E3", _E3);
            info.AddValue("I1", _I1);
            info.AddValue("I2", _I2);
            info.AddValue("I3", _I3);

            // NOTE - We don't serialize the _Ts observable because it's calculated
        }


        #endregion

        #region Public methods

        /// <summary>
        /// Override of the ToString function
        /// </summary>
        /// <returns>A string representation of the object</returns>
        public override string ToString()
        {
            return "Tast";
        }
        #endregion

        public override void UpdateFeedbackMode(eFeedbackType feedbackType)
        {
            // -- Makes parameters that are not appropriate for the feedback mode become hidden
            // -- Hide appropriate parameters
            AttributeHelper.SetBrowsable(this, "I1", (feedbackType == eFeedbackType.eGalvanostatMode));
            AttributeHelper.SetBrowsable(this, "I2", (feedbackType == eFeedbackType.eGalvanostatMode));
            AttributeHelper.SetBrowsable(this, "I3", (feedbackType == eFeedbackType.eGalvanostatMode));
            AttributeHelper.SetBrowsable(this, "E1", (feedbackType == eFeedbackType.ePotentiostatMode));
            AttributeHelper.SetBrowsable(this, "E2", (feedbackType == eFeedbackType.ePotentiostatMode));
            AttributeHelper.SetBrowsable(this, "E3", (feedbackType == eFeedbackType.ePotentiostatMode));
            // Remember to call the base class implementation
            base.UpdateFeedbackMode(feedbackType);

            // Update parameters
            UpdateParameters();
        }

        #region Properties

        /// <summary>
        /// The number of steps to perform.
        /// </summary>
        [RefreshProperties(RefreshProperties.All), ReadOnly(true), Category("EC Parameters"), Description("The number of steps to perform.")]
        public uint Steps
        {
            get
            {
                return (_nsteps);
            }
            set
            {
                if (value >= 0)
                {
                    _nsteps = value;
                }
            }
        }

        /// <summary>
        /// Ts interval
        /// </summary>
        [RefreshProperties(RefreshProperties.All), Category("EC Parameters"), DisplayName("Ts Interval"), Description("Ts interval")]
        public TimeObservable Ts
        {
            get
            {
                return (_Ts);
            }
            set
            {
                // Ts is capped at T2, so the sample time never exceeds the step interval. A larger
                // value is replaced by a copy of T2, so the two stay separate instances.
                if (value.getValue(TimeUnits.usec) > _T2.getValue(TimeUnits.usec))
                {
                    _Ts = _T2.Clone() as TimeObservable;
                }
                else if (value.Value < 0)
                {
                    _Ts.Value = 0;
                }
                else
                {
                    _Ts = value;
                }
                UpdateParameters();
            }
        }

        /// <summary>
        /// T2 interval
        /// </summary>
        [RefreshProperties(RefreshProperties.All), Category("EC Parameters"), DisplayName("T2 Interval"), Description("T2 interval")]
        public TimeObservable T2
        {
            get
            {
                return (_T2);
            }
            set
            {
                _T2 = value;
                UpdateParameters();
            }
        }

        /// <summary>
        /// Initial Potential
        /// </summary>
        [Browsable(true), RefreshProperties(RefreshProperties.All), Category("EC Parameters"), DisplayName("E1 Potential"), Description("Initial Potential")]
        public VoltageObservable E1
        {
            get
            {
                return (_E1);
            }
            set
            {
                // SetVoltageLimits writes the limited value into the existing E1 object, and the
                // message reports that limited value. The incoming object is never stored.
                if (!InstrumentSettings.SetVoltageLimits(value, E1))
                {
                    string errMessage = value.ToString() + " is out of voltage ranges.  Automatically limited it to " + E1.ToString();
                    Utils.Message(errMessage);
                }
                UpdateParameters();
            }
        }

        /// <summary>
        /// Step Potential
        /// </summary>   
        [Browsable(true), RefreshProperties(RefreshProperties.All), Category("EC Parameters"), DisplayName("E2 Potential"), Description("Step Potential")]
        public VoltageObservable E2
        {
            get
            {
                return (_E2);
            }
            set
            {
                // NOTE - A zero step is ok and is stored without the limit check, so no warning comes up
                if (value.Value != 0)
                {
                    if (!InstrumentSettings.SetVoltageLimits(value, E2))
                    {
                        string errMessage = value.ToString() + " is out of voltage ranges.  Automatically limited it to " + E2.ToString();
                        Utils.Message(errMessage);
                    }
                }
                else
                    _E2.Value = 0;
                UpdateParameters();
            }
        }

        /// <summary>
        /// Final Potential
        /// </summary>
        [Browsable(true), RefreshProperties(RefreshProperties.All), Category("EC Parameters"), DisplayName("E3 Potential"), Description("Final Potential")]
        public VoltageObservable E3
        {
            get
            {
                return (_E3);
            }
            set
            {
                if (!InstrumentSettings.SetVoltageLimits(value, E3))
                {
                    string errMessage = value.ToString() + " is out of voltage ranges.  Automatically limited it to " + E3.ToString();
                    Utils.Message(errMessage);
                }
                UpdateParameters();
            }
        }

        /// <summary>
        /// I1 Current
        /// </summary>
        [Browsable(false), RefreshProperties(RefreshProperties.All), Category("EC Parameters"), DisplayName("I1 Current"), Description("I1 Current")]
        public CurrentObservable I1
        {
            get
            {
                return (_I1);
            }
            set
            {
                if (InstrumentSettings.CheckCurrentRange(value))
                {
                    _I1 = value;
                    UpdateParameters();
                }
                else
                {
                    string errMessage = value.Value + value.Unit.ToString() + " is not in the current range";
                    
                    Utils.Message(errMessage);
                }
            }
        }

        /// <summary>
        /// I2 Current
        /// </summary>
        [Browsable(false), Category("EC Parameters"), DisplayName("I2 Current"), Description("I2 Current")]
        public CurrentObservable I2
        {
            get
            {
                return (_I2);
            }
            set
            {
                if (InstrumentSettings.CheckCurrentRange(value))
                {
                    // A zero current step is refused because the step count is computed by
                    // dividing by I2. Parameters are still refreshed with the old I2 kept.
                    if (value.Value == 0)
                    {
                        Utils.Message("Step size cannot be zero!");
                    }
                    else
                    {
                        _I2 = value;
                    }
                    UpdateParameters();
                }
                else
                {
                    string errMessage = value.Value + value.Unit.ToString() + " is not in the current range";
                    Utils.Message(errMessage);
                }
            }
        }

        /// <summary>
        /// I3 Current
        /// </summary>
        [Browsable(false), Category("EC Parameters"), DisplayName("I3 Current"), Description("I3 Current")]
        public CurrentObservable I3
        {
            get
            {
                return (_I3);
            }
            set
            {
                if (InstrumentSettings.CheckCurrentRange(value))
                {
                    _I3 = value;
                    UpdateParameters();
                }
                else
                {
                    string errMessage = value.Value + value.Unit.ToString() + " is not in the current range";
                    Utils.Message(errMessage);
                }
            }
        }

        /// <summary>
        /// The title of the current experiment.
        /// </summary>
        [Category("General"), Description("The title of the current experiment.")]
        public override string Title
        {
            get
            {
                return (_title);
            }
            set
            {
                _title = value;
                this.UpdateParentControl(this);
            }
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Updates the tast parameter observables
        /// </summary>
        override protected void UpdateParameters()
        {
            // updates values that are not bound together by _Ts so we can update the UI if necessary for those values that 
            // are calculated from other values
            if (InstrumentSettings.ControlLoopSettings.feedbacktype == eFeedbackType.ePotentiostatMode)
            {
                // CHECK VALIDITY
                if (Math.Sign(_E3.getValue(VoltageUnits.mV) - E1.getValue(VoltageUnits.mV)) != Math.Sign(_E2.getValue(VoltageUnits.mV)))
                {
                    _duration.Value = 0;
                    return;
                }

                LabUnits e3Unit = _E3.Unit;
                // Steps come from rounding the span over the step size to the nearest whole count;
                // the +0.5 before the uint cast rounds because the checked signs make the quotient
                // non-negative. Example: E1 = 0 mV, E2 = 100 mV, E3 = 1000 mV gives (1000 - 0) /
                // 100 + 0.5 = 10.5, so 10 steps.
                _nsteps = (uint)((_E3.getValue(VoltageUnits.mV) - _E1.getValue(VoltageUnits.mV)) / _E2.getValue(VoltageUnits.mV) + 0.5);
                
                // E3 is then snapped onto the staircase so it equals E1 plus a whole number of
                // steps. Example: E1 = 0, E2 = 300 mV, E3 = 1000 mV gives 3 steps, and E3 becomes
                // 900 mV.
                _E3.Value = _E1.getValue(VoltageUnits.mV) + _E2.getValue(VoltageUnits.mV)*_nsteps;

                // The snapped value was computed in mV, so the unit is set to mV first and then
                // converted back to the unit the user had, which keeps E3 displayed in its
                // original units.
                _E3.Unit = VoltageUnits.mV;
                _E3.ConvertTo(e3Unit);
            }
            else if (InstrumentSettings.ControlLoopSettings.feedbacktype == eFeedbackType.eGalvanostatMode)
            {
                // CHECK VALIDITY
                if (Math.Sign(_I3.getValue(CurrentUnits.mA)-I1.getValue(CurrentUnits.mA)) != Math.Sign(_I2.getValue(CurrentUnits.mA)))
                {
                    _duration.Value = 0;
                    return;
                }
                LabUnits i3Unit = _I3.Unit;
                // Current steps are rounded the same way as potential steps. Example: I1 = 0 mA,
                // I2 = 10 mA, I3 = 100 mA gives 100 / 10 + 0.5 = 10.5, so 10 steps.
                _nsteps = (uint)((_I3.getValue(CurrentUnits.mA) - _I1.getValue(CurrentUnits.mA)) / _I2.getValue(CurrentUnits.mA) + 0.5);
                // I3 is snapped to I1 plus a whole number of I2 steps, computed in mA, and then
                // restored to its original unit.
                _I3.Value = _I1.getValue(CurrentUnits.mA) + _I2.getValue(CurrentUnits.mA)*_nsteps;
                _I3.Unit = CurrentUnits.mA;
                _I3.ConvertTo(i3Unit);
            }
            // Duration is recomputed only on the valid path. The early returns above leave it at
            // zero, which is what marks the settings as unusable.
            _duration = GetTotalStepTime();       // Update the total duration based on the new settings

            // Let's call the base class now
            base.UpdateParameters();

        }

        /// <summary>
        /// Gets the total step time.
        /// </summary>
        /// <returns>The total step time</returns>
        public override TimeObservable GetTotalStepTime()
        {
            double totalStepTime_ms = _T2.getValue(TimeUnits.msec);       // Convert it to msec
            // Total time is one T2 per step plus the settle time. Example: T2 = 300 ms, 10 steps
            // and a settle of 1000 ms gives 300 * 10 + 1000 = 4000 ms.
            return new TimeObservable(totalStepTime_ms * _nsteps + _settle.getValue(TimeUnits.msec), TimeUnits.msec);
        }

        /// <summary>
        /// Sends the command to start the experiment over the remote communication link
        /// </summary>
        /// <param name="instrument">The instrument to which to send the command</param>
        override protected void SendStartExptCommand(LabInstrument instrument)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("CEENAB 0");
            sb.Append(RemoteCommands.DELIMITER);

            // Stop and Init as needed
            sb.Append("PLSTOP" + RemoteCommands.DELIMITER);
            sb.Append("PLINIT" + RemoteCommands.DELIMITER);
            // Don't handle holds for tast

            sb.Append("PPOINT 1" + RemoteCommands.DELIMITER);

            // To create correct staircase the hold loop needs to be one data point shorter than the step loop.
            uint nhold = _nsteps - 1;

            if (nhold < 1)                              // There must be at least one data point in the final loop
                nhold = 1;

            // Figure out relative steps, taking into account the feedback method
            int relstep, relstep1;
            if (InstrumentSettings.ControlLoopSettings.feedbacktype == eFeedbackType.ePotentiostatMode)
            {
                // In potentiostat mode the casts to int truncate, so fractional millivolts are
                // dropped before being sent.
                relstep = (int)_E1.getValue(VoltageUnits.mV);    // Hardware expects step size in mV
                relstep1 = (int)_E2.getValue(VoltageUnits.mV);
            }
            else
            {
                double convertToRelatives = InstrumentSettings.GetCurrentRangeValue();              // Divide by this to get a relative value
                // In galvanostat mode the currents are expressed relative to the active current
                // range, scaled by 1000, and rounded to an integer.
                relstep = Utils.getRoundValue(_I1.getValue(CurrentUnits.mA) * 1000 / convertToRelatives);     // Hardware expects step size in mV or 1/Ith
                relstep1 = Utils.getRoundValue(_I2.getValue(CurrentUnits.mA) * 1000 / convertToRelatives);
            }

            //----------------------------------------------------------------
            // ONLY 2 STEP - STEP AND PULSE BASE
            // Pulse 1, then Pulse2 steps repeated multiple times
            //
            sb.Append(RemoteCommands.PSTEPS(relstep1) + RemoteCommands.DELIMITER);
            sb.Append(RemoteCommands.PLIMIT(nhold) + RemoteCommands.DELIMITER);
            sb.Append(RemoteCommands.PDATAP(0, relstep) + RemoteCommands.DELIMITER);   //set pulse 1 potential/current
            // The second pulse level is the first level plus one step, so the hardware starts at
            // E1/I1 and then moves to E1+E2 or I1+I2.
            sb.Append(RemoteCommands.PDATAP(1, relstep + relstep1) + RemoteCommands.DELIMITER); //set pulse 2 potential/current
            // The increment setup depends on the step count. More than one step lets pulse 1 ramp,
            // while exactly one step uses a fixed increment pattern. With 0 steps neither branch
            // runs and no PINCRM is sent.
            if (_nsteps > 1)
            {
                sb.Append("PINCRM 0 0 0" + RemoteCommands.DELIMITER);
                sb.Append("PINCRM 1 1 1" + RemoteCommands.DELIMITER);
            }
            else
                if (_nsteps == 1)
            {
                sb.Append("PINCRM 0 0 1" + RemoteCommands.DELIMITER);
                sb.Append("PINCRM 1 0 1" + RemoteCommands.DELIMITER);
            }

            // Time intervals PerPointT (even index)
            //                  Settle            T2
            sb.Append(RemoteCommands.PHOLDT(0, (uint)(_settle.getValue(TimeUnits.usec) / 4)) + RemoteCommands.DELIMITER);
            sb.Append(RemoteCommands.PHOLDT(1, (uint)(_T2.getValue(TimeUnits.usec) / 4)) + RemoteCommands.DELIMITER);

            sb.Append("PLENDM 1" + RemoteCommands.TERMINATOR);  //loop block terminator

            // Send sequence command
            SendAll(instrument, sb.ToString(), true);

            // Pulse initialization and the base class start run after the sequence is loaded and
            // before PSTART, so the sequence already exists when the run begins.
            RunPulseInit(instrument);
            // Call the base class implementation
            base.SendStartExptCommand(instrument);

            // Start the experiment
            sb.Clear();
            // PSTART is sent separately, only after every setup command above has been sent.
            sb.Append(RemoteCommands.PSTART + " 0" + RemoteCommands.TERMINATOR);
            instrument.RunCommand(sb.ToString(), false, 0, 3000);
        }

        /// <summary>
        /// Sends the command to stop the experiment over the remote communication link
        /// </summary>
        /// <param name="instrument">The instrument to which to send the command</param>
        override protected void SendStopExptCommand(LabInstrument instrument)
        {
            // Call the base class implementation
            base.SendStopExptCommand(instrument);
            // Then call our implementation
            instrument.RunCommand(RemoteCommands.PLSTOP + RemoteCommands.TERMINATOR, false, 0, 3000);
        }


        override protected void Preprocessing()
        {

            // Edge tracking state is reset before each run, and the needed edge direction follows
            // the sign of the E2 step.
            bInitEdgeMarker = false;
            bCurrentEdgeMarker = false;
            bFirstEdge = true;
            if (_E2.Value > 0)
            {
                eNeededEdge = EdgesType.eRising;
            }
            else
                eNeededEdge = EdgesType.eFalling;



            if (InstrumentSettings.ControlLoopSettings.feedbacktype == eFeedbackType.ePotentiostatMode)
            {
                SampledTastObservableInfo eObservableInfo = (SampledTastObservableInfo)GetObservableInfo(ObservableTag.E_SAMPLED);
                SampledTastObservableInfo iObservableInfo = (SampledTastObservableInfo)GetObservableInfo(ObservableTag.I_SAMPLED);
                eObservableInfo.EdgeObservableTag = ObservableTag.E;
                iObservableInfo.EdgeObservableTag = ObservableTag.E;

            }
            else
            if (InstrumentSettings.ControlLoopSettings.feedbacktype == eFeedbackType.eGalvanostatMode)
            {
                SampledTastObservableInfo eObservableInfo = (SampledTastObservableInfo)GetObservableInfo(ObservableTag.E_SAMPLED);
                SampledTastObservableInfo iObservableInfo = (SampledTastObservableInfo)GetObservableInfo(ObservableTag.I_SAMPLED);
                eObservableInfo.EdgeObservableTag = ObservableTag.I;
                iObservableInfo.EdgeObservableTag = ObservableTag.I;

            }

        }

        override protected void Processing(LabDataBlob blob, LabDataPoint point)
        {
            base.Processing(blob, point);
        }

        /// <summary>
        /// Runs the experiment
        /// </summary>
        /// <param name="instrumentList">The list of instruments</param>
        /// <param name="parentCtl">The parent control</param>
        /// <param name="worker">A reference to the background worker object</param>
        /// <returns>True or false</returns>
        override protected bool Run(List<LabInstrument> instrumentList, LabControl parentCtl, BackgroundWorker worker)
        {
            try
            {
                // Find our ECInstrument from the array of instruments
                ECInstrument instrument = null;
                foreach (ILabInstrument labInstrument in instrumentList)
                {
                    if (labInstrument is ECInstrument)
                    {
                        instrument = (ECInstrument)labInstrument;
                        break;
                    }
                }

                // Check validity of parameters as per action class's logic
                string str = "";
                // Invalid parameters, a missing instrument and a missing link all return true
                // after at most a message; false is returned only when an exception is caught.
                if (!CheckParametersValidity(out str))
                {
                    Utils.Message(str);
                    return true;
                }

                if (instrument == null)     // no instrument found or error
                {
                    return true;
                }

                ComLink link = instrument.ActiveLink;
                if (link == null)
                {
                    return true;
                }

                // If this is a virtual link, let's do what we need in the virtual run section
                if (link is ECVirtualLink)
                {
                    ECVirtualLink el = (ECVirtualLink)link;

                    return VirtualRun(el, instrumentList, parentCtl, worker);

                }


                // Let the base class do it's routine business first
                base.Run(instrumentList, parentCtl, worker);

                // Clear out the data so we can start new
                ClearData();

                TimeObservable totalTime = GetTotalStepTime();
                TimeObservable elapsedTime = _elapsedTime.Clone() as TimeObservable;

                // For instruments that can't handle large data sizes, let's ask for the data in chunks
                if (BurstMode)
                {
                    // In burst mode the expected time comes from the stored duration instead of
                    // the freshly computed step time.
                    totalTime = _duration;
                }

                instrument.BurstMode = BurstMode;

                // Disable burst mode if not clipped time
                if (!_bClippedTime)
                    instrument.BurstMode = false;

                // Send the start expt command
                SendStartExptCommand(instrument);

                // Do all the common data processing of reading and writing data, etc.
                try
                {
                    CommonDataProcessing(instrument, elapsedTime, totalTime, worker, WaveType.ePulse);                  // WaveType is what is posted to the UI to match against background thread's datablob id 
                }
                finally
                {
                    // Stop is sent after data processing finishes, or throws.
                    SendStopExptCommand(instrument);
                }

            }
            catch (Exception e)
            {
                Utils.Message(e.Message, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }



            return true;
        }
        public override StandardObservable CalculateVirtualForm(eFeedbackType etype, double dTime)
        {
            VoltageObservable vo = new VoltageObservable();

            double settleTime = _settle.getValue(TimeUnits.usec);
            double T2 = _T2.getValue(TimeUnits.usec);
            double startV = _E1.getValue(VoltageUnits.mV);
            double stepV = _E2.getValue(VoltageUnits.mV);

            double timePerStep = T2;

            vo.Value = startV;
            vo.Unit = VoltageUnits.mV;

            // Before the settle time elapses, the division gives a negative value that truncates
            // toward zero. A time inside the first T2 of the settle can therefore land in step 0;
            // earlier times fall through and keep the start value.
            int stepnum = (int)((dTime - settleTime) / timePerStep);

            // Returns the staircase potential at dTime for the virtual instrument. The step index
            // counts whole T2 intervals after the settle time. Example: settle = 1000000 µs, T2 =
            // 300000 µs, dTime = 1700000 µs gives stepnum 2 and a value of E1 + 3 * E2.
            if (stepnum < _nsteps && dTime >= (settleTime + stepnum * timePerStep) && dTime <= settleTime + (stepnum + 1) * timePerStep)
            {
                vo.Value = startV + (stepnum + 1) * stepV;
            }
            else
            if (stepnum >= _nsteps)
            {
                vo.Value = startV + (_nsteps + 1) * stepV;
            }

            return vo;

        }


        #endregion



    }
}
