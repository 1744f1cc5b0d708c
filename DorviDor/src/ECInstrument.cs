namespace DorviDor
{
	#region Using directives

	using System;
	using System.IO;
	using System.Text;
	using System.Windows.Forms;
	using Microsoft.Win32;
	using System.Threading;
	using System.ComponentModel;
	using System.Resources;
	using System.Collections.Generic;
	using System.Runtime.Serialization;
	using BelraBex;
	#endregion

	#region Observable Definitions
	#endregion
	#region Instrument

	/// <summary>
	/// Represents the methods and properties of the ECInstrument lab thing.
	/// 
	/// Remote IO member variable.
	/// </summary>
	[Serializable]
	public class ECInstrument : LabInstrument
	{
		#region member variables

		private class CalibrationInfo	
		{
			private double _c0;	
			private double _c1;			
			private double _c2 ;
			public double C0
			{
				get
				{
					return _c0;
				}
				set
				{
					_c0 = value;
				}
			}	
			public double C1
			{
				get
				{
					return _c1;
				}
				set
				{
					_c1 = value;
				}
			}	
			public double C2
			{
				get
				{
					return _c2;
				}
				set
				{
					_c2 = value;
				}
			}	
		}

		/// <summary>
		/// Calibration table types
		/// </summary>
		public enum eCalType
		{
			/// <summary>
			/// The numeric values are fixed, so callers that store or pass them as integers stay
			/// valid.
			/// </summary>
			Phase = 0,
			Magnitude = 1,
		}

		// interval in seconds for heart beat signal - prevents PC Timeout
		private const int _heartBeatInterval = 300;

		// array of calibration information for each current range;
		private ECInstrument.CalibrationInfo[] MagCal= new ECInstrument.CalibrationInfo[13];
		/// <summary>
		/// Both tables must hold RangesNumber (13) entries. GetCalValueFromTable indexes them from
		/// 1 and SetCalValueToTable from 0.
		/// </summary>
		private ECInstrument.CalibrationInfo[] PhaseCal = new ECInstrument.CalibrationInfo[13];

		// Heartbeat flag.
		private bool _heartBeat = true;

		// the flag which indicates rtd is installed or not.
		private bool _rtdInstalled;

		// Observables
		// a current observable representing the amount of current being output by the instrument
		private CurrentObservable current = new CurrentObservable(0.0, CurrentUnits.A);
		// a  Voltage observable representing the voltage that is supposed to be being produced by the instrument
		private VoltageObservable voltage = new VoltageObservable(0.0, VoltageUnits.V);
		// a temperature observable representing the temperature read by the instrument
		private TemperatureObservable temperature = new TemperatureObservable(0.0, TemperatureUnits.celcius);
	
		// the number of current ranges for the EC300 system
		private const int RangesNumber = 13;

		// defines to compute the checksum for BDP packets 
		protected const byte 
			FRAMEMARKER    = 0x1F,   		// frame start marker
			SEED           = 0x13;        	// checksum seed 
		// the index of the checksum byte in a BDP header line
		private const int HEADER_CHECKSUM_INDEX = 13;
		// the size of single frame in byte
		private const int FRAME_SIZE_IN_BYTE = 16;
		/// <summary>
		/// the byte length of Footer block
		/// </summary>
		private const int FOOTER_LENGTH_IN_BYTE = 24;
		/// <summary>
		/// the number of frames that will be read at one BDP cycle
		/// </summary>
		private int _nChunks = 512;
		/// <summary>
		/// The byte-array to store the data block from the instrument during BDP
		/// </summary>
		private byte[] bdbuff = null;
		/// <summary>
		/// Byte index to reach to sample A/D voltage in BDP packet 
		/// </summary>
		private const int SADC_BYTE_OFFSET = 4;
		/// <summary>
		/// Byte index to reach to current A/D value in BDP packet 
		/// </summary>
		private const int IADC_BYTE_OFFSET = 8;
		/// <summary>
		/// Byte index to reach to potential A/D value in BDP packet 
		/// </summary>
		private const int EADC_BYTE_OFFSET = 12;
		/// <summary>
		/// a trigger to check for the first received packet after pressing Start.
		/// </summary>
		private bool bFirst = true;
	
		// start time (last time after collecting a datapoint) used in BDP
		long nStartMicroseconds = 0;
		// elapsed time (last time added to the Elapsed) used in BDP
		private long nElapsedMicroseconds = 0;
		// total time (the total time passed up to now) used in BDP
		private long nTotalMicroseconds = 0;

		/// <summary>
		/// a flag that indicates if the BDP is still reading or not
		/// </summary>
		private bool _bStillReadingData = false;
		/// <summary>
		/// the number of remaining data bytes those should be read through BDP
		/// </summary>
		private int _nToRead = 0;
		/// <summary>
		/// Used only by the streaming reader. _nToRead is the figure that drives chunking.
		/// </summary>
		private int _nRead = 0;
		/// <summary>
		/// total data size will be transfered during BDP in byte
		/// </summary>
		private int _nTotalFrameBytes = 0;
		/// <summary>
		/// checksum of BDP
		/// </summary>
		private int _checksum = 0;
		/// <summary>
		/// software averaging counter
		/// </summary>
		private int _samplingSoftwareAverage = 0;
		/// <summary>
		/// sum of voltage for software averaging
		/// </summary>
		private double _voltageAverage = 0.0;
		/// <summary>
		/// sum of current for software averaging
		/// </summary>
		private double _currentAverage = 0.0;
		/// <summary>
		/// Auxiliary voltage figure to show the queried AUX during BDP
		/// </summary>
		private double _SAuxAverage = 0.0;

		/// <summary>
		/// internal flag to terminate BDP
		/// </summary>
		private bool bKill = false;
		/// <summary>
		/// internal flag TRUE if we need to update the RTD Mag and Phase calibration 
		///  values after a firmware update	
		/// </summary>
		private bool _needRTDCal = false;
		/// <summary>
		/// flag to check for burst mode
		/// </summary>
		private bool _burstMode;
		/// <summary>
		/// flag that controls the semantics of NumberOfSamples variable. NO= (period*numSample)
		/// </summary>
		private bool _bEnableAcquireDataOption;
		/// <summary>
		/// internal flag to indicate the start of a generator to prohibit acquirement
		/// </summary>
		private bool _startGenerating = false;
		/// <summary>
		/// flag that indicates that the stop the experiment because work is done.
		/// </summary>
		private bool _experimentDone = false;
	
	
		/// <summary>
		/// Variables that help in the checking for a firmware upgrade impact
		/// </summary>
		private bool _firmwareSupportsBooster = false;

		/// <summary>
		/// error handler used to query the instrument errors
		/// </summary>
		private CErrorHandler m_ErrorHandler = new CErrorHandler();

		/// <summary>
		/// Polling period in seconds. The worker waits this many times 1000 ms between polls, and
		/// the heartbeat check multiplies it by the loop count.
		/// </summary>
		private int _UpdateTimeInterval = 3;
		/// <summary>
		/// Interval between pooling
		/// </summary>
		[DisplayName("Update interval")]
		[RefreshProperties(RefreshProperties.All)]
		[Description("Set time interval for update")]
		[Category("EC Panel")]
		public int UpdateTimeInterval
		{
			get { return _UpdateTimeInterval; }
			set { _UpdateTimeInterval = value; }
		}


		/// <summary>
		/// flag for burst mode
		/// </summary>
		[Browsable(false)]
		public bool BurstMode
		{
			get { return _burstMode; }
			set { _burstMode = value; }
		}

		

		/// <summary>
		/// True if an RTD channel is installed
		/// </summary>
		public bool RtdInstalled
		{
			get
			{
				return _rtdInstalled;
			}
		}

		/// <summary>
		/// Call this to specify that the instrument has been modified.
		/// </summary>
		[Browsable(false)]
		public override bool IsModified
		{
			get
			{
				if (_instrumentSettings != null)
				{
					// _comSettings is read only when _instrumentSettings exists. The setter has no
					// such guard and needs both objects to be present.
					return _isModified || _instrumentSettings.IsModified || _comSettings.IsModified;
				}
				else
					return _isModified;
			}
			set
			{
				_isModified = value;
				_instrumentSettings.IsModified = value;
				_comSettings.IsModified = value;
			}
		}

		public bool NeedRTDCal
		{
			get { return _needRTDCal; }
			set { _needRTDCal = value; }
		}

		[ Browsable ( false ) ] 		
		public short Protocol
		{ 
			// Only protocol 2 yields data. getDataPoints returns null for protocol 1 and for any
			// other value.
			get { return _protocol;	}}

		#region BDP members

		/// <summary>
		/// the BDP protocol
		/// </summary>
		private short _protocol = 2;
		/// <summary>
		/// an internal flag to indicate the starting havey marker , an observable
		/// </summary>
		private bool _bInitialEdgeMarker;
		/// <summary>
		/// a flag to indicate BDP shots.It will arrive as inverted value(because of the NPN circuit) but will be treated
		/// here as shot.
		/// </summary>
		private bool _frequencyToggleBit = true;
	
		/// <summary>
		/// a flag to indicate the relation to the bdp process
		/// </summary>
		[Browsable(false)]
		public bool BInitialEdgeMarker
		{ get { return _bInitialEdgeMarker;	}	}

		/// <summary>
		/// a flag to indicate a toggle bit
		/// </summary>
		[Browsable(false)]
		public bool FrequencyToggleBit
		{
			get { return _frequencyToggleBit; }
		}

		/// <summary>
		/// flag that sais if we are done
		/// </summary>
		[Browsable(false)]
		public bool ExperimentDone
		{ 
			get { return _experimentDone; }
			set { _experimentDone = value; }
		}
		#endregion BDP members

		#region Start/Stop generating related members
		public void Reset()
		{
			// Clears the averaging counter and the generator flags so the next run starts counting
			// frames from zero. The running sums are cleared in Prerun instead.
			_samplingSoftwareAverage = 0;
			_experimentDone = false;
			_startGenerating = false;
		}
		#endregion Start/Stop generating related members

		private ECInstrumentSettings _instrumentSettings;
	
		/// <summary>
		/// Gets/Sets inner observable object of settings
		/// </summary>
		[RefreshProperties(RefreshProperties.All)]
		[Description("Instrument Settings")]
		[DisplayName("Parameters")]
		[Category("Instrument Settings")]
		public ECInstrumentSettings InstrumentSettings
		{
			get { return _instrumentSettings; }
			set { _instrumentSettings = value; }
		}

		#endregion

		#region Constructors
		/// <summary>
		/// Creates a instrument instance
		/// </summary>
		public ECInstrument() : this(null)
		{
		}

		#region Factory
		/// <summary>
		/// index function in the instrument factory 
		/// </summary>
		/// <returns>key for the factory</returns>
		public override Object GetFactoryKey()
		{
			return "ECInstrument";
		}


		#region Calibration
		/// <summary>
		/// Gets a calibration tool.
		/// </summary>
		/// <returns>A calibration tool as specified by the DAC.</returns>
		public override LabCalibrationTool GetCalibrationTool()
		{
			return new EC301CalibrationTool()
			{ Instrument = this };
		}
	
		#endregion Calibration

		#endregion Factory

		#region Construction from zero and from serialization
	
		/// <summary>
		/// The function to initialize the instrument and prepare it to work.
		/// </summary>
		/// <param name="parentControl">A lab control serving as this instrument's parent.</param>
		public ECInstrument(LabControl parentControl) : base()
		{
			// Register the parent control.
			_parentControl = parentControl;
			// A new instrument starts on SHE with 0 V reference potential. The ActiveRE setter is
			// bypassed here, so _rePotential must be built right after.
			_activeRE = "SHE";
			_rePotential = new VoltageObservable(0.0, VoltageUnits.V);	
			_weArea = new AreaObservable(0.0, AreaUnits.sqcm);	
			_title = "EC301";
			RegisterDisplayObservable("I", new CurrentObservable(0.0, CurrentUnits.A)); 
			RegisterDisplayObservable("V", new VoltageObservable(0.0, VoltageUnits.V));  
			_instrumentSettings = new ECInstrumentSettings(this);
			// CommonInit must run last. It builds the panel, the debug manager and the calibration
			// tables, and setting LiveUpdate inside it already calls EnablePolling.
			CommonInit();
		}
		/// <summary>
		/// The common init. function to initialize some internal members.
		/// </summary>
		protected override void CommonInit()
		{
			MonitorEvent = new ManualResetEvent(false);
			// A debug manager that is already present is kept. Only the terminator is reset.
			if (m_DebugManager == null)
				m_DebugManager = new ECUtilLib.CDebugManager();
			m_DebugManager.Terminator = "\r\n";
			LiveUpdate = false;

			if (_instrumentPanel == null)
			{
				_instrumentPanel = new ECInstrumentPanel();
				_instrumentPanel.Instrument = this;
			}
			_instrumentType = "EC310";		
			_startGenerating = false;

			// Every range slot gets an empty coefficient set, so table reads and writes never meet
			// null for indexes 0 to 12.
			for (int k = 0; k < RangesNumber; k++)
			{
				PhaseCal[k] = new ECInstrument.CalibrationInfo();
				MagCal[k] = new ECInstrument.CalibrationInfo();
			}
		}
		#endregion Construction and serialization

		#region Serialization
		/// <summary>
		/// The function to deserialize the instrument.
		/// </summary>
		/// <param name="info"></param>
		/// <param name="context"></param>
		protected ECInstrument(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
			_remark = info.GetString("remark");
			_operatorName = info.GetString("operatorName");
			_date = info.GetDateTime("date");
			_activeRE = info.GetString("activeRE");
			_weArea = (AreaObservable)info.GetValue("weArea", typeof(AreaObservable));
			_rePotential = (VoltageObservable)info.GetValue("rePotential", typeof(VoltageObservable));
			_instrumentSettings = (ECInstrumentSettings)info.GetValue("InstrumentSettings", typeof(ECInstrumentSettings));
			// Deserialized settings must be pointed back at this instance and initialized before
			// CommonInit uses them.
			_instrumentSettings.Instrument = this;
			_instrumentSettings.Init();
			CommonInit();
		}
	
		/// <summary>
		/// Function to serialize the instrument when saving the project.
		/// </summary>
		/// <param name="info"></param>
		/// <param name="context"></param>
		public override void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			// The keys written here must match the names read in the serialization constructor, or
			// saved projects no longer load.
			base.GetObjectData(info, context);
			info.AddValue("remark", _remark);
			info.AddValue("operatorName", _operatorName);
			info.AddValue("date", _date);
			info.AddValue("activeRE", _activeRE);
			info.AddValue("weArea", _weArea);
			info.AddValue("rePotential", _rePotential);
			info.AddValue("InstrumentSettings", _instrumentSettings);
		}
	
		#endregion Serialization

		#endregion Constructors

		#region Global Commands
		/// <summary>
		/// Prints a string representation of the instrument.
		/// </summary>
		/// <returns>The string representation of the instrument.</returns>
		public override string ToString()
		{
			return "ECInstrument";
		}
		#endregion

		#region Class specific properties

		private bool _ReadFromFrontPanel = true;
		/// <summary>
		/// Read settings
		/// </summary>
		[Category("\tGeneral")]
		[DisplayName("Read Front Panel Settings")]
		[Description("Read the instrument settings with front panel after connecting to the instrument (Yes, No)")]
		public bool ReadFromFrontPanel
		{
			get { return _ReadFromFrontPanel; }
			set { _ReadFromFrontPanel = value; }
		}
		/// <summary>
		/// Sets polling state
		/// </summary>
		[Category("EC Panel")] 
		[RefreshProperties(RefreshProperties.All)] 
		[DisplayName("Live Update"), Description("Enable live update of instrument settings")] 
		public bool LiveUpdate
		{
			get { return  _LiveUpdate;  }
			set
			{
				_LiveUpdate = value;
				EnablePolling(_LiveUpdate);
			}
		}
		private bool _LiveUpdate;


	
		#endregion Class specific properties

		#region NEVER TAG THE ID
		/// <summary>
		/// The ID property. Holds our ID string.
		/// </summary>
		[Category("General")]
		[Browsable(true)]
		[Description("ID of the instrument")]
		[RefreshProperties(RefreshProperties.All)]
		[DisplayName("ID")]
		public override string ID
		{
			get
			{
				return _id;
			}
		}
		#endregion

		#region EC Parameters property
	
		#region RE Potential member
		private VoltageObservable _rePotential ;
		/// <summary>
		/// Gets/Sets the active reference electrode.
		/// </summary>
		[Category("EC Parameters")]
		[Description("Active reference electrode")]	
		[TypeConverter(typeof(REConverter))]
		public string ActiveRE
		{
			get { return _activeRE;	}
			set { _activeRE = value;

			// Each potential is in volts against SHE. A name not in this list leaves the previous
			// potential unchanged.
			switch (value)
			{
				case "SHE": _rePotential.Value = 0.0;
					break;
				case "SCE": _rePotential.Value = 0.241;
					break;
				case "Ag/AgCl/KCl(satured)": _rePotential.Value = 0.197;
					break;
			}
			}
			
		}

		private string _activeRE ;
		
		/// <summary>
		/// Gets the potential of the active reference electrode
		/// </summary>
		[Category("EC Parameters")]
		[Description("Active reference electrode potential")]	
		[ReadOnly(true)]
		public VoltageObservable REPotential
		{
			get { return _rePotential; }
		}
		#endregion RE Potential member

		#region WE area member
		private AreaObservable _weArea;
		/// <summary>
		/// Gets/Sets the area of the working electrode.
		/// </summary>
		[Description("Area of the working electrode")]
		[Category("EC Parameters")]
		public AreaObservable WEArea
		{
			get { return _weArea; }
			set { 
				_weArea = value;
			}	
			
		}
		#endregion WE area member

		#endregion EC Parameters property
	
	    #region Title property
		/// <summary>
		/// A property sheet visible title
		/// </summary>
		[Category("General")]
		[Description ("Title of the project")]
		public string Title
		{
			get 
			{
				return _title; 
			}
			set 
			{
				_title = value; 
			}
				
		}
		#endregion Title property

        #region Name property


        #endregion Name property
		#region Worker Methods
		/// <summary>
		/// Is the instrument doing stuff?
		/// </summary>
		/// <returns>True if instrument is doing stuff, false otherwise.</returns>
		public override bool IsBusy()
		{
			if (_worker != null && _worker.IsBusy)
			{
				return true;
			}
			else
			{
				return false;
			}

		}
		#endregion

		#region GPIB Methods
		/// <summary>
		/// Is the instrument connected?
		/// </summary>
		/// <returns>True if connected, false otherwise.</returns>
		public override bool IsConnected()
		{
			if (ActiveLink == null)
			{
				return false;
			}
			else
			{
				return ActiveLink.IsConnected();
			}
		}
		/// <summary>
		/// Function to Stop doing the stuff we should be doing.
		/// </summary>
		public override void StopJob()
		{
			// This only asks for cancellation. worker_DoWork leaves its loop after its current
			// wait, which can take up to UpdateTimeInterval seconds.
			if (_worker != null && _worker.IsBusy)
			{
				// Cancel asynchronous processing.
				_worker.CancelAsync();
			}
		}
		#endregion
	
		#region Helper functions
		/// <summary>
		/// checks ID of instrument
		/// </summary>
		/// <param name="id"></param>
		/// <returns></returns>
		private bool QueryID(ref string id)
		{
			id = String.Empty;
			ComLink link = ActiveLink;
			if (link == null)
				throw new Exception("Cannot connect to the remote interface.");
		
			// Lines are read until one matches the ID pattern, so earlier output left in the link
			// is skipped. A 4 s read that returns nothing ends the search with false.
			link.Write(RemoteCommands.IDN, true);
			StringBuilder stringRead = new StringBuilder();
			int bytesRead = 0;
			do
			{
				bytesRead = link.ReadLine(ref stringRead, 4000);
				if (bytesRead == 0)
					return false;
			} while (!System.Text.RegularExpressions.Regex.Match
				(stringRead.ToString(), RemoteCommands.IDN_STRING).Success);
			id = stringRead.ToString();
			return true;
		}

		/// <summary>
		///  Gets FPGA version
		/// </summary>
		/// <param name="fpgaVersion"></param>
		/// <returns></returns>
		private bool QueryFpgaVersion(out Int32 fpgaVersion)
		{
			String response = string.Empty;
			fpgaVersion = 0;
		
			ComLink link = ActiveLink;
			if (link == null)
				throw new Exception("Cannot connect to the remote interface.");
		
			if (!QueryCommand(RemoteCommands.FPGARV, ref response, 3000))
				return false;
			else 
			{
				// A reply that is not a plain integer counts as a failed query and leaves
				// fpgaVersion at 0.
				if (Int32.TryParse(response, out fpgaVersion))
					return true;
				else
					return false;
			}
		}

		

		/// <summary>
		///  Queries bdp. the protocol group that is being streamed from the instrument. This is an undocumented 
		///  call used for software development of the EC300 system.
		/// </summary>
		/// <param name="protocol"></param>
		/// <returns></returns>
		private bool QueryProtocol(ref Int16 protocol)
		{
			String response = string.Empty;
			if (!QueryCommand(RemoteCommands.GETBDP, ref response, 3000))
				return false;
			else
			{				
				try
				{
					protocol = Convert.ToInt16(response);
				}
				catch (Exception)
				{
					return false;
				}
				return true;	
			}
		}

		/// <summary>
		///  Gets averaging
		/// </summary>
		/// <param name="nAveraging"></param>
		/// <returns></returns>
		public bool GetAveraging(out int nAveraging)
		{
			string sCommand = "avgexp? " + RemoteCommands.TERMINATOR;
			String response = string.Empty;
			nAveraging = 0;
			// A failed query still tries to parse. The parse failure then forces false, and
			// nAveraging stays 0.
			bool bReturn = QueryCommand(sCommand, ref response, 3000);
			try
			{
				nAveraging = Convert.ToInt32(response);
			}
			catch (Exception)
			{
				bReturn = false;
			}	
			return bReturn;
		}
		
		/// <summary>
		/// Queries the instrument for information.
		/// </summary>
		/// <param name="input">The query string.</param>
		/// <param name="output">The string to hold the query response.</param>
		/// <param name="timeout">Timeout in milliseconds.</param>
		/// <returns>True if query was a success, false otherwise.</returns>
		public override bool QueryCommand(string input, ref string output, int timeout = 3000)
		{
			// Every exit path below must call CommunicationUnlock exactly once. Each early return
			// unlocks before leaving.
			CommunicationLock();
			try
			{
				ComLink link = ActiveLink;
				// A virtual link never answers queries, so callers see false and keep their
				// current settings.
				if (link == null || link is ECVirtualLink)
				{
					CommunicationUnlock();
					return false;
				}

				link.Write(input, true);

				StringBuilder stringRead = new StringBuilder();
				int bytesRead = link.ReadLine(ref stringRead, timeout);
				if (bytesRead == 0)
				{
					CommunicationUnlock();
					return false;
				}
				output = stringRead.ToString();
			}
			catch (System.Exception)
			{
				CommunicationUnlock();
				return false;
			}
			CommunicationUnlock();
			return true;
		}

		/// <summary>
		/// Functions that sends commands to the instrument.
		/// </summary>
		/// <param name="input">The command to send.</param>
		/// <param name="bErrorQuery">Boolean whether errors should be reported.</param>
		/// <param name="delay">Delay time.</param>
		/// <param name="timeout">Timeout in milliseconds.</param>
		/// <returns>True if command was a success, false otherwise.</returns>
		public override bool RunCommand(string input, bool bErrorQuery = true, int delay = 0, int timeout = 3000)
		{
			// The optional delay runs while the lock is held, so no other command can reach the
			// instrument during the pause.
			CommunicationLock();
			if (delay > 0)
			{
				Thread.Sleep(delay);
			}
			bool ret = true;
			try
			{
				ComLink link = ActiveLink;
				if (link == null || link.IsConnected() == false)
				{
					CommunicationUnlock();
					return false;
				}
				link.Write(input, true);
			}
			catch (System.Exception)
			{
				CommunicationUnlock();
				return false;
			}
			// The error query runs before unlocking, so the error read belongs to this command and
			// not to one from another thread.
			if (bErrorQuery)
			{
				if (QueryError(input) != 0)
				{
					ret = false;
					_instrumentPanel.UpdateErrorMessage();
				}
			}
			CommunicationUnlock();
			return ret;
		}


		/// <summary>
		/// This function helps you to use any commands with integer values.
		/// </summary>
		/// <param name="query">the query</param>
		/// <param name="value">return value</param>
		/// <param name="timeout">how long should communication take</param>
		/// <returns>True if query was a success, false otherwise.</returns>
		public bool HelperQueryState(string query, out int value, int timeout = 3000)
		{
			value = 0;
			String response=string.Empty ;
			bool bReturn = true;
			try
			{
				bReturn = QueryCommand(query, ref response, timeout);
				// The value is parsed only after a successful query. A reply that does not parse
				// is reported as false through the catch.
				if (bReturn)
					value = Int32.Parse(response);
			}
			catch (System.Exception)
			{
				return false;
			}
		
			return bReturn;
		}
		/// <summary>
		/// This function helps you to use any commands with float values.
		/// </summary>
		/// <param name="query">the query</param>
		/// <param name="value">return value</param>
		/// <returns>True if query was a success, false otherwise.</returns>
		public bool HelperQueryState(string query, out float value)
		{
			value = 0f;
			String response = string.Empty;
			bool bReturn = true;
			try
			{
				bReturn = QueryCommand(query, ref response, 3000);
				if (bReturn)
					value = float.Parse(response, System.Globalization.CultureInfo.InvariantCulture);
			}
			catch (System.Exception)
			{
				return false;
			}
			return bReturn;
		}	

		#endregion Helper functions

		#region Connect() and Disconnect() methods
		/// <summary>
		/// This function checks instrument for existence and  it's data
		/// </summary>
		/// <returns></returns>
		private bool CheckInstrument()
		{
			try
			{
				// Bytes left over from an earlier session are drained first, so the ID reply is
				// not mixed with old data.
				ClearBuffer();
				ComLink link = ActiveLink;
				if (link == null)
					throw new Exception("Cannot connect to the remote interface.");
			
				// Obtain ID string from the instrument.
				string id = string.Empty;
				if (!QueryID(ref id))
				{
					if (BVerbose)
						MessageBox.Show("failed to recognize the instrument");
					return false;
				}
			
				// Obtain the FPGA version from the instrument
				Int32 fpgaVersion = 0;
				if (!QueryFpgaVersion(out fpgaVersion))
				{
					if (BVerbose)
						MessageBox.Show("failed to obtain FPGA version");
					return false;
				}
				_fpgaVersion = fpgaVersion;
			
				// Parse the ID string.
				string [] ss = id.Split(new char[] { ',' });
				// Set the model number.
				_id = id;
				// The last comma-separated field of the ID is taken as the firmware version. It is
				// compared as a string against the booster-support setting, so the ordering is
				// ordinal text order and not numeric order.
				_firmwareVersion = ss[ss.Length - 1];
				// Check if the firmware version supports the booster hardware
				if (ss[ss.Length - 1].CompareTo(DorviDor.Properties.Settings.Default.FirmwareVersion_BoosterSupport) >= 0)
				{
					_firmwareSupportsBooster = true;
				}
				else
				{
					_firmwareSupportsBooster = false;
				}
				// Set the diagnostic and verbose state.
				// Set diagnostic and verbose mode. 
				link.Write(RemoteCommands.DIAGMD(1), true);
				// These two commands are written without reading a reply or checking for errors.
				link.Write(RemoteCommands.VERBMD(0), true);
				return true;
			}
			catch (Exception ex)
			{
				if (BVerbose)
					ECUtilLib.Utils.Message(ex.Message, MessageBoxButtons.OK, MessageBoxIcon.Information);
				return false;     
			}
		}

		/// <summary>
		/// Wrapper around the ComLink connect and a disconnect function.
		/// </summary>
		/// <returns>True if connect or disconnect was a success, false otherwise.</returns>
		public override bool Connect()
		{
			bool bConnected = false;
		
			ComLink link = null;
			// Connect talks alone: the idle poll waits for the link until the settings are read.
			CommunicationLock();
			try
			{
				link = ActiveLink;
				if (link == null)
					return false;

				// Connect toggles the state. On an open link it disconnects and drops ActiveLink,
				// and the return value is the result of the disconnect.
				if (link.IsConnected())
				{
					bConnected = link.Disconnect();
					ActiveLink = null;
				}
				else 
				{

					bConnected = link.Connect();
				
					if (bConnected)
					{
						link.DebugManager = m_DebugManager;
						link.StopCaching();
						bConnected = CheckInstrument();
						if (!bConnected)
						{
							link.Close();
							return false;
						}
					
						// The instrument must be registered with the communications class so we can
						// halt measurements in the event of an SRQ.
						link.Instrument = this;
						link.Instrument.DataStreaming = false;
						_instrumentPanel.UpdateValues();
						// The settings are read (or sent) before they go live, so no setter sends
						// the program's old values first.
						InitInstrument();
						InstrumentSettings.BLocal = false;
						link.FuncAfterMonitor += new MonitorEventHandler(MonitorEventHappened);
					}
					else
					{
						String strMessg = "\r\nTry to change the communication settings, right click on the selected instrument\r\nand choose the \"Comm Settings\"";
						MessageBox.Show(link.ErrorMessage + strMessg);
                        link.Close();
                        link = null;
					}
				}
			}
			catch (Exception e)
			{
				InstrumentSettings.BLocal = true;
				if (!bConnected && link != null)
				{
					ActiveLink.Close();
					ActiveLink = null;
				}
				MessageBox.Show(e.Message);
				return false;
			}
			finally
			{
				CommunicationUnlock();
			}

			if (bConnected)
				StartIdleLoop();

			return bConnected;
		}

		/// <summary>
		/// A wrapper around the disconnect function.
		/// </summary>
		/// <returns>True if disonnect was a success, false otherwise.</returns>
		public override bool Disconnect()
		{
			StopIdleLoop();
			ComLink link = ActiveLink;
			if (link == null)
			{
				return true;
			}

			// The same handler that Connect attached is removed here, so repeated connects do not
			// stack monitor callbacks.
			link.FuncAfterMonitor -= new MonitorEventHandler(MonitorEventHappened);
			bool ret = link.Disconnect();
			_instrumentPanel.UpdateValues();
			InstrumentSettings.BLocal = true;
		
			return ret;
		}
		#endregion

		#region Worker Methods
		/// <summary>
		/// function that occurs when worker progress is changed
		/// </summary>
		/// <param name="sender">sender</param>
		/// <param name="e">input paramets</param>
		protected override void worker_ProgressChanged(object sender, ProgressChangedEventArgs e)
		{
			ECInstrumentPanel ec = (ECInstrumentPanel)_instrumentPanel;
			ec.IsConnected = false;
			_instrumentPanel.UpdateValues();
		}
		/// <summary>
		///  function for worker that call ed when something changes
		/// </summary>
		/// <param name="sender">sender</param>
		/// <param name="e">input paramets</param>
		protected override void worker_DoWork(object sender, DoWorkEventArgs e)
		{
			bKill = false;
			int counter = 0;
			// Observables and settings are queried only while no experiment runs. This keeps the
			// streamed binary data from being mixed with query replies.
			while (!_worker.CancellationPending)
			{
				// It is safe to cancel if experiment is not running
				// Make sure as well that this call doesn't override any BDP
				if ((_parentControl == null || !_parentControl.IsRunning()) && IsConnected() && _LiveUpdate)
				{
					// Update Observables values
					QueryObservables();
					// Update as well the instrumentSettings
					QuerySettings();
				}

				// Update panel
				if (_LiveUpdate)
				{
					ECInstrumentPanel ec = (ECInstrumentPanel)_instrumentPanel;
					ec.IsConnected = IsConnected();
					ec.Current = current;
					ec.Voltage = voltage;
					ec.Temperature = temperature;
					_instrumentPanel.UpdateValues();
				}
				
				// The monitor event can end the wait early. Otherwise the loop runs once per
				// UpdateTimeInterval seconds.
				MonitorEvent.WaitOne(_UpdateTimeInterval * 1000);
				counter++;
				// if instrument is in LiveUpdate mode then it uses queries for pooling
				if (_LiveUpdate == false && _heartBeatInterval < UpdateTimeInterval * counter)
				{
					counter = 0;
					SendHeartBeat();
				}
			}
			// This reports progress once, after the loop ends. The handler marks the panel as
			// disconnected.
			_worker.ReportProgress(0);
		}
		#region Query Observables

		/// <summary>
		/// Queries the observable values from the instrument.
		/// </summary>
		public void QueryObservables()
		{
			float fVal = 0.0f;

			if (QueryVoltage(out fVal))
				voltage.Value = (double)fVal;

			if (QueryCurrent(out fVal))
				current.Value = (double)fVal;

			int iRTD = 0;
			if ( QueryAnyRTD( out iRTD ) )
			{
				// Temperature is read only when the instrument reports exactly 1 RTD flag. For any
				// other reply the temperature observable keeps its last value.
				_rtdInstalled = ( iRTD == 1 );
				if (_rtdInstalled)
				{
					if (QueryTemperature(out fVal))
					temperature.Value = (double)fVal;
				}
			}
		}

		/// <summary>
		/// Queries possible voltage from the instrument.
		/// </summary>
		/// <param name="res">A float representing the voltage retrieved from the instrument.</param>
		/// <returns>True if query was a success, false otherwise.</returns>
		public bool QueryVoltage(out float res)
		{
			res = 0;

			string ret = string.Empty;
			if (!QueryCommand(RemoteCommands.MakeQuery(RemoteCommands.VLEVEL, "\r\n"), 
															ref ret, 3000))
			{
				return false;
			}
			return float.TryParse(ret, out res);
		}
		/// <summary>
		/// Queries possible current from the instrument.
		/// </summary>
		/// <param name="res">A float representing the curren retrieved from the instrument.</param>
		/// <returns>True if query was a success, false otherwise.</returns>
		public bool QueryCurrent(out float res)
		{
			res = 0;
			string ret = string.Empty;
			if (!QueryCommand(RemoteCommands.MakeQuery(RemoteCommands.ILEVEL, "\r\n"), 
															ref ret, 3000))
			{
				return false;
			}
			return float.TryParse(ret, out res);
		}
		/// <summary>
		/// Queries possible temperature from the instrument.
		/// </summary>
		/// <param name="res">A float representing the temperature retrieved from the instrument.</param>
		/// <returns>True if query was a success, false otherwise.</returns>
		public bool QueryTemperature(out float res)
		{
			res = 0;
			string ret = string.Empty;
			if (!QueryCommand(RemoteCommands.MakeQuery(RemoteCommands.GETRTD, "\r\n"), ref ret, 3000))
			{
				return false;
			}
			return float.TryParse(ret, out res);
		}

		/// <summary>
		/// Queries if there any rtd channel is installed , which helps to define
		/// whether we need to dsiplay the temperature or not.
		/// </summary>
		/// <param name="res"></param>
		/// <returns></returns>
		public bool QueryAnyRTD(out int res)
		{
			bool bReturn = false;
			res = 0;
			string ret = string.Empty;
			if (!QueryCommand(RemoteCommands.MakeQuery(RemoteCommands.ANYRTD, "\r\n"), ref ret, 3000))
			{
				return false;
			}
			bReturn = int.TryParse(ret, out res);
			return bReturn;
		}
		#endregion Query Observables
		/// <summary>
		/// Query all settings from instrument and output to panels
		/// </summary>
		public void QuerySettings()
		{		
				QueryBooster();
				QueryEACDRange();
				QueryEADCFilterType();
				QueryIADCFilterType();
				QueryRotator();
				
				QueryAutoRange();
				QueryIVRange();

				QueryECMode();
				QueryBandwidth();

				QueryCEL();
				QueryCELVoltage();
				QueryBiasRejection();
				QueryExternalInputMode();

				QueryIRCompensation();
				QueryIRType();

				// current interrupt
				if (InstrumentSettings.IRCompensationSettings.IRType == 0)
				{
					QueryCIPeriod();
					QueryCIOpenTime();
					QueryCIOpenDelay();
					QueryCIClosedDelay();
					QueryCICorr();
				}
				else
					QueryPFBack();
				QueryError();
		}

		protected override void worker_RunWorkerCompleted(
			object sender, RunWorkerCompletedEventArgs e)
		{
			ComLink link = ActiveLink;
			if (link != null)
			{
				if (link.IsConnected())
				{
					// Pending bytes are cleared only on a live link, so the next session does not
					// read stale replies.
					link.ClearBuffer();
				}
			}
			_worker.Dispose();
			_worker = null;
		}
		#endregion Worker methods

		#region DC Methods

		/// <summary>
		/// Adds a data point
		/// </summary>
		/// <param name="dataPoint"></param>
		/// <param name="tag"></param>
		public void AddData(LabDataPoint dataPoint, String tag)
		{
			// nothing to do -- this is a sink.
		}
		#endregion DC Methods

		#region Overrides
		/// <summary>
		/// So far there is no start
		/// </summary>
		public override void Start()
		{
		}

		/// <summary>
		/// Updates a property in the property tab visible to the user.
		/// </summary>
		public void UpdateGrid()
		{
			if (Grid != null) 
			{
				if (Grid.SelectedObject == this) 
				{   
					Grid.Refresh();
				}
			}
		}
		/// <summary>
		/// So far we don't need to implement it.....
		/// </summary>
		/// <returns></returns>
		public override List<ObservableInfo> getObservableInfoList()
		{
			List<ObservableInfo> m = new List<ObservableInfo>();
			for (int k = 0; k < _labactions.Count; k++)
			{
				_labactions[k].getObservableInfoList();
			}
			return null;
		}
		/// <summary>
		/// So far we don't need to implement it
		/// </summary>
		public override void ReloadData()
		{	
		}

		/// <summary>
		/// A function to control the polling
		/// </summary>
		/// <param name="bEnable"></param>
		private void EnablePolling(bool bEnable)
		{
			// The && binds before the ||. Polling starts when it is enabled and no project exists,
			// or when a project exists that is idle with an idle worker. In the second case it
			// starts whatever bEnable is.
			if (bEnable && _parentProject == null || 
				(_parentProject != null && !_parentProject.IsRunning() && (_worker == null || !_worker.IsBusy)))
			{ StartIdleLoop();	 }
		}
		#endregion

		#region Load FW
		/// <summary>
		/// The function to prepare the update process
		/// </summary>
		/// <param name="strFileName"></param>
		/// <returns></returns>
		public override bool PrepareUpdateFirmware(string strFileName)
		{
			if(!IsConnected())
			{  
				MessageBox.Show("Connect to instrument!");
				return false; 
			}
			// Disable polling during this sensitive process. then we can call it back.
			LiveUpdate = false;

			//Double check if we can recognize the instrument with the ID query
			string id = string.Empty;
			if (!QueryID(ref id))
			{
				MessageBox.Show("Failed to recognize instrument, please try again ..");
				return false; 
			}
			// Ok, everything is alright , let see if we can get firmware version from this EC300
			string [] ss = id.Split(new char [] {','});
			string confirmText = string.Empty;
			// The last comma field of the ID is the installed release. It is compared as text with
			// the last field of the file's version line.
			string curReleaseNote = ss[ss.Length - 1];
			
			string newVersion = string.Empty;
			UInt16		protocol = 0;
			UInt16		checksum = 0;
			int			nDataSize = 0;
			// get firmware version, protocol and checksum from the file
			if (!CheckFileIntegrity(strFileName, ref newVersion, out protocol, out checksum, out nDataSize))
			{
				MessageBox.Show("File is corrupted");
				return false;
			}
			// Parse current version
			ss = newVersion.Split(new char[] { ',' });
			string newReleaseNote = ss[ss.Length - 1];
			if (curReleaseNote.CompareTo(newReleaseNote) == 0)
			{
				confirmText = string.Format("This firmware version {0} is already installed, do you want to reinstall?", curReleaseNote);
			}
			else
			{
				confirmText = string.Format("You are about to replace firmware version {0} with \r\n firmware version {1}.",
				curReleaseNote, newReleaseNote);
			}
		
			if (DialogResult.Cancel == MessageBox.Show(confirmText, "warning!", MessageBoxButtons.OKCancel))
			{
				return false; 
			}

			// Check if we need to recalibrate the RTD
			ss = curReleaseNote.Split(new char[] { '.' });
			// Only the part before the first dot is parsed. Moving from a major release below 2 to
			// 2 or above sets _needRTDCal, for example 1.9 to 2.0. A release text that does not
			// start with an integer throws here.
			int curMajorRelease = int.Parse(ss[0]);
			ss = newReleaseNote.Split(new char[] { '.' });
			int newMajorRelease = int.Parse(ss[0]);
			if (curMajorRelease < 2 && newMajorRelease >= 2)
				_needRTDCal = true;
			else
				_needRTDCal = false;

			// Reset and prepare the screen the call the update function to do the job
			UpdateProgressDialog dialog = new UpdateProgressDialog();
			dialog.Instrument = this;
			dialog.Protocol = protocol;
			dialog.Checksum = checksum;
			dialog.DataSize = nDataSize;
			// The dialog performs the transfer using the protocol, checksum and size read from the
			// file. Abort or Cancel counts as failure.
			DialogResult res = dialog.ShowDialog(); // Wait for finished
			if (res == DialogResult.Abort || res == DialogResult.Cancel)
			{
				return false;
			}
			return true;	
		}
	
		#endregion LoadFW

		/// <summary>
		/// Get data points with inside the BDP protocol
		/// </summary>
		/// <param name="startTime"></param>
		/// <param name="SampleRate"></param>
		/// <param name="BinningRate"></param>
		/// <param name="samplingAverage"></param>
		/// <param name="exptTime"></param>
		/// <param name="bSkipPoints"></param>
		/// <returns></returns>
		public ECDataPoint[] getDataPointsProtocol_2(ref TimeObservable startTime, TimeObservable SampleRate, 
			TimeObservable BinningRate, int samplingAverage, TimeObservable exptTime, TimeObservable settleTime, 
			bool bAcquireSettleData, WaveType waveType, ref bool bSkipPoints)
		{
			// First, get a reference to our communications link
			StringBuilder msg = new StringBuilder();
			ComLink port = ActiveLink;			// obtain comm class
			if (port == null)
			{
				return null;  // no link
			}
			// initialize temporary variables
			double voltage = 0.0;
			double current = 0.0;
			double SAux = 0.0;
			int i;
			int bytesRead = 0;
			int dataBlockLength = 0;
			int nRead = 0;
	
			int nRequestLength = 10000;
			float tempValue = 0f, AUX1 = 0f, AUX2 = 0f, AUX3 = 0f;

			if ( bdbuff == null )			bdbuff = new byte[nRequestLength];		// holds bulk of the data.
		
			// check if this block is not the continuing block of read-out 
			if (!_bStillReadingData)
			{
				// The header line ends at the byte pair 13, 10 (CR LF).
				byte[] empheral = {ComLink.CR, ComLink.LF};
				port.ReadLine(ref msg, 2000, empheral);						// read the header first
				if ( msg.Length == 0 )
				{
					return null;
				}
				string msgString = msg.ToString();
				// Only the last 14 characters are kept. This drops any text that came before the
				// binary header on the same line.
				if (msgString.Length > 14)
				{
					msgString = msgString.Substring(msgString.Length - 14);
				}

				// what I need to compute next is the number of data bytes that I will recieve...
				if (IsBDPHeaderProtocol_2(msgString, out dataBlockLength) && dataBlockLength > 0)
				{
					// this should have all the information
					_nTotalFrameBytes = dataBlockLength;
					_nToRead = _nTotalFrameBytes;
			
					// At most 16 × 512 = 8192 bytes are read per call. If fewer than 24 extra
					// bytes would remain, the whole rest is read now so the footer is never split.
					// For example, 8200 total bytes gives 8192 ≥ 8176, so all 8200 are read in
					// this call.
					nRead = FRAME_SIZE_IN_BYTE * _nChunks;
					if (nRead > _nTotalFrameBytes)
					{
						nRead = _nTotalFrameBytes;
					} else
					if ((nRead >= _nTotalFrameBytes - FOOTER_LENGTH_IN_BYTE) && (nRead <= _nTotalFrameBytes))
					{
						nRead = _nTotalFrameBytes;
					}
					if (bdbuff == null || bdbuff.Length < nRead)		bdbuff = new byte[nRead];

					bytesRead = port.ReadBytes(nRead, bdbuff, 3000);
					if (bytesRead == 0)
					{
						_bStillReadingData = false;
						return null;  // nothing to read
					}
					else if (nRead != bytesRead)
						MessageBox.Show("needed to Read:" + nRead.ToString() + " Read" + bytesRead.ToString());
				}
				else
				{
					_bStillReadingData = false;
					return null;  // nothing to read
				}
				// A non-zero remainder sets _bStillReadingData. The next call then skips the
				// header and continues with the same block.
				_nToRead -= nRead;
				if (_nToRead == 0)
					_bStillReadingData = false;
				else
					_bStillReadingData = true;
				// The running checksum starts from the seed plus the header characters and the two
				// terminator bytes, and is kept in _checksum across chunks.
				int headerChecksum = SEED;
				for (i = 0; i < HEADER_CHECKSUM_INDEX + 1; i++)
				{
					headerChecksum += msgString[i];
					headerChecksum &= 0xff;
				}
			
			
			
				headerChecksum += ComLink.CR;
				headerChecksum += ComLink.LF;

				// save the check sum
				_checksum = headerChecksum;
			}
			else
			{
				// Continuation chunks use the same 8192-byte limit and the same rule against
				// leaving less than one footer behind.
				nRead = FRAME_SIZE_IN_BYTE * _nChunks;
				if (nRead > _nToRead)
				{
					nRead = _nToRead;
				}
				else if ((nRead >= _nToRead - FOOTER_LENGTH_IN_BYTE) && (nRead <= _nToRead))
				{
					nRead = _nToRead;
				}

				// init the data bdbuff.
				if (bdbuff == null || bdbuff.Length < nRead) bdbuff = new byte[nRead];

				bytesRead = port.ReadBytes(nRead, bdbuff, 3000);
				if (bytesRead == 0)
				{
					_bStillReadingData = false;
					return null;  // nothing to read
				}
				else if (nRead != bytesRead)
					MessageBox.Show("needed to Read:" + nRead.ToString() + " Read" + bytesRead.ToString());
				_nToRead -= nRead;
				
			}

			// compute the number of frames
			int nbOfFrames = 0;
			// if it read all the stuff
			if (_nToRead == 0)
			{
				// ( - footer) / (4 float * 4 byte per )
				nbOfFrames = (nRead - FOOTER_LENGTH_IN_BYTE) / FRAME_SIZE_IN_BYTE;
				_bStillReadingData = false;
			}
			else
			{
				nbOfFrames = (nRead) / FRAME_SIZE_IN_BYTE;
				_bStillReadingData = true;
			}

			//do a quick calcluation of the check sum
			int checksum = _checksum;
			// The final byte of the whole block is the checksum itself. It is added only when the
			// chunk is not the last one, so it stays out of the sum it is checked against.
			for (i = 0; i < nRead - 1; i++)
			{
				checksum += bdbuff[i];
			}
			if (this._nToRead != 0)
				checksum += bdbuff[nRead - 1];
			_checksum = checksum;
			// check the checksum
			byte Challenge; 
			if (_nToRead == 0)
			{
				// Only the low byte of the accumulated sum is compared with the trailing checksum
				// byte. A mismatch is shown to the user, but the frames are still decoded.
				checksum &= 0xFF;

				Challenge = bdbuff[nRead - 1];

				if (Challenge != checksum)
				{
					MessageBox.Show("Detected Corrupted packets! (Checksum is invalid)");
				}
			}

			// some variables those will be used in the loop
			TimeObservable ttime = null;
			List<ECDataPoint> lst = new List<ECDataPoint>();
			// footer floats
			if (_nToRead == 0)
			{
				// The footer floats are read only from the last chunk. Earlier chunks report 0 for
				// temperature and AUX1 to AUX3, at footer offsets 0, 4, 8 and 12.
				tempValue = BitConverter.ToSingle(bdbuff, nRead - FOOTER_LENGTH_IN_BYTE);
				AUX1 = BitConverter.ToSingle(bdbuff, nRead - FOOTER_LENGTH_IN_BYTE + 4);
				AUX2 = BitConverter.ToSingle(bdbuff, nRead - FOOTER_LENGTH_IN_BYTE + 8);
				AUX3 = BitConverter.ToSingle(bdbuff, nRead - FOOTER_LENGTH_IN_BYTE + 12);
			}
			int elapsed = 0;
			// loop to read the data
			for (i = 0; i < nbOfFrames; i++)
			{
				// get state observable
				StateObservable state = new StateObservable(BitConverter.ToUInt32(bdbuff, i * FRAME_SIZE_IN_BYTE));

				_frequencyToggleBit = state.GetFrequencyToggleBit();
			
				
				/// Edge status will be obtained once and then when it is finished we should 
				/// clear the board to get the right result; according to that we decide 
				/// when to start or stop the experiment
				if (!_bEnableAcquireDataOption)
				{
					if (waveType == WaveType.ePulse)
					{
						if (state.GetPulseGeneratorStatus() || _startGenerating)
						{
							_startGenerating = true;
						}
						else
						{
							_bInitialEdgeMarker = state.GetEdgeMarker();
							continue;
						}

						if (state.GetPulseGeneratorStatus() == false && _startGenerating == true)
						{
							_experimentDone = true;
							_startGenerating = false;
							break;
						}
					}
					else if (waveType == WaveType.eRamp)
					{
						if (state.GetRampGeneratorStatus() || _startGenerating)
						{ 
							_startGenerating = true; 
						
						}
						else
							if (!_bEnableAcquireDataOption)		// if we are in the option we sample readings....
							continue;		// skip this frame


						if (state.GetRampGeneratorStatus() == false && _startGenerating == true)
						{
							_experimentDone = true;
							_startGenerating = false;
							break;
						}
					}
				} 

				// first get a counted time based on start time +arrived packets *sample rate
				// this counted time in not obtained from the instrument it is computed in software
				ttime = new TimeObservable((long)(startTime.getValue(TimeUnits.usec) + 0.5) + elapsed * 
					((long)SampleRate.getValue(TimeUnits.usec)), TimeUnits.usec);
				elapsed++;
				// accumulate data
				_samplingSoftwareAverage++;
			
				VoltageObservable vSAux 
					= new VoltageObservable(ObservableTag.S_AUX, 
					BitConverter.ToSingle(bdbuff, i * FRAME_SIZE_IN_BYTE + SADC_BYTE_OFFSET), VoltageUnits.V);
				CurrentObservable vCurrent 
					= new CurrentObservable(ObservableTag.I, 
					BitConverter.ToSingle(bdbuff, i * FRAME_SIZE_IN_BYTE + IADC_BYTE_OFFSET), CurrentUnits.A);

				VoltageObservable vEADC
					= new VoltageObservable(ObservableTag.CEPot, 
					BitConverter.ToSingle(bdbuff, i * FRAME_SIZE_IN_BYTE + EADC_BYTE_OFFSET), VoltageUnits.V);

				_voltageAverage += vEADC.Value;
				_currentAverage += vCurrent.Value;
				_SAuxAverage += vSAux.Value;

				// this is the end of the average and the clear of the data
				if (_samplingSoftwareAverage == samplingAverage)
				{
					_voltageAverage = _voltageAverage / (double) samplingAverage;
					_currentAverage = _currentAverage / (double) samplingAverage;
					_SAuxAverage = _SAuxAverage / (double) samplingAverage;
				
					// Set software averaged observables
					voltage = _voltageAverage; 
					current = _currentAverage; 
					SAux = _SAuxAverage;


					// for the next round
					_samplingSoftwareAverage = 0;
					_voltageAverage = 0.0;
					_currentAverage = 0.0;
					_SAuxAverage = 0.0;
				}


				// start summing until reaching the elapsed time ( the summing is done for sample average )
				nElapsedMicroseconds += ((long) SampleRate.getValue(TimeUnits.usec));

				if (_bEnableAcquireDataOption)
				{
					if (ttime.getValue(TimeUnits.usec) > exptTime.getValue(TimeUnits.usec))
						_experimentDone = true;
					else
						_experimentDone = false;

				}
				else
				{
					if (waveType == WaveType.eFreeRun)
						if (ttime.getValue(TimeUnits.usec) > exptTime.getValue(TimeUnits.usec))
							_experimentDone = true;
				}
			
				if (BurstMode)
				{
					if (!_bEnableAcquireDataOption)
						if (ttime.getValue(TimeUnits.usec) > exptTime.getValue(TimeUnits.usec))
						{
							_experimentDone = true;
							break;
						}
				}
			
				// count
				bool bCond = (nElapsedMicroseconds % 
					((long) (BinningRate.getValue(TimeUnits.usec) + 0.5)) == 0);
							
				if (_experimentDone)
				{
						break;
				}

				
			
				// only start recording data after the settling time of the potential.
				if (!bAcquireSettleData)
				{
					// Frames up to and including the settle time are dropped, and the caller is
					// told through bSkipPoints.
					if ( ttime.getValue(TimeUnits.usec) - settleTime.getValue(TimeUnits.usec) <= 0)
					{
						bSkipPoints = true;
						continue;
					}
				}

				if (!bFirst)
				{
					if (nElapsedMicroseconds == 0 || !bCond)
					{
						bFirst = false;
						continue;
					}
				}
				// The first frame after Prerun is always emitted, whatever the binning condition.
				bFirst = false;
				// clear out sum;
				nElapsedMicroseconds = 0;
				// create a temperature observable object
				TemperatureObservable temperature =
					new TemperatureObservable(ObservableTag.TEMP, tempValue, TemperatureUnits.celcius);


				// Create a new data point
				ECDataPoint dataPoint = new ECDataPoint();
				// Order is 
				// time, E, I, SAux, RTD, State, Sauxval
				dataPoint.Time =        ttime.getValue(TimeUnits.usec);   
				dataPoint.Voltage =     voltage;            
				dataPoint.Current =     current;
				dataPoint.SAux =        SAux;      
				dataPoint.RTD =         temperature.Value;        
				dataPoint.State =       state;
				// This second assignment replaces the averaged SAux with the raw value of the
				// current frame.
				dataPoint.SAux =        vSAux.Value;
				dataPoint.Aux1 =        AUX1;
				dataPoint.Aux2 =        AUX2;
				dataPoint.Aux3 =        AUX3;
				lst.Add(dataPoint);
			}
			double v = tempValue;
			// Every point from this call is given the footer temperature, which is 0 unless this
			// call read the footer.
			foreach (ECDataPoint d in lst)
			{ d.RTD = (float)v; }
			// The caller's start time moves to the last frame time, plus one sample period unless
			// the run ended. The next call then continues the time axis without a repeated point.
			if (ttime != null)
				startTime.Value = ttime.getValue(startTime.Unit);
			if (_experimentDone == false)
				startTime.Add(SampleRate);
			return lst.ToArray();
		}// getDataPoints_2

		/// <summary>
		/// Gets data points. now this is simply calling the protocol2 no protocol 1 is supported
		/// </summary>
		/// <param name="startTime">time of start</param>
		/// <param name="SampleRate">sample rate</param>
		/// <param name="BinningRate">binning rate</param>
		/// <param name="samplingAverage">number of samples used for one data point</param>
		/// <param name="exptTime">experimental time , until it stops</param>
		/// <param name="bSkipPoints">should we skip the points</param>
		/// <returns></returns>
		public ECDataPoint[] getDataPoints(ref TimeObservable startTime,TimeObservable SampleRate, 
			TimeObservable BinningRate, int samplingAverage, TimeObservable exptTime, TimeObservable settletime,
			bool bAcquireSettleData, ref bool bSkipPoints, WaveType waveType)
		{
			if (_protocol == 1)
			{
				// protocol 1 is not supported
				return null;
			
			}
			if (_protocol == 2)
			{
				return getDataPointsProtocol_2(ref startTime, SampleRate, BinningRate, samplingAverage, exptTime, settletime,
					bAcquireSettleData, waveType, ref bSkipPoints);
			}
			return null;
		}
		/// <summary>
		/// A function to check Packet header of protocol one
		/// </summary>
		/// <param name="msg"></param>
		/// <param name="length"></param>
		/// <returns></returns>
		private bool IsBDPHeaderProtocol_1(string msg, out int length)
		{
			length = 0;
			// A protocol 1 header has 6 characters: the marker, a 32-bit length, and a byte
			// checksum of seed plus the first 5 characters.
			if (msg.Length != 6)
				return false;
			Byte FrameMarker = (Byte)msg[0];
			if (FrameMarker != FRAMEMARKER)
			{
				
				return false;
			}
			Byte Checksum = SEED;
			for(int i = 0; i < 5; i++)
				Checksum += (Byte)msg[i];
			if(Checksum == msg[5])
			{
				
				ASCIIEncoding ASCII = new ASCIIEncoding();
				// The length is rebuilt from the ASCII bytes of the string, so characters above
				// 127 do not keep their original byte value.
				length = BitConverter.ToInt32(ASCII.GetBytes(msg), 1);
				// add the footer to the length because the instrument includes it
				length = length + 8;
				return true;
			}
			
			return false;
		}
		/// <summary>
		/// returns if a packet fits to protocol 2
		/// </summary>
		/// <param name="msg">14 Byte string with the header</param>
		/// <param name="length">length of packet</param>
		/// <returns>true if its a protocol 2 packet</returns>
		private bool IsBDPHeaderProtocol_2(string msg, out int length)
		{
			length = 0;
			// A protocol 2 header has 14 characters. Character 0 is the frame marker, and
			// character 13 is the low byte of the seed plus characters 0 to 12.
			if (msg.Length != 14)
				return false;
			Byte FrameMarker = (Byte)msg[0];
			int Checksum = SEED;
			if (FrameMarker != FRAMEMARKER)
			{
				return false;
			}
			for (int i = 0; i < HEADER_CHECKSUM_INDEX; i++)
				Checksum += msg[i];
			Checksum &= 0xff;
			if ((Byte)Checksum == (Byte)msg[HEADER_CHECKSUM_INDEX])
			{
				byte[] r = new byte[4];
				for (int i = 0; i < 4; i++)
				{
					// Characters 4 to 7 hold the little-endian 32-bit data length. For example, 00
					// 20 00 00 gives 8192, and adding the footer makes it 8216.
					r[i] = (Byte)msg[4 + i];
				}
				length = BitConverter.ToInt32(r, 0);
				// add the footer to the length because the instrument includes it
				length = length + FOOTER_LENGTH_IN_BYTE;
				
				return true;
			}
			return false;
		}
		/// <summary>
		/// uses current pestocol to defined rquired sequence
		/// </summary>
		/// <param name="msg"></param>
		/// <param name="length"></param>
		/// <returns></returns>
		private bool IsBDPHeader(string msg, out int length)
		{
			length = 0;
			if (_protocol == 1)
			{
				return IsBDPHeaderProtocol_1(msg, out length);
			}
			else
				if (_protocol == 2)
				{
					return IsBDPHeaderProtocol_2(msg, out length);
				}
				return false;
		
		}

		/// <summary>
		/// clears instrument buffer
		/// </summary>
		public void ClearBuffer()
		{
			ComLink link = ActiveLink;
			if (link == null) 
				return;
			
			int nRequestLength = 10000;
			if (bdbuff == null || bdbuff.Length < nRequestLength) bdbuff = new byte[nRequestLength];
			int dwBytesRecvd;
		
			// Reads are repeated until a 1 s read returns nothing, so the buffer is empty when
			// this returns.
			do 
			{
				dwBytesRecvd = link.ReadBytes(nRequestLength, bdbuff, 1000);
			} while (dwBytesRecvd != 0);
		}


		/// <summary>
		/// Checks the integrity of a firmware file and reads its metadata.
		/// </summary>
		/// <param name="fileName"></param>
		/// <param name="strVersion"></param>
		/// <param name="protocol"></param>
		/// <param name="checksum"></param>
		/// <param name="nDataSize"></param>
		/// <returns></returns>
		public bool CheckFileIntegrity(string fileName, ref string strVersion, out UInt16 protocol,
			out UInt16 checksum, out int nDataSize)
		{
			// file metadata
			protocol = 0;
			checksum = 0;
			nDataSize = 0;
			// Used to store the line count of the header
			Int32 nHeaderLineCount = 36;
			// The header block size
			int nHeaderBlockSize = nHeaderLineCount;
			// The sum metadata block size is fixed at 8
			byte[] sumMetaDataBuf = new byte[8];
			// Whether we were successful or not
			bool returnValue = true;
			BinaryReader bFileReader = null;
			int nRead = 0;
			char[] temp = new char[nHeaderBlockSize];
			try
			{
				strVersion = string.Empty;
				FileInfo file = new FileInfo(fileName);
				bFileReader = new BinaryReader(file.OpenRead());

				// Reading Meta Data
				nRead = bFileReader.Read(temp, 0, nHeaderBlockSize);
				if (nRead < nHeaderBlockSize)
				{
					return false; 
				}
				else
				{
					for (int i = 0; i < nHeaderBlockSize; i++)
					{
                        if (ECUtilLib.CUtilities.IsPrintable(temp[i]))
							strVersion += temp[i];
					}
				
				}
			
				// Reading Sum Metadata
				nRead = bFileReader.Read(sumMetaDataBuf, 0, 8);
				if (nRead < 8)
				{
					return false;
				}
				else
				{
					// An 8-byte block follows the header: a UInt16 protocol at 0, a UInt16
					// checksum at 2, and an Int32 data length at 4.
					protocol = BitConverter.ToUInt16(sumMetaDataBuf, 0);
					checksum = BitConverter.ToUInt16(sumMetaDataBuf, 2);
					Int32 nDl = BitConverter.ToInt32(sumMetaDataBuf, 4);
					byte[] data = new byte[nDl];
					// The number of bytes actually read is not checked here. The checksum then
					// runs over whatever the array holds.
					bFileReader.Read(data, 0, nDl);
					// The checksum works on 16-bit words, so the data length must be even.
					if (nDl % 2 != 0)
					{
						MessageBox.Show("length of data is not even number");
						return false;
					}
					int nUintCount = nDl / 2;		
					
					// lets check this thing
					int iRealCheckSum = 0;
					// The data is summed as little-endian UInt16 words and wrapped to 16 bits. For
					// example, the bytes 01 00 02 00 give 1 + 2 = 3, which must equal the stored
					// checksum.
					for (int i = 0; i < nUintCount; i++)
					{
						ushort value = 
							BitConverter.ToUInt16(data, i + i);
						iRealCheckSum += (int)value;
						iRealCheckSum &= 0xFFFF;
					}
					if ((UInt16)iRealCheckSum != checksum)
					{
						return false;
					}
					nDataSize = nDl;
				}	
			}
			catch (Exception)
			{
				// An exception here, such as a missing file or a negative length, counts as a
				// failed check. The reader is still closed in finally.
				returnValue = false; // Didn't find a valid program
			} 
			finally
			{
				if (bFileReader != null)
					bFileReader.Close();

			}

			return returnValue;
		} // CheckFileIntegrity


		/// <summary>
		/// Writes the settings held by the program to the instrument.
		/// </summary>
		protected void SetSettings()
		{
			// Input Filter and rotator
			SetEACDRange(InstrumentSettings.MiscSettings.EadcRange);
			SetTimeBase(InstrumentSettings.MiscSettings.TimebaseState);
			
			SetRotator(InstrumentSettings.MiscSettings.RotatorSettings);

			// Current Ranges and autorange stuffs
			SetAutoRange(InstrumentSettings.currentRangeAuto);
			// The fixed range is sent only with autorange off. The stored index is 0-based and the
			// instrument's range number starts at 1.
			if (!InstrumentSettings.currentRangeAuto)
			{
				SetIVRange(InstrumentSettings.currentRangeIndex + 1);
			}

			// Control Loop Settings
			SetECMode(InstrumentSettings.ControlLoopSettings.feedbacktype);
			SetBandwidth(InstrumentSettings.ControlLoopSettings.controlLoopBandwidth);
			SetCEL(InstrumentSettings.ControlLoopSettings.ComplianceLimit);
			SetCELVoltage((int) InstrumentSettings.ControlLoopSettings.ComplianceSettingObservable
				.getValue(VoltageUnits.mV));
			SetBiasRejection(InstrumentSettings.ControlLoopSettings.BiasRejection);
			SetExternalInputMode(InstrumentSettings.ControlLoopSettings.ExternalInputMode);

			// IR Compensation Settings
			SetIRCompensation(InstrumentSettings.IRCompensationSettings.EnabledIR);
			SetIRType(InstrumentSettings.IRCompensationSettings.IRType);

			// current interrupt
			if (InstrumentSettings.IRCompensationSettings.IRType == 0)
			{
				SetCIPeriod(InstrumentSettings.IRCompensationSettings.CISettings.CiPeriod);
				SetCIOpenTime(InstrumentSettings.IRCompensationSettings.CISettings.CiOpenTime);
				SetCIOpenDelay(InstrumentSettings.IRCompensationSettings.CISettings.CIOpenDelay);	
				SetCIClosedDelay(InstrumentSettings.IRCompensationSettings.CISettings.CIClosedDelay);
				SetCICorr(InstrumentSettings.IRCompensationSettings.CISettings.CICorrection);
			}
			else
			{
				SetPFBack(InstrumentSettings.IRCompensationSettings.PositiveFeedbackSettings.PositiveFeedback);
			}
		}
		/// <summary>
		/// called when connection with the instrument has to be established.
		/// We either read the instrument with the front panel
		/// or we force the EC300 via program
		/// </summary>
		public override void InitInstrument()
		{
			// assign to the error handler our instrument
			m_ErrorHandler.Instrument = this;

			// Either the instrument overwrites the program's settings, or the program pushes its
			// settings to the instrument.
			if (ReadFromFrontPanel)
			{
				QuerySettings();
			}
			else
			{
				_instrumentSettings.UpdateInstrument(this);
			}
		}

		#region Capabilities to control the booster (V 2.92 and higher)

		/// <summary>
		/// To query the state of the Booster
		/// </summary>
		/// <returns>True if the query completes without error. False Otherwise</returns>
		public bool QueryBoosterEnabled()
		{
			int result = 0;
			bool returnValue = HelperQueryState(RemoteCommands.MakeQuery(RemoteCommands.BSTREN(0), "\r\n"), 
				out result, 3000);
			if (returnValue)
			{
				if (InstrumentSettings.BoosterEnabled != (result == 1))
					InstrumentSettings.BoosterEnabled = (result == 1);
			}

			return returnValue;
		}

		/// <summary>
		/// To set the boosterstate
		/// </summary>
		/// <param name="boosterEnabled"></param>
		/// <returns></returns>
		public bool SetBoosterEnabled(bool boosterEnabled)
		{
			if (!_firmwareSupportsBooster)
				return false;

			int nState = (boosterEnabled) ? 1 : 0;
			
			bool returnValue = RunCommand(RemoteCommands.BSTREN(nState), true, 0, 3000);
			
		    return returnValue;
		}
		/// <summary>
		/// Sets the value of the booster type
		/// </summary>
		/// <param name="boosterType">a booster type value in the set of (0,1,2)</param>
		/// <returns>Always true</returns>
		public bool SetBoosterType(ECInstrumentSettings.boosterType boosterType)
		{
			InstrumentSettings.BoosterType = boosterType;
			return true;
		}
		/// <summary>
		/// To Query the Booster Type from the instrument
		/// </summary>
		/// <returns>True if the query completes without error. False Otherwise</returns>
		public bool QueryBoosterType()
		{
			int result = 0;
			bool returnValue = HelperQueryState(RemoteCommands.MakeQuery(RemoteCommands.BSTRTY(0), "\r\n"), out result, 3000);
			if (returnValue)
			{
				// BLocal is forced true while the booster values are copied in and then restored,
				// so the caller's mode is kept.
				bool bLocal = InstrumentSettings.BLocal;
				InstrumentSettings.BLocal = true;
				InstrumentSettings.BoosterType = (ECInstrumentSettings.boosterType)result;
				InstrumentSettings.UpdateBoosterIndex();
				InstrumentSettings.UpdateBoosterSettings();
				InstrumentSettings.BLocal = bLocal;
			}

			return returnValue;
		}
		#endregion Capabilities to control the booster (V 2.92 and higher)
		/// <summary>
		/// Function that updates instrument settings before experiment start
		/// </summary>
		public override void Prerun()
		{
			// Prerun resets the block reader and the averaging sums so that a new run starts with
			// a fresh header and a zero time sum. bFirst makes the first frame emit a point.
			DataStreaming = true;
			_bStillReadingData = false;
			
			nStartMicroseconds = 0;
			_voltageAverage = 0.0;
			_currentAverage = 0.0;
			_SAuxAverage = 0.0;
			// start the counter for elapsed time....clear it out
			nElapsedMicroseconds = 0;
			bFirst = true; // if there was a start , this is true
		}

		#region Setters/Getters
		public void SetFilterEType(int type)
		{
			RunCommand(RemoteCommands.LPFILE(type), true, 0, 3000);
		}

		/// <summary>
		/// Read filter etype
		/// </summary>
		/// <returns></returns>
		public bool QueryFilterEType()
		{
			int ret = 0;
			bool returnValue = HelperQueryState(
				RemoteCommands.MakeQuery(RemoteCommands.LPFILE(0), "\r\n"), out ret, 3000);
			if (returnValue)
			{
				if (InstrumentSettings.filterEType != ret)
					InstrumentSettings.filterEType = ret;
			}
			return returnValue;
		}
		public void SetFilterIType(int type)
		{
			RunCommand(RemoteCommands.LPFILI(type), true, 0, 3000);
		}
		public bool QueryFilterIType()
		{
			int ret = 0;
			bool returnValue = HelperQueryState(RemoteCommands.MakeQuery(RemoteCommands.LPFILI(0), "\r\n"), out ret, 3000);
			if (returnValue)
			{
				if (InstrumentSettings.filterIType != ret)
					InstrumentSettings.filterIType = ret;
			}
			return returnValue;
		}
		public void SetEADCFilterType(int type)
		{
			RunCommand(RemoteCommands.EADCFL(type), true, 0, 3000);
		}

		/// <summary>
		/// Read the EC  ADC FIlter Type
		/// </summary>
		/// <returns>
		/// True if the query completes without error. False Otherwise
		/// </returns>
		public bool QueryEADCFilterType()
		{
			int ret = 0;
			bool returnState = HelperQueryState(RemoteCommands.MakeQuery(RemoteCommands.EADCFL(0), "\r\n"), out ret, 3000);
			if (returnState)
			{
				if (InstrumentSettings.MiscSettings.EADCfilterType != ret)
				{
					bool bLocal = InstrumentSettings.BLocal;
					InstrumentSettings.BLocal = true;
					InstrumentSettings.MiscSettings.EADCfilterType = ret;
					InstrumentSettings.BLocal = bLocal;
				}
			}
			return returnState;
		}
		/// <summary>
		/// Sets the Input Current ADC LP filter Type
		/// </summary>
		/// <param name="nType"></param>
		public void SetIADCFilterType(int nType)
		{
			// The instrument numbers the two current filter choices in the opposite order from the
			// settings, so 0 and 1 are swapped. Any other value is sent unchanged.
			if (nType == 0)
				nType = 1;
			else
				if (nType == 1)
					nType = 0;
			RunCommand(RemoteCommands.IADCFL(nType), true, 0, 3000);
		}

		/// <summary>
		/// Reads the state of the Input Current ADC LP filter type
		/// </summary>
		/// <returns>True if the query completes without error. False Otherwise</returns>
		public bool QueryIADCFilterType()
		{
			int ret = 0;
			bool returnState = HelperQueryState(RemoteCommands.MakeQuery(RemoteCommands.IADCFL(0), "\r\n"), out ret, 3000);
			if (returnState)
			{
				// The reply is swapped back with the same 0 and 1 mapping before it is compared
				// and stored.
				if (ret == 1)
					ret = 0;
				else
					if (ret == 0)
						ret = 1;
				if (InstrumentSettings.MiscSettings.IADCfilterType != ret)
				{
					bool bLocal = InstrumentSettings.BLocal;
					InstrumentSettings.BLocal = true;
					InstrumentSettings.MiscSettings.IADCfilterType = ret;
					InstrumentSettings.BLocal = bLocal;
				}
			}
			return returnState;
		}

		/// <summary>
		/// Sets EADC range
		/// </summary>
		/// <param name="range"></param>
		public void SetEACDRange(int range)
		{
			RunCommand(RemoteCommands.EADCRG(range), true, 0, 3000);
		}
		/// <summary>
		/// Retrieves the error from the instrument.
		/// </summary>
		/// <param name="mess">The reference command.</param>
		/// <returns>The error from the instrument as an integer</returns>
		public int QueryError(String mess = "")
		{
			// Stores the instrument's error text. When a command is given, it is appended for
			// context.
			int ret = m_ErrorHandler.QueryError();
			ErrorMessage = m_ErrorHandler.ErrorMessage;
			if (mess != "")
			{ ErrorMessage += " ( reference command:" + mess + ")"; }
			return ret;
		}

		/// <summary>
		/// Reads the in EACD range
		/// </summary>
		/// <returns>True if the query completes without error. False Otherwise</returns>
		public bool QueryEACDRange()
		{
			int data = 0;
			bool returnValue = HelperQueryState(RemoteCommands.MakeQuery(RemoteCommands.EADCRG(0), "\r\n"), 
				out data, 3000);
			if (returnValue)
			{
				if (InstrumentSettings.MiscSettings.EadcRange != data)
				{
					bool bLocal = InstrumentSettings.BLocal;
					InstrumentSettings.BLocal = true;
					InstrumentSettings.MiscSettings.EadcRange = data;
					InstrumentSettings.BLocal = bLocal;
				}
			}
			return returnValue;
		}
		/// <summary>
		/// Sets time base 
		/// </summary>
		/// <param name="nstate"></param>
		public void SetTimeBase(int nstate)
		{
			RunCommand(RemoteCommands.AUTOTB(nstate), true, 0, 3000);

		}
		/// <summary>
		/// Queries time base
		/// </summary>
		/// <returns></returns>
		public bool QueryTimeBase()
		{
			int ret = 0;
			bool returnValue = HelperQueryState(
				RemoteCommands.MakeQuery(RemoteCommands.AUTOTB(0), "\r\n"), out ret, 3000);
			if (returnValue)
			{
				if (InstrumentSettings.MiscSettings.TimebaseState != ret)
					InstrumentSettings.MiscSettings.TimebaseState = ret;
			}
			return returnValue;
		}
		/// <summary>
		/// Sets Rotator
		/// </summary>
		/// <param name="value"></param>
		public void SetRotator(int value)
		{
			RunCommand(RemoteCommands.ROTATE(value), true, 0, 3000);
		}

		/// <summary>
		/// Reads the rotator value
		/// </summary>
		/// <returns>True if the query completes without error. False Otherwise</returns>
		public bool QueryRotator()
		{
			int data = 0;
			bool returnValue = HelperQueryState(RemoteCommands.MakeQuery(RemoteCommands.ROTATE(0), "\r\n"),
				out data, 3000);
			if (returnValue)
			{
				if (InstrumentSettings.MiscSettings.RotatorSettings != data)
					InstrumentSettings.MiscSettings.RotatorSettings = data;
			}
			return returnValue;
		}

		/// <summary>
		/// Sets autorange state
		/// </summary>
		/// <param name="bValue"></param>
		public void SetAutoRange(bool bValue)
		{
			int nState = (bValue) ? 1 : 0;
			RunCommand(RemoteCommands.IRNAUT((UInt16)nState), true, 0, 3000);
		}

		/// <summary>
		/// Reads the auto range
		/// </summary>
		/// <returns>True if the query completes without error. False Otherwise</returns>
		public bool QueryAutoRange()
		{
			int ret = 0;
			bool returnValue = HelperQueryState(RemoteCommands.MakeQuery(RemoteCommands.IRNAUT(0), "\r\n"), 
				out ret, 3000);
			if (returnValue)
			{
				if (InstrumentSettings.currentRangeAuto != (ret == 1))
					InstrumentSettings.currentRangeAuto = (ret == 1);
			}

			return returnValue;
		}
		/// <summary>
		/// Sets current range
		/// </summary>
		/// <param name="value"></param>
		public void SetIVRange(int value)
		{
			if (InstrumentSettings.CurrentRangeConverter.CurrentRangeType1 == CurrentRangeConverter.CurrentRangeType.Only_5A
				|| InstrumentSettings.CurrentRangeConverter.CurrentRangeType1 == CurrentRangeConverter.CurrentRangeType.Only_10A
				|| InstrumentSettings.CurrentRangeConverter.CurrentRangeType1 == CurrentRangeConverter.CurrentRangeType.Only_20A)
				return;
			RunCommand(RemoteCommands.IRANGE((UInt16)value), true, 0, 3000);
		}

		/// <summary>
		/// Queries ec current range
		/// </summary>
		/// <returns></returns>
		public bool QueryIVRange()
		{
			int ret = 0;
			bool returnValue = HelperQueryState(RemoteCommands.MakeQuery(RemoteCommands.IRANGE(0), "\r\n"),
				out ret, 3000);
			int offset = InstrumentSettings.CurrentRangeConverter.OffsetIndex;

			// Use this value
			int nextvalue = ret - offset;
			if (returnValue)
			{
				if (InstrumentSettings.currentRangeIndex != nextvalue - 1)
					InstrumentSettings.currentRangeIndex = nextvalue - 1;
			}
			return returnValue;
		}

		/// <summary>
		/// Sets EC Mode on the instrument
		/// </summary>
		/// <param name="type">eFeedbackType.ePotentiostatMode, eGalvanostatMode etc</param>
		public void SetECMode( eFeedbackType type)
		{
			int nType = 0;

			switch (type)
			{
				case eFeedbackType.ePotentiostatMode:
					nType = 0;
					break;
				case eFeedbackType.eGalvanostatMode:
					nType = 1;
					break;
				case eFeedbackType.eZRA:
					nType = 2;
					break;
				case eFeedbackType.eCalibrate:
					nType = 3;
					break;
				default:
					nType = 0;
					break;
			}

			// The cell is switched off before the control mode changes.
			RunCommand(RemoteCommands.CEENAB(0), true, 0, 3000);
			RunCommand(RemoteCommands.ECMODE(nType), true, 0, 3000);
		}

		/// <summary>
		/// Reads the current EC Mode from the instrument.
		/// </summary>
		/// <returns>True if the query completes without error. False Otherwise</returns>
		public bool QueryECMode()
		{
			int ret = 0;
			bool returnValue = HelperQueryState(RemoteCommands.MakeQuery(RemoteCommands.ECMODE(0), "\r\n"), 
				out ret, 3000);
			// The reply is cast straight to eFeedbackType, so the instrument's numbers must match
			// the enum values.
			eFeedbackType fType = (eFeedbackType)ret;
			if (returnValue)
			{
				if (InstrumentSettings.ControlLoopSettings.feedbacktype != fType)
				{
					InstrumentSettings.ControlLoopSettings.feedbacktype = fType;
				}
			}
			return returnValue;
		}
		/// <summary>
		/// SEts bandwidth
		/// </summary>
		/// <param name="value"></param>
		public void SetBandwidth(int value)
		{
			// With a booster selected, the bandwidth code sent is shifted by 2. For example,
			// setting 1 is sent as 3.
			if (InstrumentSettings.BoosterIndex > 0)
				value = value + 2;
			RunCommand(RemoteCommands.CLBWTH(value), true, 0, 3000);
		}




		/// <summary>
		/// Reads the EC Bandwidth Settings
		/// </summary>
		/// <returns>True if the query completes without error. False Otherwise</returns>
		public bool QueryBandwidth()
		{
			int ret = 0;
			bool returnValue = HelperQueryState(RemoteCommands.MakeQuery(RemoteCommands.CLBWTH(0), "\r\n"),
				out ret, 3000);
			// SetBandwidth adds 2 with a booster, so the reply is shifted back before storing.
			if (InstrumentSettings.BoosterIndex > 0)
				ret = ret - 2;
			if (returnValue)
			{
				if (InstrumentSettings.ControlLoopSettings.controlLoopBandwidth != ret)
				{
					InstrumentSettings.ControlLoopSettings.controlLoopBandwidth = ret;
				}
			}
			return returnValue;
		}

		/// <summary>
		/// Sets CEL
		/// </summary>
		/// <param name="bValue"></param>
		public void SetCEL( bool bValue)
		{
			int nval = ( bValue ) ? 1 : 0;
			RunCommand(RemoteCommands.CELIMT(nval), true, 0, 3000);
		}


		/// <summary>
		/// Queries Compliance limit
		/// </summary>
		/// <returns>True if the query completes without error. False Otherwise</returns>
		public bool QueryCEL()
		{
			// 1) Find Compliance limit
			int ret = 0;
			bool returnValue = HelperQueryState(RemoteCommands.MakeQuery(RemoteCommands.CELIMT(0), "\r\n"),
				out ret, 3000);
			if (returnValue)
			{
				if (InstrumentSettings.ControlLoopSettings.ComplianceLimit != (ret == 1))
				{
					InstrumentSettings.ControlLoopSettings.ComplianceLimit = (ret == 1);
				}
			}
			return returnValue;
		}
		/// <summary>
		/// Sets compliance limit voltage
		/// </summary>
		/// <param name="value"></param>
		public void SetCELVoltage ( int value)
		{
			RunCommand (RemoteCommands.CELIMV(value), true, 0, 3000);
		}

		/// <summary>
		/// Queries Compliance Limit Voltage
		/// </summary>
		/// <returns>True if the query completes without error. False Otherwise</returns>
		public bool QueryCELVoltage()
		{
			int ret = 0;
			bool returnValue = HelperQueryState(RemoteCommands.MakeQuery(RemoteCommands.CELIMV(0), "\r\n"), 
				out ret, 3000);
			if (returnValue)
			{
				if (InstrumentSettings.ControlLoopSettings.ComplianceSettingObservable
					.getValue(VoltageUnits.mV) != ret)
				{
					// The instrument reports millivolts and the observable is set in volts. For
					// example, 1500 becomes 1.5 V. The setter also stores the mV value that is
					// saved and sent.
					InstrumentSettings.ControlLoopSettings.ComplianceSettingObservable
						= new VoltageObservable(ret / 1000.0, VoltageUnits.V);
				}
			}
			return returnValue;
		}
		/// <summary>
		/// Sets bias rejection mode
		/// </summary>
		/// <param name="bValue"></param>
		public void SetBiasRejection ( bool bValue)
		{
			int nval = (bValue) ? 1 : 0;
			RunCommand(RemoteCommands.BRENAB(nval), true, 0, 3000);
		}


		/// <summary>
		/// Queries Bias rejection mode
		/// </summary>
		/// <returns>True if the query completes without error. False Otherwise</returns>
		public bool QueryBiasRejection()
		{
			int isBiasEnabled = 0;
			bool returnValue = HelperQueryState(RemoteCommands.MakeQuery(RemoteCommands.BRENAB(0), "\r\n"),
				out isBiasEnabled, 3000);
			if (returnValue)
			{
				if (InstrumentSettings.ControlLoopSettings.BiasRejection != (isBiasEnabled == 1))
				{
					InstrumentSettings.ControlLoopSettings.BiasRejection = (isBiasEnabled == 1);
				}
			}
			return returnValue;
		}
		/// <summary>
		/// Sets the external input mode on the instrument
		/// </summary>
		/// <param name="value"></param>
		public void SetExternalInputMode ( int value)
		{
			// Differential control is cleared first, so no mix of the add and differential modes
			// is active while switching.
			RunCommand(RemoteCommands.DCNTRL(0), true, 0, 3000);
			if (value == ControlLoopSettings.EXTINPUT_FRONTPANEL)
			{
				// option 0
				RunCommand(RemoteCommands.ADDSCN(0), true, 0, 3000);
				RunCommand(RemoteCommands.DCNTRL(0), true, 0, 3000);
			}
			else
			if (value == ControlLoopSettings.EXTINPUT_ADD)
			{
				//option 1
				RunCommand(RemoteCommands.DCNTRL(0), true, 0, 3000);
				RunCommand(RemoteCommands.ADDSCN(1), true, 0, 3000);
			}
			else
			if (value == ControlLoopSettings.EXTINPUT_DIFFERENTIAL)
			{
				// option 2
				RunCommand(RemoteCommands.ADDSCN(0), true, 0, 3000);
				RunCommand(RemoteCommands.DCNTRL(1), true, 0, 3000);
			}
		}

		/// <summary>
		/// Queries the set external input mode and sets the ECInstrumentSettings Class accordingly
		/// </summary>
		/// <returns>True if the query completes without error. False Otherwise</returns>
		public bool QueryExternalInputMode()
		{
			int isAddScn = 0;
			int isDCntrl = 0;
			bool returnValue = HelperQueryState(RemoteCommands.MakeQuery(RemoteCommands.ADDSCN(0), "\r\n"),
				out isAddScn, 3000);
			if (!returnValue)
				return false;
			returnValue = HelperQueryState(RemoteCommands.MakeQuery(RemoteCommands.DCNTRL(0), "\r\n"),
				out isDCntrl, 3000);
			if (returnValue)
			{
				int res = 0;
				// Only the three known combinations are mapped. Both flags set maps to 0.
				if (isAddScn == 0 && isDCntrl == 0)
					res = ControlLoopSettings.EXTINPUT_FRONTPANEL;
				else if (isAddScn == 1 && isDCntrl == 0)
					res = ControlLoopSettings.EXTINPUT_ADD;
				else if (isAddScn == 0 && isDCntrl == 1)
					res = ControlLoopSettings.EXTINPUT_DIFFERENTIAL;
				if (InstrumentSettings.ControlLoopSettings.ExternalInputMode != res)
				{
					InstrumentSettings.ControlLoopSettings.ExternalInputMode = res;
				}
			}
			return returnValue;
		}
		/// <summary>
		/// Sets IR Copmensation
		/// </summary>
		/// <param name="bValue"></param>
		public void SetIRCompensation( bool bValue)
		{
			int nval = (bValue) ? 1 : 0;
			RunCommand(RemoteCommands.IRENAB((UInt16)nval), true, 0, 3000);
		}
		/// <summary>
		/// Queries IR Compensation 
		/// </summary>
		/// <returns>True if the query completes without error. False Otherwise</returns>
		public bool QueryIRCompensation()
		{
			int ret = 0;
			bool returnValue = HelperQueryState(RemoteCommands.MakeQuery(RemoteCommands.IRENAB(0), "\r\n"),
				out ret, 3000);
			if (returnValue)
			{
				if (InstrumentSettings.IRCompensationSettings.EnabledIR != (ret == 1))
				{
					InstrumentSettings.IRCompensationSettings.EnabledIR = (ret == 1);
				}
			}
			return returnValue;
		}
		/// <summary>
		/// SEts IR Type
		/// </summary>
		/// <param name="value"></param>
		public void SetIRType(int value)
		{
			RunCommand(RemoteCommands.IRTYPE((UInt16)value), true, 0, 3000);
		}

		/// <summary>
		/// Reads IR Type
		/// </summary>
		/// <returns>True if the query completes without error. False Otherwise</returns>
		public bool QueryIRType()
		{
			int ret = 0;
			bool returnValue = HelperQueryState(RemoteCommands.MakeQuery(RemoteCommands.IRTYPE(0), "\r\n"),
				out ret, 3000);
			if (returnValue)
			{
				if (InstrumentSettings.IRCompensationSettings.IRType != ret)
				{
					InstrumentSettings.IRCompensationSettings.IRType = ret;
				}
			}
			return returnValue;
		}
		/// <summary>
		/// Sets IR Positive Feedback level
		/// </summary>
		/// <param name="dValue"></param>
		public void SetPFBack( double dValue)
		{
			RunCommand(RemoteCommands.PFBACK(dValue), true, 0, 3000);
		

		}
		/// <summary>
		/// Queries positive feedback for IR compensation
		/// </summary>
		/// 
		/// <returns></returns>
		public bool QueryPFBack()
		{
			float ret = 0;
			bool returnValue = HelperQueryState(RemoteCommands.MakeQuery(RemoteCommands.PFBACK(0), "\r\n"),
				out ret);
			if (returnValue)
			{
				if (InstrumentSettings.IRCompensationSettings.PositiveFeedbackSettings.PositiveFeedback
					!= ret)
				{
					InstrumentSettings.IRCompensationSettings.PositiveFeedbackSettings.PositiveFeedback
						= ret;
				}
			}
			return returnValue;

		}
		/// <summary>
		/// Sets period for current interrupt
		/// </summary>
		/// <param name="value"></param>
		public void SetCIPeriod(float value)
		{
			RunCommand(RemoteCommands.CIPERD(value), true, 0, 3000);
		}

		/// <summary>
		/// Reads period for current interrupt
		/// </summary>
		/// <returns>True if the query completes without error. False Otherwise</returns>
		public bool QueryCIPeriod()
		{
			float ret = 0;
			bool returnValue = HelperQueryState(RemoteCommands.MakeQuery(RemoteCommands.CIPERD(0), "\r\n"),
				out ret);
			if (returnValue)
			{
				if (InstrumentSettings.IRCompensationSettings.CISettings.CiPeriod != ret)
				{
					// The float reply is truncated to an integer when it is stored.
					InstrumentSettings.IRCompensationSettings.CISettings.CiPeriod = (int)ret;
				}
			}
			return returnValue;
		}
		/// <summary>
		/// Sets current open time
		/// </summary>
		/// <param name="value"></param>
		public void SetCIOpenTime(int value)
		{
			RunCommand(RemoteCommands.CIOPEN(value), true, 0, 3000);
		}

		/// <summary>
		/// Reads current open time
		/// </summary>
		/// <returns>True if the query completes without error. False Otherwise</returns>
		public bool QueryCIOpenTime()
		{
			int ret = 0;
			bool returnState = HelperQueryState(RemoteCommands.MakeQuery(RemoteCommands.CIOPEN(0), "\r\n"),
				out ret, 3000);
			if (returnState)
			{
				if (InstrumentSettings.IRCompensationSettings.CISettings.CiOpenTime !=  ret)
				{
					InstrumentSettings.IRCompensationSettings.CISettings.CiOpenTime = ret;
				}
			}
			return returnState;
		}


		/// <summary>
		/// Sets current open delay
		/// </summary>
		/// <param name="value"></param>
		public void SetCIOpenDelay(int value)
		{
			RunCommand(RemoteCommands.CIDLAY(0, value), true, 0, 3000);
		}
		/// <summary>
		/// Queries current open delay
		/// </summary>
		/// <returns></returns>
		public bool QueryCIOpenDelay()
		{
			int ret = 0;
			// The query sends the index 0 after the command to select the open delay. The closed
			// delay uses index 1.
			bool returnState = HelperQueryState(
				RemoteCommands.MakeQuery( RemoteCommands.CIDLAY(0, 0), "") +" 0 \r\n"
				, out ret, 3000);
			if (returnState)
			{
				if (InstrumentSettings.IRCompensationSettings.CISettings.CIOpenDelay != ret)
				{
					InstrumentSettings.IRCompensationSettings.CISettings.CIOpenDelay = ret;
				}
			}
			return returnState;
		}

		/// <summary>
		/// Sets current closed delay
		/// </summary>
		/// <param name="value"></param>
		public void SetCIClosedDelay(int value)
		{
			RunCommand(RemoteCommands.CIDLAY(1, value), true, 0, 3000);
		}

		/// <summary>
		/// Reads current closed delay
		/// </summary>
		/// <returns>True if the query completes without error. False Otherwise</returns>
		public bool QueryCIClosedDelay()
		{
			int ret = 0;
			bool returnState = HelperQueryState(RemoteCommands.MakeQuery(RemoteCommands.CIDLAY(0, 0), "") 
				+ " 1\r\n", out ret, 3000);
			if (returnState)
			{
				if (InstrumentSettings.IRCompensationSettings.CISettings.CIClosedDelay != ret)
				{
					InstrumentSettings.IRCompensationSettings.CISettings.CIClosedDelay = ret;
				}
			}
			return returnState;
		}
		/// <summary>
		/// Sets current  interrupt correction type
		/// </summary>
		/// <param name="value"></param>
		public void SetCICorr(int value)
		{
			RunCommand(RemoteCommands.CICORR(value), true, 0, 3000);
		}
		/// <summary>
		/// Reads current interrupt correction type
		/// </summary>
		/// <returns>True if the query completes without error. False Otherwise</returns>
		public bool QueryCICorr()
		{
			int ret = 0;
			bool returnValue = HelperQueryState(RemoteCommands.MakeQuery(RemoteCommands.CICORR(0), "\r\n"),
				out ret, 3000);
			if (returnValue)
			{
				if (InstrumentSettings.IRCompensationSettings.CISettings.CICorrection != ret)
				{
					InstrumentSettings.IRCompensationSettings.CISettings.CICorrection = ret;
				}
			}
			return returnValue;
		}
		#endregion Setters/Getters
		/// <summary>
		///  Enabling the option to use the acqure Data Option in case where we 
		/// program the experiment to last for a specific duration
		/// </summary>
		/// <param name="bEnable"></param>
		public void EnableTimeToAcqureOption(bool bEnable)
		{
			_bEnableAcquireDataOption = bEnable;
		}


		#region Calibration Queries

		/// <summary>
		/// Helper function that detects aborting.
		/// </summary>
		/// <param name="worker">Reference to the worker classes DoWork function.</param>
		/// <returns>True if the task was cancelled, false otherwise.</returns>
		private bool Aborted(BackgroundWorker worker)
		{
			if (worker.CancellationPending == true)
			{
				return true;
			}
			else
			{
				return false;
			}
		}

		/// <summary>
		/// Reads calibration data.
		/// </summary>
		/// <param name="worker">Reference to the worker classes DoWork function.</param>
		/// <returns>True if the query was a success, false otherwise.</returns>
		public bool ReadCalValues(BackgroundWorker worker)
		{
			bool ret = true;
		
			try
			{
				{
					double c0, c1, c2;
					for (int k = 0; k < RangesNumber; k++)
					{
						// Cancellation is checked around every single query. An abort or a failed
						// query returns false and leaves the tables partly updated.
						if (Aborted(worker)) return false;
						// The instrument numbers ranges from 1 to 13. The table index is k, from 0
						// to 12.
						if (!QueryCalValue (ECInstrument.eCalType.Magnitude,  k + 1, 0, out c0, false)) return false;
						if (Aborted(worker)) return false;
						if (!QueryCalValue (ECInstrument.eCalType.Magnitude, k + 1, 1, out c1, false)) return false;
						if (Aborted(worker)) return false;
						if (!QueryCalValue (ECInstrument.eCalType.Magnitude, k + 1, 2, out c2, false)) return false;
						if (Aborted(worker)) return false;
						MagCal[k].C0 = c0;
						MagCal[k].C1 = c1;
						MagCal[k].C2 = c2;

						if (!QueryCalValue (ECInstrument.eCalType.Phase, k + 1, 0, out c0, false)) return false;
						if (Aborted(worker)) return false;
						if (!QueryCalValue (ECInstrument.eCalType.Phase, k + 1, 1, out c1, false)) return false;
						if (Aborted(worker)) return false;
						if (!QueryCalValue (ECInstrument.eCalType.Phase, k + 1, 2, out c2, false)) return false;
						if (Aborted(worker)) return false;
						PhaseCal[k].C0 = c0;
						PhaseCal[k].C1 = c1;
						PhaseCal[k].C2 = c2;
					}
				
				}
			
			}
			catch (Exception)
			{
				ret = false;
			}
			
			return ret;
		}

		/// <summary>
		/// returns calibration values from the internal table (inidifcator)
		/// </summary>
		/// <param name="calType"></param>
		/// <param name="nCurrentRange"></param>
		/// <param name="nCoef"></param>
		/// <returns></returns>
		public double GetCalValueFromTable(ECInstrument.eCalType calType, int nCurrentRange, int nCoef)
		{ 
			CalibrationInfo calInfo = null;
			if (calType == eCalType.Magnitude)
			{
				// nCurrentRange is 1-based. Indexes outside 1 to 13 throw.
				calInfo = MagCal[nCurrentRange - 1];
			}
			else
			{
				calInfo = PhaseCal[nCurrentRange - 1]; 
			}

			if (nCoef == 0) { return calInfo.C0; }
			else if (nCoef == 1) { return calInfo.C1; }
			else if (nCoef == 2) { return calInfo.C2; }

			return 0;
		}
		/// <summary>
		/// sets calibration value to the internal table (indicator)
		/// </summary>
		/// <param name="calType"></param>
		/// <param name="nIndex"></param>
		/// <param name="nCoef"></param>
		/// <param name="val"></param>
		public void SetCalValueToTable(ECInstrument.eCalType calType, int nIndex,  int nCoef, double val)
		{
			CalibrationInfo calInfo = null;
			if (calType == eCalType.Magnitude )
			{ calInfo = MagCal[nIndex]; }
			else
			{ calInfo = PhaseCal[nIndex]; }
			if (nCoef == 0) { calInfo.C0 = val; }
			else if (nCoef == 1) { calInfo.C1 = val; }
			else if (nCoef == 2) { calInfo.C2 = val; }
		}
		/// <summary>
		/// Queries calibration values from the table of the EC300
		/// </summary>
		/// <param name="calType">Magnitude, Phase?</param>
		/// <param name="nCurrentRange">Range from 1 to 13</param>
		/// <param name="nCoef">Use 0 mostly</param>
		/// <param name="dVal">output value in double</param>
		/// <param name="bErrorQuery"></param>
		/// <returns></returns>
		public bool QueryCalValue(ECInstrument.eCalType calType, int nCurrentRange, int nCoef, 
			out double dVal, bool bErrorQuery = false)
		{
			String strFullCommand = String.Empty;
			String strOut = String.Empty;
			dVal = 0;
			if (calType == eCalType.Magnitude)
			{
				strFullCommand = "MAGCAL?";
			}
			else
				if (calType == eCalType.Phase)
				{
					strFullCommand = "PHZCAL?";
				}
			// With any other calType the command is empty, the query returns nonsense, and the
			// parse fails.
			bool bReturn = QueryCommand(strFullCommand + " " + nCurrentRange.ToString() + " " + nCoef.ToString() 
				+ " " + RemoteCommands.TERMINATOR, ref strOut, 3000);
			try 
			{
				dVal = Convert.ToDouble(strOut, System.Globalization.CultureInfo.InvariantCulture);
			}
			catch (Exception)
			{
				bReturn = false;
			}
			if (bErrorQuery && !bReturn)
			{ QueryError(string.Empty); }
			
			return bReturn;
		}

		/// <summary>
		/// writes calibration value to EC300(not table in program)
		/// </summary>
		/// <param name="calType"></param>
		/// <param name="nCurrentRange"></param>
		/// <param name="nCoef"></param>
		/// <param name="dVal"></param>
		/// <returns></returns>
		public bool SetCalValue(ECInstrument.eCalType calType, int nCurrentRange, int nCoef, double dVal)
		{
			String strFullCommand = String.Empty;
			if (calType == eCalType.Magnitude)
			{
				strFullCommand = "$MGCAL";
			}
			else
				if (calType == eCalType.Phase)
				{
					strFullCommand = "$PZCAL";
				}

			// Create the appropriate number of digits
			int NUMBER_OF_DIGITS = 6;
			string formatString = "0.";
			for ( int i = 0; i < NUMBER_OF_DIGITS; i++)
				formatString += '0';
			formatString += "e+00";

			int offset = InstrumentSettings.CurrentRangeConverter.OffsetIndex;
			// The converter offset maps the logical range to the instrument range. The local table
			// is updated at that range minus 1, and only when the command succeeded.
			int requestedRange = nCurrentRange + offset;

			bool bReturn = RunCommand(strFullCommand + " " + requestedRange.ToString() + " " + nCoef.ToString() + " "
				+ dVal.ToString(formatString) + RemoteCommands.TERMINATOR, true, 0, 3000);
			if (bReturn)
			{
				SetCalValueToTable(calType, requestedRange-1, nCoef, dVal);
			}
			return bReturn;
		}

		/// <summary>
		/// Saves cal. to the internal memory of EC300
		/// </summary>
		/// <returns></returns>
		public bool SaveCal()
		{
			return RunCommand("$CALSV " + RemoteCommands.TERMINATOR, true, 0, 3000);
		}

		/// <summary>
		/// Quieries booster state
		/// </summary>
		/// <returns>True if the firmware supports the booster,and it's query completes without error. False Otherwise</returns>
		public bool QueryBooster()
		{
			if (!_firmwareSupportsBooster)
				return false;
			// Uses the non-short-circuit &, so both queries run even when the first one fails.
			bool bReturn = QueryBoosterEnabled() & QueryBoosterType();		
			return bReturn;
		}
		/// <summary>
		/// SEts cell enabled mode in EC300
		/// </summary>
		/// <param name="enable"></param>
		/// <returns></returns>
		public bool SetCeEnab(bool enable)
		{
			int nval = (enable) ? 1 : 0;
			return RunCommand(RemoteCommands.CEENAB(nval), true, 0, 3000);
		}
		/// <summary>
		/// Queries cell enabled mode
		/// </summary>
		/// <param name="enabledCell"></param>
		/// <returns></returns>
		public bool QueryCeEnab(out bool enabledCell)
		{
			int value;
			bool bSucess = HelperQueryState(RemoteCommands.MakeQuery( 
				RemoteCommands.CEENAB(0), "\r\n") , out value, 3000);
			// A failed query leaves value at 0, so enabledCell reads false.
			enabledCell = (value == 1) ? true : false;
			return bSucess;
		}
		/// <summary>
		/// A function to send HeartBeat to instrument (not to conflict with PC timeout)
		/// </summary>
		/// <returns></returns>
		public bool SendHeartBeat()
		{
			bool ret = true;

			ComLink link = ActiveLink;
			if (link == null)
				throw new Exception("Cannot connect to the remote interface.");
			try
			{
				// This is sent without the communication lock or an error query, only to keep the
				// link from timing out.
				link.Write(RemoteCommands.NULCMD("HeartBeat"), true);
			}
			catch (Exception)
			{
				ret = false;
			}
			return ret;
		}
	}
	
	#endregion Calibration Queries

	#endregion Instrument class

}
//								eof
