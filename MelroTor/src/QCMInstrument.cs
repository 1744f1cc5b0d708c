/*
 * A LabInstrument for a QCM device reached through a ComLink. Connect opens the link and confirms
 * the device by matching its IDN reply. The idle worker can then poll frequency and resistance
 * every PollingTime seconds, pushing the values to the QCMInstrumentPanel, but only while the
 * parent control is not running a step. GateTime is an index into a table of actual gate values,
 * which step code reads through GateActualTime. Link settings, gate and idle options are
 * serialised, with older saved files that lack the newer keys still loading.
 */
using System;
using System.Text;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using System.ComponentModel;
using System.Net.Sockets;
using System.Threading;
using System.Runtime.Serialization;

using ECUtilLib;
using BelraBex;
using System.Net;

namespace MelroTor
{
    #region Support Class
    /// <summary>
    /// Supplies the three gate choices shown for GateTime, in the same order as _gatetable: index 0
    /// is 100 msec, 1 is 1 sec and 2 is 10 sec.
    /// </summary>
    public class GateRangeConverter: StringRangeConverter
    {
        string[] _tables = { 100.ToString()+" msec",
                             1.ToString()  +" sec",
                             10.ToString() +" sec",
                           };
        public GateRangeConverter()
        {
            foreach (string s in _tables)
            {
                _values.Add(s);
            }
        }

    }

    #endregion



    [Serializable()]
    public class QCMInstrument : LabInstrument
    {

        public QCMInstrument()
        {
        }


        /// <summary>
        /// Key under which this instrument type is created by the factory.
        /// </summary>
        public override object GetFactoryKey()
        {
            return "qcmInstrument";
        }

        
        #region class membership variables

        /// <summary>
        /// Actual gate value, updated only by the GateTime setter.
        /// </summary>
        protected int _gateTimeActualValue;
        private int[] _gatetable = { 100, 1000, 10000 };
        private int _gateTime = 1;
        [DisplayName("Gate Time")]
        [Description("Select gate time")]
        [Category("Instrument Settings")]
        [TypeConverter(typeof(GateRangeConverter))]
        public int GateTime {
            get
            {
                return _gateTime;
            }
            set
            {
                _gateTime = value;
                // Index 2 gives 10000. An index outside 0–2 throws IndexOutOfRangeException, after
                // _gateTime has already been stored.
                _gateTimeActualValue = _gatetable[_gateTime];
            }
        }
        public int GateActualTime
        {
            get
            {
                return _gateTimeActualValue;
            }
        }

        [Category("Idling Settings"),
        Description("Idle Mode")]
        bool _IdleAllowed = false;
        public bool IdleAllowed {
            get {
                return _IdleAllowed;
            }
            set {
                // Changing the flag immediately starts or shuts down idle polling through
                // EnablePolling.
                _IdleAllowed = value;
                EnablePolling(_IdleAllowed);
            }
        }

        [Category("Idling Settings"), Description("Set polling interval")]
        int _PollingTime = 5;
        public int PollingTime
        {
            get
            {
                return _PollingTime;
            }
            set
            {
                _PollingTime = value;
            }
        }


        TreeNode _nodeRoot;

        private LinkType _linkTyp;

        private int _boardID;
        private IPAddress _ip;
        private uint _port;
        #endregion

        public QCMInstrument(LabControl parentControl)
        {
            _parentControl = parentControl;
            _remark = null;
            _operatorName = null;
            _date = DateTime.Today;
            _boardID = 0;
            _ip = new IPAddress(new byte[4] { 127, 0, 0, 1 });
            _port = 1680;
            _nodeRoot = new TreeNode(parentControl.ToString());
            _nodeRoot.ImageIndex = 0;
            _linkTyp = LinkType.EtherNet;
            _comSettings.LinkTyp = _linkTyp;
            _title = "QCM200";
            CommonInit();
        }

        public override void RegisterObservables(LabProject project)
        {
        }


        #region ISerialize Implementation

        /// <summary>
        /// The keys read here must match those written in GetObjectData. _gateTime is assigned
        /// directly, without the setter, so _gateTimeActualValue is not recomputed here.
        /// </summary>
        protected QCMInstrument(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            _nodeRoot = (TreeNode)info.GetValue("nodeRoot", typeof(TreeNode));
            _remark = info.GetString("remark");
            _operatorName = info.GetString("operatorName");
            _date = info.GetDateTime("date");
            _boardID = info.GetInt32("boardID");
            _ip = (IPAddress)info.GetValue("ip", typeof(IPAddress));
            _port = info.GetUInt32("port");
            _linkTyp = (LinkType)info.GetValue("linktyp", typeof(LinkType));
            // Files saved before these settings were kept keep their defaults.
            try
            {
                _gateTime = info.GetInt32("gateTime");
                _IdleAllowed = info.GetBoolean("idleAllowed");
                _PollingTime = info.GetInt32("pollingTime");
            }
            catch (SerializationException)
            {
            }
            //
            // commond initializing
            CommonInit();
        }
        /// <summary>
        /// Runs from both the parent-control and the deserialization constructors. It sets up a
        /// debug manager with a "\r" terminator, a fresh panel, and the MonitorEvent on which the
        /// polling loop waits.
        /// </summary>
        protected override void CommonInit()
        {
            base.CommonInit();
            _instrumentType = "QCM";
            m_DebugManager = new CDebugManager();
            m_DebugManager.Terminator = "\r";

            this._instrumentPanel = new QCMInstrumentPanel();

            this.RegisterObservables(null);
            MonitorEvent = new ManualResetEvent(false);


        }
        protected double Frequency;
        protected double Resistance;
        protected byte Status;

        /// <summary>
        /// Bit masks for the status byte, one per bit from 0x80 down to 0x08.
        /// </summary>
        private class StatusTag
        {
            private static byte RValueBit = 0x80;
            private static byte FValueBit = 0x40;
            private static byte FreqOverRange = 0x20;
            private static byte FreqUnderRange = 0x10;
            private static byte CommError = 0x08;
                
        }



        /// <summary>
        /// The three trailing keys are the ones the deserialization constructor treats as optional.
        /// </summary>
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);

            info.AddValue("nodeRoot", _nodeRoot);
            info.AddValue("remark", _remark);
            info.AddValue("operatorName", _operatorName);
            info.AddValue("date", _date);
            info.AddValue("boardID", _boardID);
            info.AddValue("ip", _ip);
            info.AddValue("port", _port);
            info.AddValue("linktyp", _linkTyp);
            info.AddValue("gateTime", _gateTime);
            info.AddValue("idleAllowed", _IdleAllowed);
            info.AddValue("pollingTime", _PollingTime);
        }

        #endregion


        public override string ToString()
        {
            return "QCMInstrument";
        } 
 
        #region instrument IO methods
 
        /// <summary>
        /// Connect with the instrument, or disconnect if already connected.
        /// Be sure to call ActiveLink.Connect() Before calling this.
        /// </summary>
        /// <returns>true if success, false otherwise</returns>
        public override bool Connect()
        {
            // Acts as a toggle. When the link is already connected it disconnects and drops
            // ActiveLink. Otherwise it connects and must pass CheckInstrument, closing the link on
            // either failure.
            bool boolStatus = false;
            ComLink theLink = null;
            try
            {
                theLink = this.ActiveLink;
                if (theLink == null) return false;
                if (theLink.IsConnected())
                {
                    boolStatus = Disconnect();
                    this.ActiveLink = null;
                }
                else
                {
                    boolStatus = theLink.Connect();
                    if (boolStatus == true)
                    {
                        boolStatus = CheckInstrument();
                        if (!boolStatus) theLink.Close();
                    }
                    else
                    {
                        ErrorMessage = theLink.ErrorMessage;
                        theLink.Close();
                        theLink = null;
                    }
                }
            }
            catch (Exception e1)
            {
                // On an exception after a link was obtained, the active link is closed and cleared
                // before the message is shown.
                if (boolStatus == false && theLink != null)
                {
                    this.ActiveLink.Close();
                    this.ActiveLink = null;
                }
                MessageBox.Show(e1.Message);
                boolStatus = false;
            }

            // Idle polling starts only after a successful connect. After the disconnect branch
            // IsConnected is false, so it does not start then.
            if (boolStatus == true && _IdleAllowed && IsConnected())
                StartIdleLoop();

            return boolStatus;

        }

        /// <summary>
        /// disconnect from the instrument 
        /// </summary>
        /// <returns>true if success, false otherwise</returns>
        public override bool Disconnect()
        {
            // Idle polling is stopped before the link is disconnected. Having no link counts as
            // already disconnected and returns true.
            StopIdleLoop();

            ComLink aLink = this.ActiveLink;
            if (aLink == null) return true;
            
            return (aLink.Disconnect());
        }

        /// <summary>
        /// Checks if the instrument is connected and communication link is open.
        /// </summary>
        /// <returns>true if sucess, false otherwise</returns>
        public override bool IsConnected()
        {
            if (this.ActiveLink == null) return false;
             
            return (this.ActiveLink.IsConnected());
        }

        /// <summary>
        /// Check if the instrument is connected. Checking by getting id
        /// </summary>
        /// <returns>true if success, false otherwise</returns>
        private bool CheckInstrument()
        {
            ComLink aLink;
            StringBuilder strBuilder;
            bool boolStatus;

            try
            {
                aLink = this.ActiveLink;
                if (aLink == null) throw (new Exception("Cannot connect to the remote interface."));

                aLink.DebugManager = m_DebugManager;



                
                // Sends the IDN command and reads reply lines with a 5000 timeout. Lines not
                // matching IDN_STRING are skipped and reading continues; a ReadLine result of 0
                // ends with false, and the matching line is stored in _id.
                aLink.Write(RemoteCommands.IDN, true);

                strBuilder = new StringBuilder();


                int nStatus = 0;
                do
                {
                    nStatus = aLink.ReadLine(ref strBuilder, 5000);
                    if (nStatus==0)
                    {
                        if (this.BVerbose) MessageBox.Show("failed to recognize the instrument");
                        boolStatus = false;
                        return boolStatus;
                    }

                    Regex regex = new Regex(RemoteCommands.IDN_STRING);
                    if (regex.Match(strBuilder.ToString()).Success == true)
                    {
                        _id = strBuilder.ToString();
                        string s = strBuilder.ToString();
                        string[] ss = s.Split(',');
                        break;
                    }
                } while (true);
                boolStatus = true;
            }
            catch (Exception e1)
            {
                if (BVerbose)
                {
                    Utils.Message(e1.Message, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                }
                boolStatus = false;

            }
            return boolStatus;
        }
 
        #endregion

        #region background working functions

        protected override void worker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
			// Refreshes the panel from the values already written into it.
			QCMInstrumentPanel panel = (QCMInstrumentPanel)this._instrumentPanel;
            base._instrumentPanel.UpdateValues();

        }



   
        /// <summary>
        /// Sends the stored gate index, then reads back the instrument's setting. On success it
        /// stores the reply in _gateTime directly, bypassing the setter.
        /// </summary>
        protected void InitInstrument()
        {
            SetGateTime(_gateTime);
            int rTime=0;
            if (QueryGateTime(ref rTime))
            {
                _gateTime = rTime;
            }
        }

        public void SetGateTime(int _t)
        {
            // For example, index 2 sends "P2".
            base.ActiveLink.Write("P" + _t.ToString(), true);
        }
        public bool QueryGateTime(ref int time)
        {
           try
           {
                StringBuilder aBuilder = new StringBuilder();

                 // The reply is parsed with Convert.ToInt16. Any I/O or parse failure returns
                 // false and leaves time unchanged.
                 base.ActiveLink.Write("P?", true);
                 base.ActiveLink.ReadLine(ref aBuilder, 2000);
                   time = Convert.ToInt16(aBuilder.ToString());


                return true;
            }
            catch (Exception e1)
            {
                return false;
            }

        }

        /// <summary>
        /// Polls until cancellation. The link is queried only while the parent control is not
        /// running; otherwise the panel is refreshed with the last values, including the connection
        /// state.
        /// </summary>
        protected override void worker_DoWork(object sender, DoWorkEventArgs e)
        {
            InitInstrument();
            while (!_worker.CancellationPending)
			{



				if (!_parentControl.IsRunning())
				{
					QueryObservables();
				}
                QCMInstrumentPanel _panel = (QCMInstrumentPanel)this._instrumentPanel;
				_panel.IsConnected = IsConnected();
                _panel.Frequency = Frequency;
                _panel.Resistance = Resistance;

				base._instrumentPanel.UpdateValues();
				MonitorEvent.WaitOne(_PollingTime*1000);

			}

			// A final report triggers one last panel refresh through worker_ProgressChanged.
			_worker.ReportProgress(0);
        }

        /// <summary>
        /// Each command gets its own write/read pair with a 2000 timeout. Any failure sets both
        /// values to 0, and the panel is updated either way, which is where QCMStep.Run reads them
        /// from.
        /// </summary>
        public void QueryObservables()
        {
            try
            {
                StringBuilder aBuilder = new StringBuilder();

                //frequency, gate time 
                 base.ActiveLink.Write("F\r", true);
                 base.ActiveLink.ReadLine(ref aBuilder, 2000);
                    Frequency = Convert.ToDouble(aBuilder.ToString(), System.Globalization.CultureInfo.InvariantCulture);

                    aBuilder.Clear();

                    base.ActiveLink.Write("R\r", true);
                    base.ActiveLink.ReadLine(ref aBuilder, 2000);
                    Resistance = Convert.ToDouble(aBuilder.ToString(), System.Globalization.CultureInfo.InvariantCulture);

            }
            catch (Exception e1)
            {
                Frequency = 0;
                Resistance = 0;
           }
            ((QCMInstrumentPanel)_instrumentPanel).Frequency = Frequency;
            ((QCMInstrumentPanel)_instrumentPanel).Resistance = Resistance;
        }
        public void QueryStatus()
        {
             try
            {
                StringBuilder aBuilder = new StringBuilder();

                // The reply must parse as a byte (0–255). A failure leaves Status unchanged.
                base.ActiveLink.Write("B\r", true);
                base.ActiveLink.ReadLine(ref aBuilder, 2000);

                Status = Convert.ToByte(aBuilder.ToString());

            }
             catch (Exception e1)
            {
            }
        }
        protected override void worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Clears any unread replies left on a still-connected link once the polling worker
            // ends.
            ComLink theLink = this.ActiveLink;
            if (theLink != null && theLink.IsConnected())
            {
                theLink.ClearBuffer();
            }

            // Nulling the worker lets EnablePolling treat polling as stopped.
            this._worker.Dispose();
            this._worker = null;
        }



        private void EnablePolling(bool bEnable)
        {
            // Polling starts when enabling without a project, or when the project is idle and the
            // worker is not busy.
            if ( bEnable && (_parentProject == null ||
                 (!_parentProject.IsRunning() && (_worker == null || !_worker.IsBusy))))
            {
                    StartIdleLoop();
            }
            else if (!bEnable)
            {
                // Disabling always shuts the worker down. Enabling while a project runs or the
                // worker is busy does nothing.
                ShutDownWorker();
            }
        }
        #endregion
    }
}
