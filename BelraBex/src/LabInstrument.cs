using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Drawing.Design;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Windows.Forms;

using ECUtilLib;
using System.Threading;

namespace BelraBex
{
    // this is an abstract class. Instrument implementations are expected to derive from it.
    /// <summary>
    /// abstract class Instrument.
    /// </summary>
    [Serializable]
    public class LabInstrument : LabControl, IFactoryProduct, ILabInstrument
    {
        #region common definition

        protected CTerminalWindow _wnd;
        protected LabControl _parentControl;
        protected string _remark;
        protected string _operatorName;
        protected DateTime _date;
        protected string _id;

        // version of firmware
        protected int _fpgaVersion;
        protected string _firmwareVersion;
        //status of instrument
        protected string _status;
        protected string _instrumentType;
        private string _errorMessage;

        [Browsable(false)]
        public LabControl ParentControl
        {
            get { return _parentControl; }
            set { _parentControl = value; }
        }

        
        #endregion

        #region monitoring events


        public event MonitorEventHandler FuncAfterMonitor;

        protected ManualResetEvent MonitorEvent;
        //informatin panel
        protected LabInstrumentPanel _instrumentPanel;

        //debug manager
        protected CDebugManager m_DebugManager;

        [Browsable(false)]
        public LabInstrumentPanel InstrumentPanel
        {
            get { return _instrumentPanel; }
            set { _instrumentPanel = value; }
        }

        #endregion


        #region asynchronous

        //background worker used to stream waveforms
        protected BackgroundWorker _worker;
        #endregion

        #region communication settings;

        [Category("Communication Settings"), Description("Communication Settings"), DisplayName("Parameters")]
        public CommunicationSettings ComSettings
        {
            get { return _comSettings; }
            set { _comSettings = value; }
        }
        #endregion

        protected ReaderWriterLock rwCommunicationLock = new ReaderWriterLock();

        [Browsable(false)]
        public bool BVerbose { get => _bVerbose; set => _bVerbose = value; }
        protected CommunicationSettings _comSettings = new CommunicationSettings();


        private bool _bVerbose = true;

        //common constructor
        public LabInstrument()
        {
            _remark = null;
            _operatorName = null;
            _date = DateTime.Today;

            this.CommonInit();
        }

        /// <summary>
        /// _instrumentPanel must be set before monitoring fires, or this throws before listeners
        /// run.
        /// </summary>
        protected void MonitorEventHappened(object sender, EventArgs args)
        {
            //call panel to update its info;
            this._instrumentPanel.UpdateValues();
            if (FuncAfterMonitor != null)
            {
                FuncAfterMonitor(sender, args);
            }
        }


        // serialization interface for implementing for IFactoryProduct

        #region ISerializable Members
        protected LabInstrument(SerializationInfo info, StreamingContext context) : base(info, context)
        {
            // Restoration reads back the keys GetObjectData writes; names must match exactly.
            _id = (string)info.GetValue("ID", typeof(string));

            _comSettings = (CommunicationSettings)info.GetValue("ComSettings", typeof(CommunicationSettings));

            //restore all observables
            this._currentObservableList = (Dictionary<string, LabObservable>)info.GetValue("currentobservablelist", typeof(Dictionary<string, LabObservable>));

            // CommonInit also runs after deserialization since the constructor above it is skipped
            // there.
            this.CommonInit();
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("ID", _id);
            info.AddValue("currentobservablelist", this._currentObservableList);
            info.AddValue("ComSettings", _comSettings);
        }
        #endregion

        protected virtual void CommonInit()
        {

        }

        public virtual void InitInstrument()
        {

        }


        public void SetLink(ComLink link)
        {
            ActiveLink = link;
        }

        [Browsable(false)]
        public ComLink ActiveLink
        {
            get
            {
                return _comSettings.ActiveLink;
            }
            set
            {
                _comSettings.ActiveLink = value;
            }
        }

        /// <summary>
        /// implement IFactoryProduct
        /// </summary>
        /// <returns></returns>
        public virtual object GetFactoryKey()
        {
            return "labInstrument";
        }

        /// <summary>
        /// getter and setter of the remark
        /// </summary>
        [Category("General"), Description("Remark on the current instrument")]
        public String Remark
        {
            get { return _remark; }
            set { _remark = value; }
        }

        /// <summary>
        /// getter and setter of the operator
        /// </summary>
        [Category("General"), Description("Operator Name")]
        public string OperatorName
        {
            get { return _operatorName; }
            set { _operatorName = value; }
        }

        /// <summary>
        /// getter and setter of the current date
        /// </summary>
        [Category("General"), Description("Instrument start usage date")]
        public DateTime Date
        {
            get { return _date; }
            set { _date = value; }
        }

        /// <summary>
        /// get the fpga version
        /// </summary>
        [Browsable(false)]
        public int FpgaVersion
        {
            get { return _fpgaVersion; }
        }

        /// <summary>
        /// get the firmware version
        /// </summary>
        [Browsable(false)]
        public string FirmwareVersion
        {
            get { return _firmwareVersion; }
        }

        public string GetStatus()
        {
            return _status;
        }

        /// <summary>
        /// This hides object.GetType; calls through an object reference still get the runtime Type.
        /// </summary>
        public string GetType()
        {
            return _instrumentType;
        }

        /// <summary>
        /// error message from instrument
        /// </summary>
        [Browsable(false)]
        public string ErrorMessage
        {
            get { return _errorMessage; }
            set { _errorMessage = value; }
        }


        #region  interface


        public virtual bool PrepareUpdateFirmware(string strFileName)
        {
            return false;
        }

        /// <summary>
        /// get the unique ID of the instrument
        /// </summary>
        [Browsable(false)]
        virtual public string ID { get { return _id; } }

        /// <summary>
        /// get ID of the instrument
        /// </summary>
        /// <returns></returns>
        public string GetID()
        {
            return _id;
        }

        /// <summary>
        /// connect the instrument to the PC
        /// </summary>
        /// <returns></returns>
        public virtual bool Connect()
        {
            return false;
        }

        /// <summary>
        /// disconnect the instrument from the PC
        /// </summary>
        /// <returns></returns>
        public virtual bool Disconnect()
        {
            return false;
        }

        public virtual void Start()
        {

        }

        public virtual void StopJob()
        {

        }

        /// <summary>
        /// update terminal
        /// </summary>
        /// <param name="terminalFormat"></param>
        /// <param name="binaryFormatOutput"></param>
        /// <param name="nBufferSize"></param>
        public virtual void UpdateTerminal(eTerminalFormat terminalFormat, BinaryFormatOutput binaryFormatOutput, int nBufferSize)
        {
            if (m_DebugManager != null)
            {
                m_DebugManager.BHex = (terminalFormat == eTerminalFormat.HEX);
                m_DebugManager.BCompact = (binaryFormatOutput == BinaryFormatOutput.COMPACT);
                m_DebugManager.BNone = (binaryFormatOutput == BinaryFormatOutput.NONE);
                m_DebugManager.nBufferSize = nBufferSize;
            }
            if (this._wnd != null)
            {
                this._wnd.NBufferSize = nBufferSize;
            }
        }

        public virtual void StartTerminal()
        {
            // A closed window is disposed and cannot be shown again, so a new one is made.
            if (this._wnd == null || this._wnd.IsDisposed == true)
            {
                this._wnd = new CTerminalWindow(this);
            }
            this._wnd.SetDebuggerManager(m_DebugManager);
            this._wnd.Show();
        }

        public virtual void StopTerminal()
        {
            if (this._wnd != null && this._wnd.IsDisposed == false)
            {
                this._wnd.Close();
            }
        }

        public virtual List<ObservableInfo> getObservableInfoList()
        {
            return null;
        }

        public virtual void ReloadData() { }

        public virtual bool IsBusy()
        {
            return false;
        }

        public virtual bool IsConnected()
        {
            return false;
        }

        #endregion

        #region custom properties


        /// <summary>
        /// this method user should call before add properties to an individual instrument panel
        /// </summary>
        /// <param name="Value"></param>


        public void Add(CustomProperty Value)
        {
            _propertyList.Add(Value);
        }

        /// <summary>
        /// Removes the first property of that name; the loop ends there, as the list it walks has
        /// changed.
        /// </summary>
        public void Remove(string Name)
        {
            foreach (CustomProperty cp in _propertyList)
            {
                if (cp.Name == Name)
                {
                    _propertyList.Remove(cp);
                    break;
                }
            }
        }
        #endregion

        #region lab observables

        //sample observables
        protected Dictionary<string, LabObservable> _currentObservableList = new Dictionary<string, LabObservable>();

        /// <summary>
        /// sync observable value to instrument
        /// this call is needed when in offline mode;
        /// when there is replaying save instrument data, this call is needed;
        /// </summary>
        /// <param name="name"></param>
        /// <param name="ob"></param>
        public void setDisplayObservable(string name, LabObservable ob)
        {

            // Only names registered beforehand with a non-null value are updated; others are
            // ignored silently. ob must be non-null.
            if (!_currentObservableList.ContainsKey(name) || _currentObservableList[name] == null) return;
            // A clone is stored so later changes to the caller's object do not alter the displayed
            // value.
            _currentObservableList[name] = (LabObservable)ob.Clone();

        }

        /// <summary>
        /// get the display observable registered under the given name;
        /// if none is registered, return null;
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public LabObservable getDisplayObservable(string name)
        {
            if (_currentObservableList.ContainsKey(name))
            {
                return _currentObservableList[name];
            }

            return null;
        }

        protected void RegisterDisplayObservable(string name, LabObservable observable)
        {
            // Dictionary.Add throws if the name is already registered.
            _currentObservableList.Add(name, observable);
        }

        protected void UnregisterDisplayObservable(string name)
        {
            _currentObservableList.Remove(name);
        }

        #endregion

        public virtual LabCalibrationTool GetCalibrationTool()
        {
            return null;
        }


        #region worker operations

        //definition of BackgroundWorker
        protected void InitWorker()
        {
            _worker = new BackgroundWorker();
            _worker.WorkerReportsProgress = true;
            _worker.WorkerSupportsCancellation = true;
            _worker.DoWork += new DoWorkEventHandler(worker_DoWork);
            _worker.ProgressChanged += worker_ProgressChanged;
            _worker.RunWorkerCompleted += worker_RunWorkerCompleted;
        }

        protected virtual void worker_DoWork(object sender, DoWorkEventArgs e)
        { }

        protected virtual void DoWork()
        { }

        protected virtual void worker_RunWorkerCompleted
            (object sender, RunWorkerCompletedEventArgs e)
        { }

        protected virtual void worker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        { }

        private bool _dataStreaming = false;
        [Browsable(false)]
        public bool DataStreaming { get => _dataStreaming; set => _dataStreaming = value; }

        /// <summary>
        /// ask for output
        /// </summary>
        /// <param name="input"></param>
        /// <param name="output"></param>
        /// <param name="timeout"></param>
        /// <returns></returns>
        public virtual bool QueryCommand(string input, ref string output, int timeout = 3000)
        {
            return false;
        }

        /// <summary>
        /// execute an input command
        /// </summary>
        /// <param name="input"></param>
        /// <param name="bErrorQuery"></param>
        /// <param name="delay"></param>
        /// <param name="timeout"></param>
        /// <returns></returns>
        public virtual bool RunCommand(string input, bool bErrorQuery = true, int delay = 0, int timeout = 3000)
        {
            return false;
        }


        //start idle loop
        /// <summary>
        /// start idle. in text base exchange mode, idle output is ignored time to time;
        /// in binary exchange mode, idle output is quit time to time;
        /// </summary>
        public void StartIdleLoop()
        {
            if (_worker == null)
            {
                InitWorker();
            }

            // A busy worker is left running; a second RunWorkerAsync would throw.
            if (!_worker.IsBusy)
            {
                // MonitorEvent must be created by a derived class, usually in CommonInit; Reset
                // lets the loop wait on it until ShutDownWorker sets it.
                MonitorEvent.Reset();
                _worker.RunWorkerAsync();
            }
        }

        /// <summary>
        /// terminate background worker;
        /// </summary>
        public void ShutDownWorker()
        {
            if (_worker != null)
            {
                _worker.CancelAsync();
            }
            // Set wakes a loop blocked on the event so it can see the cancellation request.
            MonitorEvent.Set();

        }

        /// <summary>
        /// stop idle loop;
        /// </summary>
        public void StopIdleLoop()
        {
            ShutDownWorker();
        }


        protected void CommunicationLock()
        {
            // Writer lock with infinite timeout: one thread talks at a time, and the holder may
            // take it again.
            rwCommunicationLock.AcquireWriterLock(-1);
        }

        protected void CommunicationUnlock()
        {
            rwCommunicationLock.ReleaseWriterLock();
        }
        #endregion
    }//end class

    /// <summary>
    /// this class is helpful when you want to define a bounded double attribute
    /// </summary>
    public class RangePropertyDescriptor : PropertyDescriptor
    {
        private PropertyDescriptor basePropertyDescriptor;
        public RangePropertyDescriptor
            (PropertyDescriptor basePropertyDescriptor)
            : base(basePropertyDescriptor)
        {
            this.basePropertyDescriptor = basePropertyDescriptor;
        }

        public override bool IsBrowsable
        {
            get { return basePropertyDescriptor.IsBrowsable; }
        }

        public override bool CanResetValue(object component)
        {
            return basePropertyDescriptor.CanResetValue(component);
        }

        public override Type ComponentType
        {
            get { return basePropertyDescriptor.ComponentType; }
        }

        public override object GetValue(object component)
        {
            return basePropertyDescriptor.GetValue(component);
        }

        public override bool IsReadOnly
        {
            get { return basePropertyDescriptor.IsReadOnly; }
        }

        public override string Name
        {
            get { return basePropertyDescriptor.Name; }
        }

        public override Type PropertyType
        {
            get { return basePropertyDescriptor.PropertyType; }
        }

        public override void ResetValue(object component)
        {
            basePropertyDescriptor.ResetValue(component);
        }

        public override bool ShouldSerializeValue(object component)
        {
            return basePropertyDescriptor.ShouldSerializeValue(component);
        }

        /// <summary>
        /// Values outside any RangeValidationAttribute range are dropped without error; value must
        /// convert to double when such an attribute is present.
        /// </summary>
        public override void SetValue(object component, object value)
        {
            System.Type type = component.GetType();
            System.Reflection.FieldInfo[] fInfo = type.GetFields();
            // GetMember returns an empty array when no member matches, so indexing [0] throws
            // rather than yielding null.
            System.Reflection.MemberInfo[] mInfo = type.GetMember(basePropertyDescriptor.Name);

            bool boolSetValue = true;
            if (mInfo[0] != null)
            {
                //get how many attributes on this member
                foreach (Attribute attr in mInfo[0].GetCustomAttributes(true))
                {
                    if (attr is RangeValidationAttribute) //if the attribute is the range attribute
                    {
                        RangeValidationAttribute range = (RangeValidationAttribute)attr;
                        if (!range.IsInRange(Convert.ToDouble(value)))
                        {
                            boolSetValue = false;
                        }
                    }
                }
            }
            if (boolSetValue)
            {
                PropertyDescriptor pd = TypeDescriptor.GetProperties(component)[basePropertyDescriptor.Name];

                // IsModified is raised only when the value actually changes, and before the new
                // value is written so the comparison sees the old one.
                if (Utils.IsModified(pd.GetValue(component), value))
                {
                    //find out if the component has the property "IsModified"
                    pd = TypeDescriptor.GetProperties(component)["IsModified"];
                    if (pd != null)
                        pd.SetValue(component, true);
                }

                basePropertyDescriptor.SetValue(component, value);
            }
        }
    }

}
