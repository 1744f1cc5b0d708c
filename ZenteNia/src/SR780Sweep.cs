/*
 * Runs a swept-sine impedance measurement on an SR780 and streams the results to the UI. Run finds
 * a connected SR780, builds the frequency table, starts the sweep and then a 2 s timer. Each tick
 * asks the instrument for the latest measured index, reads the newly finished points into a shared
 * buffer and sets DataEvent. Run's loop waits on DataEvent or StopEvent, drains the buffer, turns
 * each point into a blob and reports the batch to the BackgroundWorker. Separate locks guard the
 * buffer, the ticks and the frequency indices.
 */
namespace ZenteNia
{
	using System;
	using System.Collections.Generic;
	using System.Text;
	using System.ComponentModel;
	using System.Runtime.Serialization;
	using System.Threading;
	using System.Diagnostics;
	using System.Timers;
	using System.Windows.Forms;
	using BelraBex;
	using ECUtilLib;


	[Serializable()]
	public class SR780Sweep : SR780Step
	{


		#region Time property	// extended to the Step class
		/// <summary>
		/// These four settings are hidden from the property grid; GetTotalMeasurementTime combines
		/// them to estimate how long one point takes.
		/// </summary>
		[Browsable(false),
		RefreshProperties(RefreshProperties.All),
		Description("Swept Sine Settle Time"),
		Category("Swept Sine Parameters"),
		DisplayName("Swept Sine Settle Time")]
		public TimeObservable SweptSineSettleTime
		{
			get { return _sweptSineSettleTime; }
			set { _sweptSineSettleTime = value; }
		}
		[Browsable(false),
		RefreshProperties(RefreshProperties.All),
		Description("Swept Sine Settle Cycles"),
		Category("Swept Sine Parameters"),
		DisplayName("Swept Sine Settle Cycles")]
		public int SweptSineSettleCycles
		{
			get { return _sweptSineSettleCycles; }
			set { _sweptSineSettleCycles = value; }
		}

		[Browsable(false),
		RefreshProperties(RefreshProperties.All),
		Description("Swept Sine Integration Time"),
		Category("Swept Sine Parameters"),
		DisplayName("Swept Sine Integration Time")]
		public TimeObservable SweptSineIntegrationTime
		{
			get { return _sweptSineIntegrationTime; }
			set { _sweptSineIntegrationTime = value; }
		}
		[Browsable(false),
		RefreshProperties(RefreshProperties.All),
		Description("Swept Sine Integration Cycles"),
		Category("Swept Sine Parameters"),
		DisplayName("Swept Sine Integration Cycles")]
		public int SweptSineIntegrationCycles
		{
			get { return _sweptSineIntegrationCycles; }
			set { _sweptSineIntegrationCycles = value; }
		}
		#endregion

		/// <summary>
		/// Set by Run from the instrument list; the timer ticks and index queries go through it.
		/// </summary>
		private  SR780Instrument instrument;
		private  Mutex gm;
		private  DateTime _startTime;
		private  double latestSamplingTime = 0.0;
		private List<SR780DataPoint> m_pointList = new List<SR780DataPoint>();
		/// <summary>
		/// Index of the next sweep point to read.
		/// </summary>
		private int currentFrequencyIndex;
		/// <summary>
		/// Last sweep index reported by the instrument, or -1 when none is known or the reply did
		/// not parse; reading continues while currentFrequencyIndex is below it.
		/// </summary>
		private int latestMeasuredIndex=-1;
		/// <summary>
		/// Point count taken from the settings; reaching it ends the run.
		/// </summary>
		private int nTotalNumber;
		private Stopwatch _stopWatch = new Stopwatch();
		/// <summary>
		/// While true, QueryRecentMeasuredIndex waits for the instrument to report index 0, bounded
		/// by the estimated time of one point.
		/// </summary>
		private bool bSweepFirst ;
		/// <summary>
		/// Raised by cancellation, a disabled timer or completion; a later tick with the timer
		/// still enabled turns it into StopEvent.
		/// </summary>
		private bool m_boolStop = false;
		private List<double> freqTable = new List<double>();
		private double ZI;
		private double ZR;
		private double Z;
		private double Frequency = -1.0;
		private double Phase;
		private System.Timers.Timer _timer;
		private List<string> debugDumpString = new List<string>();

		// for resolving concurrency issues

		private ManualResetEvent StopEvent = new ManualResetEvent(false);
		/// <summary>
		/// waitHandles places DataEvent at index 0 and StopEvent at 1, and WaitAny returns the
		/// lowest signalled index, so buffered data is drained before a stop is acted on.
		/// </summary>
		private ManualResetEvent DataEvent = new ManualResetEvent(false);
		private WaitHandle[] waitHandles;
		private System.Timers.ElapsedEventHandler timerHandler;
		/// <summary>
		/// Only write locks are taken, so each lock acts as an exclusive lock: rwLock guards
		/// m_pointList, timerLock serialises timer ticks and indexLock guards the frequency
		/// indices.
		/// </summary>
		protected ReaderWriterLock rwLock = new ReaderWriterLock();
		protected ReaderWriterLock timerLock = new ReaderWriterLock();
		protected ReaderWriterLock acquireLock = new ReaderWriterLock();
		protected ReaderWriterLock indexLock = new ReaderWriterLock();

		/// <summary>
		/// Each helper waits without timeout (-1); ReaderWriterLock requires the matching Unlock on
		/// the same thread.
		/// </summary>
		protected void LockBuffer()
		{
			rwLock.AcquireWriterLock(-1);
		}
		protected void UnlockBuffer()
		{
			rwLock.ReleaseWriterLock();
		}


		protected void LockTimer()
		{
			timerLock.AcquireWriterLock(-1);
		}

		protected void UnlockTimer()
		{
			timerLock.ReleaseWriterLock();
		}

		protected void LockAcquire()
		{
			acquireLock.AcquireWriterLock(-1);
		}

		protected void UnlockAcquire()
		{
			acquireLock.ReleaseWriterLock();
		}



		protected void LockIndex()
		{
			indexLock.AcquireWriterLock(-1);
		}

		protected void UnlockIndex()
		{
			indexLock.ReleaseWriterLock();
		}

		#region SR780 stuff
		// NOTE: this part escape from localization due to the time limitation

		private TimeObservable _sweptSineSettleTime = new TimeObservable(7.8125, TimeUnits.msec);
		/// <summary>
		/// Defaults: settle at least 7.8125 ms or 1 cycle, integration at least 15.625 ms or 10
		/// cycles.
		/// </summary>
		private int _sweptSineSettleCycles = 1;
		private TimeObservable _sweptSineIntegrationTime = new TimeObservable(15.625, TimeUnits.msec);
		private int _sweptSineIntegrationCycles = 10;

		#endregion

		#region the typical initialization

		public SR780Sweep()
			: base()
		{
			_title = "EIS experiment with SR780";

			CommonInit();
		}

		/// <summary>
		/// CommonInit also runs after deserialization because the timer and wait-handle array are
		/// created only there.
		/// </summary>
		protected SR780Sweep(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
			CommonInit();
		}
		public override void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			base.GetObjectData(info, context);
		}

		public override void RegisterObservables(LabProject project)
		{
		}

		/// <summary>
		/// Registers the standard observables through the base first, then creates the timer and
		/// the wait-handle array Run blocks on.
		/// </summary>
		protected void CommonInit()
		{
			// init the standard observable registration of the atomic step
			base.CommonInit();

			this._timer = new System.Timers.Timer();

			this.waitHandles = new System.Threading.WaitHandle[] { this.DataEvent, this.StopEvent };
			this._shortName = "sweep run";

		}
		#endregion

		#region related to execution
		/// <summary>
		/// Builds one string of MGRP 2,2 and OUTX 1, plus STRT only when RepeatMode1 is 0, each
		/// followed by the delimiter and the whole ending in the terminator; SendAll then sends
		/// them as separate commands.
		/// </summary>
		private bool SendStartCommand(BelraBex.LabInstrument instrument)
		{
			bool bResult = true;
			StringBuilder cmd = new StringBuilder();
			cmd.Append("MGRP 2,2");
			cmd.Append(RemoteCommands.DELIMITER);
			cmd.Append("OUTX 1");
			cmd.Append(RemoteCommands.DELIMITER);
			if (this.InstrumentSettings.RepeatMode1 == 0)
			{
				cmd.Append("STRT");
				cmd.Append(RemoteCommands.DELIMITER);
			}
			cmd.Append(RemoteCommands.TERMINATOR);
			this.SendAll(instrument, cmd.ToString(), true);

			return bResult;
		}

		/// <summary>
		/// Returns false when no connected SR780 is in the list. A virtual link is handed to
		/// VirtualRun and Run returns true. Otherwise the settings are applied, the frequency table
		/// is built, the sweep is started, and this thread blocks in the wait loop until StopEvent,
		/// then returns true.
		/// </summary>
		protected override bool Run(List<LabInstrument> instrumentList, LabControl parentCtl, System.ComponentModel.BackgroundWorker worker)
		{
			// check instrument connection status
			foreach (LabInstrument inst in instrumentList)
			{
				// Only the first SR780 in the list is used.
				if (inst is SR780Instrument)
				{
					this.instrument = (SR780Instrument)inst;
					break;
				}
			}
			if (this.instrument == null || this.instrument.IsConnected() == false)
				return false;
			BelraBex.ComLink link = this.instrument.ActiveLink;
			if (link is BelraBex.ECVirtualLink)
			{
				BelraBex.ECVirtualLink vLink = (BelraBex.ECVirtualLink)link;
				this.VirtualRun(vLink, instrumentList, parentCtl, worker);
				return true;
			}
			// apply other settings into the instrument
			this.InstrumentSettings.UpdateInstrument(this.instrument);

			// Indices and the first-sweep flag are reset before the initial index query relies on
			// them.
			this.currentFrequencyIndex = 0;
			this.latestMeasuredIndex = -1;
			bSweepFirst = true;

			this.nTotalNumber = this.InstrumentSettings.PointNumber;
			double freq_start = this.InstrumentSettings.FrequencyStart;
			double freq_stop = this.InstrumentSettings.FrequencyStop;
			this.freqTable.Clear();
			for (int n = 0; n < nTotalNumber; n++)
			{
				this.freqTable.Add(0);
			}
			if (this.InstrumentSettings.FreqType == SR780Instrument.FrequencyType.Logarithmic)
			{
				// Logarithmic spacing multiplies by a fixed ratio: start 10 Hz, stop 1000 Hz and 3
				// points give ratio 10 and the table 10, 100, 1000 Hz.
				double Ratio = Math.Pow((freq_stop / freq_start), 1.0 / (nTotalNumber - 1));
				for (int n = 0; n < nTotalNumber; n++)
				{
					freqTable[n] = freq_start * Math.Pow(Ratio, n);
				}

			}
			else
			{
				for (int n = 0; n < nTotalNumber; n++)
				{
					// Linear spacing adds equal steps: 10 to 30 Hz over 3 points gives 10, 20, 30
					// Hz.
					freqTable[n] = freq_start + n * (freq_stop - freq_start) / (nTotalNumber - 1);
				}
			}

			this.SendStartCommand(instrument);

			this.instrument.SendSettings();
			this.bSweepFirst = true;
			this._samplingRate.getValue(TimeUnits.msec);

			if (link == null)
				return false;

			// Ticks come 2 s apart, and one tick may read several points.
			int timerInterval = 2000;   // just fake value 2 second

			this._timer.Interval = timerInterval;
			this.Frequency = 0.0;
			this.ZR = 0.0;
			this.ZI = 0.0;
			this.Z = CalcAmplitude(this.ZR, this.ZI);
			this.m_boolStop = false;
			this.m_pointList.Clear();

			// Clear all existing data and observables at the beginning of a
			// run, but keep the registered observables.
			this.ClearData();
			debugDumpString.Clear();

			this.latestSamplingTime = 0.0;

			// Runs with bSweepFirst true, so it blocks until the instrument reports index 0 or the
			// estimated time of the first point has passed.
			QueryRecentMeasuredIndex(worker);

			SR780DataPoint[] pointList = null;

			// The anonymous handler passes the instrument and worker on to the tick method; it is
			// kept in a field so the same delegate can be detached after the loop.
			this.timerHandler = new System.Timers.ElapsedEventHandler(delegate(Object sender, System.Timers.ElapsedEventArgs e)
			{
				_timer_Elapsed(sender, e, instrument, worker);
			});


			// Initialize the StopEvent in order to allow the Timer to report
			this.StopEvent.Reset();
			// Point times are measured in microseconds from this moment.
			this._startTime = DateTime.Now;
			this._timer.Elapsed += timerHandler;
			this._timer.Enabled = true;
			this._timer.Start();

			List<LabDataBlob> blobList = new List<LabDataBlob>();
			while (true)
			{
				// A result of 1 means StopEvent; 0 means new data is buffered.
				if (System.Threading.WaitHandle.WaitAny(waitHandles) == 1)
				{
					this._timer.Stop();
					this._timer.Enabled = false;
					break;
				}


				// The buffer is copied and cleared and DataEvent is reset while rwLock is held, so
				// a tick that adds points afterwards sets the event again and nothing is missed.
				// Blob building happens after the lock is released.
				this.LockBuffer();
				if (this.m_pointList != null && this.m_pointList.Count > 0)
				{
					pointList = this.m_pointList.ToArray();
					this.m_pointList.Clear();
					this.DataEvent.Reset();
					this.UnlockBuffer();

					blobList.Clear();
					for (int n = 0; n < pointList.Length; n++)
					{
						LabDataBlob blob = new LabDataBlob();
						this.Processing(blob, pointList[n]);
						blobList.Add(blob);
					}
					// here we enough data to meet for UI
					worker.ReportProgress(0, blobList.ToArray());
				}
				else
				{
					this.UnlockBuffer();
				}
			}

			if (this._timer.Enabled == true)
				this._timer.Enabled = false;
			// Detaching the handler keeps a later Run from adding a second subscription to the
			// same timer.
			this._timer.Elapsed -= timerHandler;

			return true;
		}
		/// <summary>
		/// eFirst requests one point at a time by index; eSecond reads the whole display in one
		/// reply.
		/// </summary>
		private enum eStrategy
		{
			eFirst = 1,
			eSecond = 2,
		}
		/// <summary>
		/// Reads points from currentFrequencyIndex up to, but not including, latestMeasuredIndex
		/// and returns them, or null when none are ready. Cancellation, a failed index query or the
		/// end of the sweep return null, and the first two also raise m_boolStop. If the instrument
		/// is not ahead of the current index, it is queried again, and null is returned if it still
		/// is not. An exception zeroes ZR, ZI and Z and returns the points read so far.
		/// </summary>
		private SR780DataPoint[] AcquireData(eStrategy strategy, double nElapsed, double SamplingTime, ComLink aLink, BackgroundWorker _worker)
		{

			if (_worker.CancellationPending == true)
			{
				m_boolStop = true;
				return null;
			}

			List<SR780DataPoint> pointList = null;
			long durationUsec = (long)this.Duration.getValue(TimeUnits.usec);
			bool boolExit = false;
			try
			{
				if (this.currentFrequencyIndex >= this.nTotalNumber || m_boolStop == true)
				{
					boolExit = true;
					nElapsed = durationUsec;
					return null;
				}
				if (this.latestMeasuredIndex <= this.currentFrequencyIndex)
				{
					if (this.QueryRecentMeasuredIndex(_worker) == false)
					{
						m_boolStop = true;
						return null;
					}
					if (this.latestMeasuredIndex <= this.currentFrequencyIndex)
						return null;
				}
				StringBuilder buffer = new StringBuilder();
				while (!(boolExit || currentFrequencyIndex >= latestMeasuredIndex))
				{
					using (CDummyDisposable md = new CDummyDisposable())
					{
						// grab data from vector A
						if (strategy == eStrategy.eFirst)
						{
							aLink.Write(String.Format("DSPY? 0,{0}\r", this.currentFrequencyIndex), true);

							buffer.Clear();
							byte[] TER = new byte[2] { 0x0d, 0x0a };    // {CR,LF}
							// With eFirst, each point is requested by index and read up to CR LF.
							// An empty read waits 5 s and returns the points read so far, so the
							// same index is retried on the next tick.
							int count = aLink.ReadLine(ref buffer, 3000, TER);
							if (count == 0)
							{
								Thread.Sleep(5000);
								return pointList != null ? pointList.ToArray() : null;
							}
							// y value mean something like resistance
							string[] words = buffer.ToString().Split(new char[] { ',' });
							// The reply is split on commas. The first field is the real part, and
							// a second field, if present, is the imaginary part; otherwise the
							// imaginary part is 0. Both are parsed with the invariant culture.
							this.ZR = Convert.ToDouble(words[0], System.Globalization.CultureInfo.InvariantCulture);
							if (words.Length == 2)
							{
								this.ZI = Convert.ToDouble(words[1], System.Globalization.CultureInfo.InvariantCulture);
							}
							else
							{
								this.ZI = 0.0;
							}


							if (pointList == null)
								pointList = new List<SR780DataPoint>();
							SR780DataPoint point = new SR780DataPoint();
							// Frequency comes from the table at the current index, and time is
							// wall-clock microseconds since _startTime.
							point.Frequency = this.freqTable[this.currentFrequencyIndex];
							point.ZR = this.ZR;
							point.ZI = this.ZI;
							point.Z = this.CalcAmplitude(ZR, ZI);
							point.Phase = this.CalcPhase(ZR, ZI);
							double Telapsed = DateTime.Now.Subtract(_startTime).TotalMilliseconds * 1000;   // in usec

							point.Time = Telapsed;
							pointList.Add(point);

							// The index is advanced under indexLock, which
							// QueryRecentMeasuredIndex and GetTotalMeasurementTime also take.
							LockIndex();
							this.currentFrequencyIndex++;
							UnlockIndex();
						}
						else if (strategy == eStrategy.eSecond)
						{
							aLink.Write("DSPY? 0\r", true);
							buffer.Clear();
							int count = aLink.ReadLine(ref buffer, 3000);
							if (count == 0)
							{
								Thread.Sleep(5000);
								return null;
							}
							string[] words = buffer.ToString().Split(new char[] { ',' });
							if (pointList == null)
								pointList = new List<SR780DataPoint>();
							// Fields come in real and imaginary pairs, so point n uses words 2n
							// and 2n+1: n = 3 reads words 6 and 7.
							for (int n = this.currentFrequencyIndex; n <= this.latestMeasuredIndex; n++)
							{
								int inew = n + n;

								this.ZR = Convert.ToDouble(words[inew], System.Globalization.CultureInfo.InvariantCulture);
								this.ZI = Convert.ToDouble(words[inew + 1], System.Globalization.CultureInfo.InvariantCulture);
								SR780DataPoint point = new SR780DataPoint();
								point.Frequency = this.freqTable[this.currentFrequencyIndex];
								point.ZR = this.ZR;
								point.ZI = this.ZI;
								point.Z = this.CalcAmplitude(ZR, ZI);
								point.Phase = this.CalcPhase(ZR, ZI);
								point.Time = nElapsed;
								pointList.Add(point);
							}
							LockIndex();
							// The index jumps to latestMeasuredIndex, and the loop ends after this
							// single reply.
							this.currentFrequencyIndex = this.latestMeasuredIndex;
							UnlockIndex();

							boolExit = true;

						}

					}
				}

			}
			catch (Exception)
			{
				this.ZR = 0.0;
				this.ZI = 0.0;
				this.Z = 0.0;
			}
			if (pointList != null)
				return pointList.ToArray();
			else
				return null;
		}

		/// <summary>
		/// Estimates one point's duration at the current frequency. Settle is the larger of the
		/// settle time and settle cycles divided by frequency; integration is found the same way;
		/// the two are added. At 100 Hz with the defaults, settle is max(7.8125, 1/100*1000 = 10) =
		/// 10 ms and integration is max(15.625, 10/100*1000 = 100) = 100 ms, giving 110 ms. A zero
		/// frequency uses the time values alone.
		/// </summary>
		private double GetTotalMeasurementTime()
		{
			LockIndex();
			double settleMs = this.SweptSineSettleTime.getValue(TimeUnits.msec);
			double settleCyclesMs = 0.0;
			if (this.freqTable[currentFrequencyIndex] != 0)
				settleCyclesMs = this.SweptSineSettleCycles / this.freqTable[currentFrequencyIndex] * 1000.0;
			if (settleMs < settleCyclesMs)
				settleMs = settleCyclesMs;

			double integrationMs = this.SweptSineIntegrationTime.getValue(TimeUnits.msec);
			double integrationCyclesMs = 0.0;
			if (this.freqTable[currentFrequencyIndex] != 0)
				integrationCyclesMs = this.SweptSineIntegrationCycles / this.freqTable[currentFrequencyIndex] * 1000.0;
			if (integrationMs < integrationCyclesMs)
				integrationMs = integrationCyclesMs;

			double retval = settleMs + integrationMs;
			UnlockIndex();

			return retval;

		}
		/// <summary>
		/// Sends SSFR? and parses the reply into latestMeasuredIndex, holding indexLock for each
		/// query. On the first sweep it polls every 100 ms until the index is 0 or the stopwatch
		/// passes the estimated point time; otherwise one parsed reply ends the loop. An unparsable
		/// reply sets -1 and queries again at once. Returns false only when the worker is
		/// cancelled.
		/// </summary>
		private bool QueryRecentMeasuredIndex(BackgroundWorker _worker)
		{

			bool bResult = true;
			bool bRetry = true;

			double nTime = 0.0;
			if (bSweepFirst == true)
			{
				nTime = GetTotalMeasurementTime();
				this._stopWatch.Restart();
			}
			while (bRetry == true)
			{
				LockIndex();
				if (_worker.CancellationPending == true)
				{
					bRetry = false;
					bResult = false;
				}
				else
				{
					string buffer = string.Empty;
					this.instrument.QueryCommand("SSFR?\r", ref buffer, 3000);

					try
					{
						this.latestMeasuredIndex = int.Parse(buffer);
						if (bSweepFirst == true && this.latestMeasuredIndex == 0)
						{
							bSweepFirst = false;
							bRetry = false;
						}
						else if (bSweepFirst == true && this.latestMeasuredIndex != 0)
						{
							bRetry = true;
							if (this._stopWatch.Elapsed.TotalMilliseconds > (int)nTime)
							{
								bRetry = false;
								bSweepFirst = false;
							}
							else
								System.Threading.Thread.Sleep(100);
						}
						else
						{
							bRetry = false;
						}
					}
					catch (Exception)
					{
						this.latestMeasuredIndex = -1;

					}
				}
				UnlockIndex();
			}
			return bResult;
		}
		/// <summary>
		/// Runs under timerLock so ticks never overlap. A disabled timer only raises m_boolStop, a
		/// raised flag sets StopEvent, and cancellation does both. Otherwise the tick reads new
		/// points, appends them to m_pointList under rwLock and sets DataEvent. Once every point is
		/// read, it stops the timer and sets StopEvent.
		/// </summary>
		private void _timer_Elapsed(Object sender, ElapsedEventArgs e, SR780Instrument instrument, BackgroundWorker _worker)
		{
			this.LockTimer();
			if (this._timer.Enabled != true)
			{
				this.m_boolStop = true;
				this.UnlockTimer();
				return;
			}
			if (this.m_boolStop == true)
			{
				this.StopEvent.Set();
				this.UnlockTimer();
				return;
			}
			if (_worker.CancellationPending == true)
			{
				this.m_boolStop = true;
				this.StopEvent.Set();
				this.UnlockTimer();
				return;
			}


			TimeSpan span = new TimeSpan();
			DateTime now = DateTime.Now;
			span = (now - this._startTime);
			// convert to Microsecond
			int nElapsed = (int)span.TotalMilliseconds * 1000;
			SR780DataPoint[] pointList = this.AcquireData(eStrategy.eFirst, nElapsed, this.SamplingRate.getValue(TimeUnits.usec), instrument.ActiveLink, _worker);
			this.LockBuffer();
			if (pointList != null)
			{
				this.m_pointList.AddRange(pointList);
				this.DataEvent.Set();
			}
			this.UnlockBuffer();

			// Set StopEvent if enough data is acquired
			if (this.currentFrequencyIndex >= this.nTotalNumber)
			{
				this.m_boolStop = true;
				this._timer.Stop();
				this._timer.Enabled = false;
				this.StopEvent.Set();
				this.UnlockTimer();
				return;
			}
			this.UnlockTimer();

			return;
		}

		/// <summary>
		/// The virtual-link path takes no measurement and reports false.
		/// </summary>
		public override bool VirtualRun(ECVirtualLink virtLink, List<LabInstrument> instrumentList, LabControl parentCtl, System.ComponentModel.BackgroundWorker worker)
		{
			return false;
		}
		/// <summary>
		/// Magnitude of the complex impedance: ZR 3 and ZI 4 give 5.
		/// </summary>
		public double CalcAmplitude(double ZR, double ZI)
		{
			return (Math.Sqrt(ZR * ZR + ZI * ZI));
		}
		/// <summary>
		/// Phase in degrees from atan2, ranging from -180 to 180: ZR 0 and ZI 1 give 90.
		/// </summary>
		public double CalcPhase(double ZR, double ZI)
		{
			return Math.Atan2(ZI, ZR) / Math.PI * 180.0;
		}

		#endregion
	}
}
