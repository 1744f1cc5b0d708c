/*
 * Drives a lab analyzer over a communication link and exposes it to lab steps, property grids and
 * a status panel. Connect toggles the link and accepts the device only after an identity reply
 * passes CheckInstrument, which also records the model used later by InitInstrument to choose its
 * command sequence. The setter methods format values into command strings and send them through
 * RunCommand, which holds the communication lock for the whole exchange. A background worker runs
 * InitInstrument and then polls readings every PollingTime seconds while no experiment is running,
 * refreshing the panel. The serialization constructor and GetObjectData must use the same keys,
 * and the restored settings object is reattached to the instrument.
 */
using System;
using System.Text;
using System.Windows.Forms;
using System.Threading;
using System.ComponentModel;
using System.Drawing;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;
using System.Net.Sockets;
using System.Net;
using BelraBex;
using ECUtilLib;


namespace ZenteNia
{
	/// <summary>
	/// The basic command set used to program the SR780.
	/// additional commands are defined inline.
	/// </summary>
	public class RemoteCommands
	{
        public RemoteCommands()
        {
        }

        public static string TERMINATOR = "\r";
        public static string DELIMITER = ";";
        public static string IDN = "*IDN?" + TERMINATOR;
        /// <summary>
        /// Used as a regular-expression pattern in CheckInstrument, so any reply line containing
        /// this text counts as the identity reply.
        /// </summary>
        public static string IDN_STRING = "SR78";
	}

	/// <summary>
	/// Base for lab steps that need this instrument. Subclasses override RunVirtualExperiment for
	/// virtual links and rely on the base Run for real links.
	/// </summary>
	public abstract class SR780Action : LabAtomicStep
	{
		public SR780Action()
		{
			_title = null;
		}

		protected SR780Action(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
		}

		public override void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			base.GetObjectData(info, context);
		}


		/// <summary>
		/// Uses the first matching instrument in the list. It returns false only when none is
		/// present, and true otherwise, whatever Run does.
		/// </summary>
		public override bool GeneralRun(List<LabInstrument> instrumentList, LabControl parentCtl, BackgroundWorker worker, CallBackDelegate callback)
		{
			SR780Instrument instrument = null;

			// make sure we have a valid VI to work with
			foreach (ILabInstrument li in instrumentList)
			{
				if (li is SR780Instrument)
				{
					instrument = (SR780Instrument)li;
					break;
				}
			}
			if (instrument == null)
				return false;
			// A virtual link skips ClearData, so earlier data stays in place for the virtual run.
			if (instrument.ActiveLink is ECVirtualLink)
				RunVirtualExperiment(instrument);
			else
			{
				ClearData();
				this.Run(instrumentList, parentCtl, worker);
			}

			return true;
		}

		public virtual void RunVirtualExperiment(SR780Instrument instrument)
		{
		}
	}

	/// <summary>
	/// A plain value holder: Z, ZR, ZI and Phase are set independently, and nothing here keeps them
	/// consistent.
	/// </summary>
	[Serializable]
	public class SR780DataPoint : LabDataPoint
	{

		private double _time;
		public override double Time
		{
			get { return _time; }
			set { _time = value; }
		}

		double _phase;
		public double Phase
		{
			get { return _phase; }
			set { _phase = value; }
		}

		double _frequency;
		public double Frequency
		{
			get { return _frequency; }
			set { _frequency = value; }
		}

		double _ZR;
		public double ZR
		{
			get { return _ZR; }
			set { _ZR = value; }
		}

		double _ZI;
		public double ZI
		{
			get { return _ZI; }
			set { _ZI = value; }
		}

		double _Z;
		public double Z
		{
			get { return _Z; }
			set { _Z = value; }
		}
	}

	[Serializable]
	public class SR780Instrument : LabInstrument
	{
		//
		// Subclasses
		//
		public enum SR78Type
		{
			/// <summary>
			/// Stays Unknown when the identity reply matches neither model pattern. InitInstrument
			/// then takes its general branch.
			/// </summary>
			Unknown   = 0,
			SR780     = 1,
			SR785     = 2
		}

		public enum FrequencyType { Linear, Logarithmic };

		public enum RepeatMode { Single = 0, Continuous = 1 };

		public enum ChannelCoupling { DC = 0, AC = 1 };

		public enum ONOFF { OFF, ON };

		public enum GroundingMode { FLOAT, GROUND };

		#region Subclasses
		private class StatusTag
		{
			public StatusTag()
			{
			}

			static byte RValueBit = 0x80;
			static byte FValueBit = 0x40;
			static byte FreqOverRange = 0x20;
			static byte FreqUnderRange = 0x10;
			static byte CommError = 0x8;
		}
		#endregion


		/// <summary>
		/// Holds a back reference to the instrument. Every constructor either creates it with this
		/// or reattaches it after deserialization.
		/// </summary>
		SR780InstrumentSettings _instrumentSettings;

		[System.ComponentModel.Description("Instrument Settings")]
		[System.ComponentModel.Category("Instrument Settings")]
		[System.ComponentModel.DisplayName("Parameters")]
		[System.ComponentModel.RefreshProperties(RefreshProperties.All)]
		public SR780InstrumentSettings InstrumentSettings
		{
			get { return _instrumentSettings; }
			set { _instrumentSettings = value; }
		}

		/// <summary>
		/// Set only by CheckInstrument during Connect. Before any connect it stays at the default
		/// Unknown.
		/// </summary>
		SR78Type _sr78Type;

		TreeNode _nodeRoot;
		LinkType _linkTyp;
		int _boardID;
		IPAddress _ip;
		uint _port;

        [System.ComponentModel.Description("Idle Mode")]
        [System.ComponentModel.Category("Idling Settings")]
        bool _IdleAllowed = false;
        /// <summary>
        /// Setting the property starts or stops polling at once through EnablePolling, even if the
        /// value is unchanged. The deserialization constructor writes the field directly, so
        /// restoring an object does not start polling.
        /// </summary>
        public bool IdleAllowed
        {
            get { return _IdleAllowed; }
            set
            {
                _IdleAllowed = value;
                EnablePolling(_IdleAllowed);
            }
        }

        [System.ComponentModel.Description("Set polling interval")]
        [System.ComponentModel.Category("Idling Settings")]
        int _PollingTime = 5;
        /// <summary>
        /// In seconds: the worker waits _PollingTime * 1000 ms between polls, so the default 5
        /// gives 5000 ms. A change takes effect at the next wait.
        /// </summary>
        public int PollingTime
        {
            get { return _PollingTime; }
            set { _PollingTime = value; }
        }


        #region Instrument running state
        /// <summary>
        /// Written by QueryObservables from the worker loop. Both are reset to 0 when a query
        /// fails.
        /// </summary>
        protected double Frequency;
		protected double Resistance;
		protected byte Status;
		#endregion

		#region Constructors

		/// <summary>
		/// Creates only the settings object. The panel, debug manager and MonitorEvent are created
		/// by CommonInit, which the other two constructors call.
		/// </summary>
		public SR780Instrument()
		{
			_instrumentSettings = new SR780InstrumentSettings(this);
		}

		public override object GetFactoryKey()
		{
			return "780Instrument";
		}

		/// commands to instrument
        public void SetSourceAmplitude(double _amplitude)
        {
            // The invariant culture keeps the decimal point, as a comma would split arguments.
            string sTmp = _amplitude.ToString("F3", System.Globalization.CultureInfo.InvariantCulture);
            // Example: 0.5 is sent as "SSAM 0.500\n". The result of RunCommand is not returned to
            // the caller.
            RunCommand("SSAM " + sTmp + "\n");
        }

        public void SetSourceOffset(double _offset)
        {
            // Four decimals here, so -0.01 becomes "SOFF -0.0100\n".
            string sTmp = _offset.ToString("F4", System.Globalization.CultureInfo.InvariantCulture);
            RunCommand("SOFF " + sTmp + "\n");
        }

        public void SetStartFrequency(double start)
        {
            // Example: 1000 becomes "SSTR 2, 1000.000\n". The leading 2 is fixed in all the sweep
            // setters below.
            string sTmp = start.ToString("F3", System.Globalization.CultureInfo.InvariantCulture);
            RunCommand("SSTR 2, " + sTmp + "\n");
        }

        public void SetStopFrequencyStop(double stop)
        {
            string sTmp = stop.ToString("F3", System.Globalization.CultureInfo.InvariantCulture);
            RunCommand("SSTP 2, " + sTmp + "\n");
        }

        public void SetRepeatMode(RepeatMode mode)
        {
            // RepeatMode has explicit values, so Continuous always sends "SRPT 2,1\n".
            int imode = (int)mode;
            RunCommand("SRPT 2," + imode.ToString() + "\n");
        }

        public void SetPointNumber(int _pointNumber)
        {
            // The count is sent as given, with no range check.
            RunCommand("SNPS 2," + _pointNumber.ToString() + "\n");
        }

        public void SetFrequencyType(FrequencyType _fType)
        {
            // FrequencyType has no explicit values: Linear sends 0 and Logarithmic sends 1 by
            // declaration order, so reordering the enum changes the command.
            int iTyp = (int)_fType;
            RunCommand("SSTY 2," + iTyp.ToString() + "\n");
        }

        public void SetChannelCoupling(int nChannel, ChannelCoupling val)
        {
            int iVal = (int)val;

            // The channel number is built into the mnemonic. For example, channel 2 with AC
            // becomes "I2CP 1\n".
            RunCommand("I" + nChannel.ToString() + "CP " + iVal.ToString() + "\n");
        }

        public void SetChannelRange(int nChannel, float val)
        {
            // Converts the value to decibels: 1 gives 0, 10 gives 20 and 0.1 gives -20. A value of
            // 0 yields negative infinity and a negative value yields NaN, and either is still
            // formatted and sent.
            float fVal = (float)(20 * Math.Log10(val));
            RunCommand("I" + nChannel.ToString() + "RG " + fVal.ToString(System.Globalization.CultureInfo.InvariantCulture) + "\n");
        }

        public void SetUserConstant(int val)
        {
            float fValue = 1;
            // Computes 10 to the power val. For example, 3 gives 1000 and sends "USRC 1,1000,0\n",
            // while 0 or any negative value leaves 1.
            for (int i = 0; i < val; ++i)
            {
                fValue *= 10;
            }
            RunCommand("USRC 1," + fValue.ToString(System.Globalization.CultureInfo.InvariantCulture) + ",0\n");
        }

        public void SetChannelFilter(int nChannel, ONOFF val)
        {
            int iVal = (int)val;
            // ONOFF uses declaration order, so OFF sends 0 and ON sends 1.
            RunCommand("I" + nChannel.ToString() + "AF " + iVal.ToString() + "\n");
        }

        public void SetChannelGrounding(int nChannel, GroundingMode val)
        {
            int iVal = (int)val;
            // Example: channel 1 set to GROUND sends "I1GD1\n", with no space before the value.
            RunCommand("I" + nChannel.ToString() + "GD" + iVal.ToString() + "\n");
        }

		/// <summary>
		/// Sets default connection values (local address, port 1680, serial link type) and creates
		/// the settings before CommonInit, so they exist when the panel is built.
		/// </summary>
		public SR780Instrument(LabControl parentControl)
		{
			_parentControl = parentControl;
			_remark = null;
			_operatorName = null;
			_date = DateTime.Today;
			_boardID = 0;
			_ip = new IPAddress(new byte[] { 127, 0, 0, 1 });
			_port = 1680;

			_nodeRoot = new TreeNode(parentControl.ToString());
			_nodeRoot.ImageIndex = 0;
			_linkTyp = LinkType.Serial;
			_comSettings.LinkTyp = _linkTyp;
			_title = "NORRELIX780";
			_instrumentSettings = new SR780InstrumentSettings(this);

			CommonInit();
		}

		public override void RegisterObservables(LabProject project)
		{
		}


		/// <summary>
		/// Keys must match those written in GetObjectData. The settings are bound back to this
		/// instance, marked non-local and re-initialised before CommonInit runs.
		/// </summary>
		protected SR780Instrument(SerializationInfo info, StreamingContext context)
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
			_IdleAllowed = (bool)info.GetValue("idleAllowed", typeof(bool));
			_PollingTime = (int)info.GetValue("pollingTime", typeof(int));

			_instrumentSettings = (SR780InstrumentSettings)info.GetValue("InstrumentSettings", typeof(SR780InstrumentSettings));
			_instrumentSettings.Instrument = this;
			_instrumentSettings.BLocal = false;
			_instrumentSettings.Init();

			CommonInit();
		}


		/// <summary>
		/// Runs after fields are set up in both the parent and deserialization constructors.
		/// MonitorEvent starts unsignalled, so WaitOne in the worker loop waits the full polling
		/// interval unless the event is set.
		/// </summary>
		protected override void CommonInit()
		{
			base.CommonInit();
			_instrumentType = "SR780";
			m_DebugManager = new CDebugManager();
			// Same carriage return as RemoteCommands.TERMINATOR.
			m_DebugManager.Terminator = "\r";

			_instrumentPanel = new SR780InstrumentPanel();
			RegisterObservables(null);
			MonitorEvent = new ManualResetEvent(false);
		}

		/// <summary>
		/// Every key written here is read back by the protected constructor, and a renamed key
		/// breaks loading of saved objects.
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
			info.AddValue("InstrumentSettings", _instrumentSettings);
			info.AddValue("idleAllowed", _IdleAllowed);
			info.AddValue("pollingTime", _PollingTime);
		}
		#endregion

		#region ILabInstrument Members

		public override string ToString()
		{
			return "SR780Instrument";
		}

		/// <summary>
		/// Works as a toggle. If the link is already connected, it disconnects, clears ActiveLink
		/// and returns Disconnect's result. Otherwise it connects and then verifies the identity,
		/// and closes the link if that check fails.
		/// </summary>
		public override bool Connect()
		{
			bool bRtn = false;
			ComLink link = null;
			try
			{

				link = this.ActiveLink;
				if (link == null)
					return false;

				if (link.IsConnected())
				{
					bRtn = Disconnect();
					this.ActiveLink = null;
				}
				else
				{
					bRtn = link.Connect();
					if (bRtn)
					{
						bRtn = CheckInstrument();
						if (!bRtn)
							link.Close();
					}
					else
					{
						// The link's error text is copied before Close, so it is still available
						// to callers.
						ErrorMessage = link.ErrorMessage;
						link.Close();
						link = null;
					}
				}
			}
			catch (Exception e)
			{
				// On an exception before a successful connect, the active link is closed and
				// cleared, so a later Connect starts from no link.
				if (!bRtn && link != null)
				{
					this.ActiveLink.Close();
					this.ActiveLink = null;
				}
				MessageBox.Show(e.Message);
				return false;
			}
			// The idle loop starts only after the identity check passes, so background polling
			// never talks to an unrecognised device, and not after the toggle's disconnect.
			if (bRtn && _IdleAllowed && IsConnected())
			{
				StartIdleLoop();
			}
			return bRtn;
		}

		public override bool Disconnect()
		{
			// Polling is stopped first, so the idle loop is not using the link while it
			// disconnects. A missing link counts as already disconnected.
			StopIdleLoop();
			ComLink link = this.ActiveLink;
			if (link == null)
				return true;
			return link.Disconnect();
		}

		public override bool IsConnected()
		{
			if (this.ActiveLink == null)
				return false;
			return this.ActiveLink.IsConnected();
		}

		/// <summary>
		/// Check to see if this instrument is an actual instance of the SR780 analyzer
		/// </summary>
		/// <returns></returns>
		private bool CheckInstrument()
		{
			try
			{
				ComLink link = this.ActiveLink;
				if (link == null)
					throw new Exception("Cannot connect to the remote interface.");

				// A blank line is sent before the identity query. The loop then discards reply
				// lines until one matches IDN_STRING, and any read that returns nothing within
				// 5000 ms ends the check with false.
				link.DebugManager = m_DebugManager;
				link.Write("\r\n");
				link.Write("*idn?\n");

				StringBuilder sbOutput = new StringBuilder();
				do
				{
					if (link.ReadLine(ref sbOutput, 5000) == 0)
					{
						// error - wrong instrument or no response
						if(BVerbose)
							MessageBox.Show("failed to recognize the instrument");
						return false;
					}
				}
				while (!Regex.Match(sbOutput.ToString(), RemoteCommands.IDN_STRING).Success);

				// Classifies the model by searching the same reply line. A reply matching neither
				// pattern leaves Unknown.
				_sr78Type = SR78Type.Unknown;
				if (Regex.Match(sbOutput.ToString(), "SR780").Success)
					_sr78Type = SR78Type.SR780;
				else if (Regex.Match(sbOutput.ToString(), "SR785").Success)
					_sr78Type = SR78Type.SR785;

				// This model is rejected, so Connect closes the link and returns false.
				if (_sr78Type == SR78Type.SR785)
				{
					MessageBox.Show("SR785 currently is not supported in the software, contact NORRELIX for more details");
					return false;
				}

				// The whole identity reply line is kept as the instrument id.
				_id = sbOutput.ToString();
				string[] fields = sbOutput.ToString().Split(',');

				return true;
			}
			catch (Exception e)
			{
				if(BVerbose)
					Utils.Message(e.Message);
				return false;
			}
		}

		/// <summary>
		/// Runs on the thread that handles ReportProgress, so the panel is refreshed from there.
		/// </summary>
		protected override void worker_ProgressChanged(object sender, ProgressChangedEventArgs e)
		{
			//report current readings to UI
			SR780InstrumentPanel panel = (SR780InstrumentPanel)_instrumentPanel;
			panel.UpdateValues();
		}

		/// <summary>
		/// Resets the device, blocks on a modal progress dialog, and then sends a fixed setup
		/// sequence chosen by the detected model. Unknown uses the second branch.
		/// </summary>
		public override void InitInstrument()
		{
			string returnVal = string.Empty;
			if (_sr78Type == SR78Type.SR785)
			{
				RunCommand("*RST\r");


				ProgressTimerDlg dlg = new ProgressTimerDlg();
				dlg.Text = "SR785 progress";
				dlg.DialogText = "Initializing ...  Please, wait";
				dlg.Interval = 1000;
				dlg.Duration = 10000;
				dlg.ShowDialog();


				// Waits for the reply before sending the setup commands, so they follow the reset
				// and the wait.
				this.QueryCommand("*OPC?\r", ref returnVal);
				// in SR780, sine is not displayed when analyser is busy
				RunCommand("OUTX 1\r");
				RunCommand("MGRP 0, 2\r");
				RunCommand("USRS 1,6, -3, -102,75, -7\r");
				RunCommand("MEAS 0,48\r");
				RunCommand("DISP 0,1\r");
				RunCommand("DFMT 0\r");
				RunCommand("VIEW 0,7\r");
				RunCommand("SRCO 1\r");
				RunCommand("SSAL 0\r");
				RunCommand("SRMP 0\n");
				RunCommand("SARS 2,0\n");
				RunCommand("TMOD 0\n");
			}	
			else
			{
				RunCommand("*RST\r");

				ProgressTimerDlg dlg = new ProgressTimerDlg();
				dlg.Text = "SR780 initialization progress";
				dlg.ShowDialog();


				// in SR780, sine is not displayed when analyser is busy
				RunCommand("OUTX 1\r");
				RunCommand("MGRP 2,2\r");
				RunCommand("USRS 1, 51,-3,-102,76,-7\r");
				RunCommand("MEAS 0,34\r");
				RunCommand("DISP 0,1\r");
				RunCommand("DFMT 0\r");

				RunCommand("VIEW 0,7\n");
				RunCommand("SRCO 1\n");
				RunCommand("SSAL 0\n");
				RunCommand("SRMP 0\n");
				RunCommand("SARS 2,0\n");
				RunCommand("TMOD 0\n");
			}

			// User settings are applied last, so they override the defaults sent above.
			InstrumentSettings.UpdateInstrument(this);
		}

		public void SendSettings()
		{
		}

        /// <summary>
        /// Do some work
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected override void worker_DoWork(object sender, DoWorkEventArgs e)
        {
            // Initialises once per worker run. The loop then repeats until cancellation is
            // requested, and polling is skipped while the parent control reports a running
            // experiment.
            InitInstrument();
            while (_worker.CancellationPending == false)
            {
                //query instrument only when experiment is not running
                if (_parentControl == null || _parentControl.IsRunning() == false)
                    QueryObservables();

                //report current readings to UI
                SR780InstrumentPanel panel = (SR780InstrumentPanel)_instrumentPanel;
                panel.UpdateValues();

                //idle
                MonitorEvent.WaitOne(_PollingTime * 1000);
            }
            // A final progress report, handled by worker_ProgressChanged, refreshes the panel once
            // more after the loop ends.
            _worker.ReportProgress(0);
        }

        /// <summary>
        /// Reads two values in turn, parsing each with the invariant culture. Any failure,
        /// including a parse error on the second reply, sets both values to 0.
        /// </summary>
        public void QueryObservables()
        {
            try
            {

                StringBuilder sbOutput = new StringBuilder();

                //Frequency = reading("F")
                ActiveLink.Write("F\r");
                ActiveLink.ReadLine(ref sbOutput, 2000);
                Frequency = Convert.ToDouble(sbOutput.ToString(), System.Globalization.CultureInfo.InvariantCulture);
                sbOutput.Clear();

                //Resistance = reading("R")
                ActiveLink.Write("R\r");
                ActiveLink.ReadLine(ref sbOutput, 2000);
                Resistance = Convert.ToDouble(sbOutput.ToString(), System.Globalization.CultureInfo.InvariantCulture);
                return;
            }
            catch (Exception)
            {
                Frequency = 0;
                Resistance = 0;
                return;
            }
        }

        /// <summary>
        /// Unlike QueryObservables, a failure here leaves Status unchanged. A reply outside 0 to
        /// 255 throws during conversion and is ignored.
        /// </summary>
        public void QueryStatus()
        {
            try
            {
                StringBuilder sbOutput = new StringBuilder();
                //Status = reading("B")
                ActiveLink.Write("B\r");
                ActiveLink.ReadLine(ref sbOutput, 2000, null);
                Status = Convert.ToByte(sbOutput.ToString());
                return;
            }
            catch (Exception)
            {
                return;
            }
        }

		/// <summary>
		/// Returns 0 both for a real zero reply and when QueryCommand reports failure. It returns
		/// 0xFF when the reply cannot be converted to a byte, such as "300" or text.
		/// </summary>
		public byte QueryEventStatus()
		{
            byte status = 0;
			string sResponse = string.Empty;
            try
            {
                if (QueryCommand("*ESR?\n", ref sResponse))            
                  status = Convert.ToByte(sResponse.ToString());
            }
            catch
            {
                status = 0xFF;
            }
            return status;
		}

		/// <summary>
		/// The buffer is cleared only on a still-connected link. _worker is then nulled, which lets
		/// EnablePolling start a new worker.
		/// </summary>
		protected override void worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			ComLink link = this.ActiveLink;
			if (link != null)
			{
				if (link.IsConnected())
				{
					link.ClearBuffer();
				}
			}
			_worker.Dispose();
			_worker = null;
		}


        #endregion

        private void EnablePolling(bool bEnable)
        {
            // With no parent project polling starts at once. With a project it starts only when
            // the project is idle and the worker is not busy.
            if (bEnable == true && _parentProject == null)
            {
                StartIdleLoop();
            }
            else if (bEnable == true && _parentProject != null && _parentProject.IsRunning() == false && (_worker == null || _worker.IsBusy == false))
            {
                StartIdleLoop();
            }
            else if (!bEnable)
            {
                // Disabling always shuts the worker down, whatever the project state.
                ShutDownWorker();
            }
        }
        #region Communication
        /// <summary>
        /// Run a SCPI command
        /// </summary>
        /// <param name="input">Command</param>
        /// <param name="bErrorQuery">Query the instrument for an error afterwards</param>
        /// <param name="delay">Delay before sending, in milliseconds</param>
        /// <param name="timeout">Reading timeout</param>
        /// <returns>Return true for success or false for failure</returns>
        public override bool RunCommand(string input, bool bErrorQuery = true, int delay = 0, int timeout = 3000)
        {
            // The delay happens before taking the lock, so sleeping does not block other commands.
            if (delay != 0)
                Thread.Sleep(delay);
            // Every return path below releases this lock, including the early returns for a
            // missing link and for a write exception.
            CommunicationLock();
            bool bRtn = true;
            ComLink link;

            try
            {
                link = this.ActiveLink;
                if (link == null || link.IsConnected() == false)
                {
                    this.CommunicationUnlock();
                    return false;
                }

                link.Write(input);
            }
            catch (Exception)
            {
                this.CommunicationUnlock();
                return false;
            }

            // An error query runs only when bErrorQuery is true, which is the default. A nonzero
            // result marks failure and refreshes the panel's error message.
            if (bErrorQuery && QueryError(input) != 0)
            {
                bRtn = false;
                _instrumentPanel.UpdateErrorMessage();
            }

            this.CommunicationUnlock();
            return bRtn;
        }

        /// <summary>
        /// Run a SCPI command and read the response
        /// </summary>
        /// <param name="input">Command</param>
        /// <param name="output">Response</param>
        /// <param name="timeout">Reading timeout</param>
        /// <returns></returns>
        public override bool QueryCommand(string input, ref string output, int timeout = 3000)
        {
            CommunicationLock();
            // Cleared before any early return, so callers see an empty string on failure.
            output = string.Empty;
            bool bRtn = true;
            ComLink link;
            try
            {
                link = this.ActiveLink;
                if (link == null || link.IsConnected() == false)
                {
                    this.CommunicationUnlock();
                    return false;
                }
                StringBuilder sbOutput = new StringBuilder();
                this.ActiveLink.Write(input);
                // Success means at least one character was read within the timeout. A timeout
                // returns false without throwing.
                bRtn = this.ActiveLink.ReadLine(ref sbOutput, timeout) > 0;
                output = sbOutput.ToString();
            }
            catch (Exception)
            {
                this.CommunicationUnlock();
                return false;
            }

            this.CommunicationUnlock();
            return bRtn;
        }

        /// <summary>
        /// Query error from instrument
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        private int QueryError(string input)
        {
            return 0;
        }


        #endregion
    }



	/// <summary>
	/// SR780gateRange = { "100 msec", "1 sec", "10 sec" }
	/// </summary>
	public class GateRangeConverter : StringRangeConverter
	{
		/// <summary>
		/// Each entry is added to the inherited _values list in this order, so the list order
		/// matches the table.
		/// </summary>
		string[] _tables = new string[]
        {
            "100 msec",
            "1 sec",
            "10 sec"
        };

		GateRangeConverter()
		{
			// populate value array
			foreach (string str in _tables)
			{
				_values.Add(str);
			}
		}
	}

	/// <summary>
	/// SR780UserConstant = { "1A/V","100 mA/V","10 mA/V","1 mA/V","100 uA/V","10 uA/V","1 uA/V",
	/// "100 nA/V","10 nA/V","1 nA/V" }
	/// </summary>
    public class UserConstantConverter : StringRangeConverter
    {
        /// <summary>
        /// Returns the shared static array itself, so changing an element alters what every later
        /// converter adds.
        /// </summary>
        public static string[] getTables()
        {            
            return _tables;
        }
        static string[] _tables = new string[]
        { 
            "1A/V",
            "100 mA/V",
            "10 mA/V" ,
            "1 mA/V",
            "100 uA/V",
            "10 uA/V",
            "1 uA/V",
            "100 nA/V",
            "10 nA/V",
            "1 nA/V"
        };

        /// <summary>
        /// Adds all ten table strings in table order.
        /// </summary>
        public UserConstantConverter()
        {
            // populate value array
            this.AddValues(_tables);
        }
    }


    /// <summary>
    /// Summary description for SR780InstrumentPanel.
    /// Provide a informative display on instrument window
    /// </summary>
    public class SR780InstrumentPanel : LabInstrumentPanel
    {
        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        /// <summary>
        /// The only control on the panel.
        /// </summary>
        private System.Windows.Forms.Label label1;

        /// <summary>
        /// Builds the layout in InitializeComponent.
        /// </summary>
        public SR780InstrumentPanel()
        {
            InitializeComponent();
        }




        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose( bool disposing )
        {
            // Designer components are released only on explicit disposal, not during finalization.
            if( disposing )
            {
                if (components != null) 
                {
                    components.Dispose();
                }
            }
            base.Dispose( disposing );
        }

        #region Component Designer generated code
        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.label1 = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(102, 100);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(107, 13);
            this.label1.TabIndex = 0;
            this.label1.Text = "780 Instrument Panel";
            // 
            // ZenteNiaPanel
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.label1);
            this.Name = "ZenteNiaPanel";
            this.Size = new System.Drawing.Size(282, 286);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
        #endregion
    }
}
