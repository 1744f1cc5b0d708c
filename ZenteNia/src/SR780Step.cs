/*
 * Defines the base step for SR780 experiments. It holds the per-experiment instrument settings,
 * duration, sampling rate and settle time, and registers the standard frequency, impedance, phase
 * and time observables. Processing turns each acquired SR780DataPoint into observables, puts time
 * first in each blob and also stores the Simple ones in the step data. SendAll sends a combined
 * command string to an instrument one command at a time. Serialization writes duration, data and
 * instrument settings, and on load the settings are pointed back at the step.
 */
namespace ZenteNia
{
	using System;
	using System.Collections.Generic;
	using System.ComponentModel;
	using System.Runtime.Serialization;
	using System.Windows.Forms;
	using BelraBex;


	public class SR780Step : SR780Action, IStep
	{
		/// <summary>
		/// Created in the public constructor with this step as owner; on deserialization it is read
		/// back, then re-linked to the step and initialised.
		/// </summary>
		protected SR780InstrumentSettings _instrumentSettings = null;
		[RefreshProperties(RefreshProperties.All),
		Description("Instrument Settings"),
		Category("Instrument Settings"),
		DisplayName("Parameters (Per experiment)")]
		public SR780InstrumentSettings InstrumentSettings
		{
			get { return _instrumentSettings; }
			set { _instrumentSettings = value; }
		}

		[ReadOnly(false),
		Description("Time duration of the  run"),
		Category("General")]
		public override BelraBex.TimeObservable Duration
		{
			get { return _duration; }
			set { _duration = value; }
		}

		[Browsable(true)]
		public override TimeObservable SamplingRate
		{
			get
			{
				return _samplingRate;
			}
			set
			{
				_samplingRate = value;
				// Values under 1024 µs are raised after the field is set: the passed object itself
				// is assigned 1024 µs, so a 500 µs request becomes 1024 µs.
				if (value.getValue(TimeUnits.usec) < 1024)
				{
					value.Assign(1024, TimeUnits.usec);
				}
			}
		}
		private void ClearObservableList()
		{
			_observableMap.Clear();
		}


		/// <summary>
		/// The settle time when performing the swept sine.
		/// When SR780 is conducting the swept sine,
		/// it delays for the amount of time before conducting the actual measurement.
		/// </summary>
		[Description("The settle time for SR780"),
		Category("Parameters")]
		public virtual TimeObservable SettleTime
		{
			get { return _settle; }
			set { _settle = value; }
		}

		/// <summary>
		/// Splits the combined string at both the delimiter and the terminator and drops empty
		/// pieces. Each piece is sent with the terminator appended and a 3000 timeout. A string
		/// built as A, delimiter, B, terminator gives two RunCommand calls, "A" and "B", each
		/// ending in the terminator. Any exception stops the remaining commands and returns false,
		/// so true means every piece was sent without throwing.
		/// </summary>
		public bool SendAll(LabInstrument instrument, string totalCommands, bool bConsole = true)
		{
			try
			{
				string[] commands = totalCommands.Split(new string[] { RemoteCommands.DELIMITER, RemoteCommands.TERMINATOR },
					StringSplitOptions.RemoveEmptyEntries);
				for (int n = 0; n < commands.Length; n++)
				{
					instrument.RunCommand(commands[n] + RemoteCommands.TERMINATOR, true, 0, 3000);
				}
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}

		protected TimeObservable _elapsedTime = new TimeObservable(ObservableTag.T, 0, TimeUnits.msec);
		/// <summary>
		/// Settle time starts at 0 s and is exposed through SettleTime.
		/// </summary>
		protected TimeObservable _settle = new TimeObservable(0, TimeUnits.sec);

		private int[] _gatetable = { 100, 1000, 10000 };



		/// <summary>
		/// Lists of observables keyed by name; RegisterObservableList adds to it and
		/// ClearObservableList empties it.
		/// </summary>
		private Dictionary<string, List<LabObservable>> _observableMap = new Dictionary<string, List<LabObservable>>();

		/// <summary>
		/// Both the data container and the instrument settings receive this step as their owner.
		/// </summary>
		public SR780Step()
		{
			this._dataNew = new SR780Data(this);
			this._instrumentSettings = new SR780InstrumentSettings(this);
		}
		/// <summary>
		/// Dictionary.Add throws if the name is already present, so each name can be added only
		/// once until ClearObservableList empties the map.
		/// </summary>
		private void RegisterObservableList(ObservableType type, string name, List<LabObservable> list)
		{
			_observableMap.Add(name, list);
		}

		/// <summary>
		/// Reads back the three keys written by GetObjectData; the settings object is then given
		/// this step as its Experiment and its Init runs before use.
		/// </summary>
		protected SR780Step(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
			_duration = (TimeObservable)info.GetValue("duration", typeof(TimeObservable));
			_dataNew = (LabData)info.GetValue("data", typeof(LabData));
			_instrumentSettings = (SR780InstrumentSettings)info.GetValue("InstrumentSettings", typeof(SR780InstrumentSettings));
			_instrumentSettings.Experiment = this;
			_instrumentSettings.Init();
		}
		/// <summary>
		/// Key names must match those read in the deserialization constructor.
		/// </summary>
		public override void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			base.GetObjectData(info, context);

			info.AddValue("duration", this._duration);
			info.AddValue("data", this._dataNew);
			info.AddValue("InstrumentSettings", this._instrumentSettings);
		}

		/// <summary>
		/// Registers six observable descriptions: frequency on the secondary axis, impedance
		/// magnitude and its real and imaginary parts on the primary axis, phase in degrees on the
		/// arc axis, and time in microseconds on the time axis. The T entry is the one Processing
		/// moves to the front of each blob.
		/// </summary>
		protected void CommonInit()
		{
			this.RegisterObservable(new SR780LabObservableInfo(ObservableState.Visible, ObservableTag.F, ObservableType.SystemFrequency, FrequencyUnits.Hz,
				typeof(double), AxisType.secondary, ObservableInfoType.Simple, "", true, true));
			this.RegisterObservable(new SR780LabObservableInfo(ObservableState.Visible, ObservableTag.Z, ObservableType.Resistance, ResistanceUnits.Ohm,
				typeof(double), AxisType.primary, ObservableInfoType.Simple, "", true, true));
			this.RegisterObservable(new SR780LabObservableInfo(ObservableState.Visible, ObservableTag.ZR, ObservableType.Resistance, ResistanceUnits.Ohm,
				typeof(double), AxisType.primary, ObservableInfoType.Simple, "", true, true));
			this.RegisterObservable(new SR780LabObservableInfo(ObservableState.Visible, ObservableTag.ZI, ObservableType.Resistance, ResistanceUnits.Ohm,
				typeof(double), AxisType.primary, ObservableInfoType.Simple, "", true, true));
			this.RegisterObservable(new SR780LabObservableInfo(ObservableState.Visible, ObservableTag.PHASE, ObservableType.SystemPhase, AngleUnits.Degrees,
				typeof(double), AxisType.arc, ObservableInfoType.Simple, "", true, true));

			this.RegisterObservable(new SR780LabObservableInfo(ObservableState.Visible, ObservableTag.T, ObservableType.Vector2, TimeUnits.usec,
						typeof(double), AxisType.time, ObservableInfoType.Simple, "", true, true));
		}
		/// <summary>
		/// ClearData empties the stored data at once, whereas MarkToClear only sets the data
		/// object's clear flag.
		/// </summary>
		public override void ClearData()
		{
			if (_dataNew != null)
				_dataNew.ClearData();
		}

		public override void MarkToClear()
		{
			if (_dataNew != null)
				_dataNew.ClearFlag = true;
		}

		public override TimeObservable GetTotalStepTime()
		{
			return this.Duration;
		}

		protected override bool Run(List<LabInstrument> instrumentList, LabControl parentCtl, System.ComponentModel.BackgroundWorker worker)
		{
			return base.Run(instrumentList, parentCtl, worker);
		}

		protected virtual void Preprocessing()
		{
		}

		/// <summary>
		/// List and List2 ordinates are computed fresh: a new data point carrying only the time in
		/// microseconds is built, the requested index is set on the info, and the info's own
		/// Processing yields the value. Every other type uses the base lookup.
		/// </summary>
		public override LabObservable GetObservable(
			ObservableInfo abcissaInfo,
			ObservableInfo ordinateInfo,
			LabObservable timeObservable,
			int index)
		{

			if (ordinateInfo.ObservableInfoType == ObservableInfoType.List
				|| ordinateInfo.ObservableInfoType == ObservableInfoType.List2)
			{
				SR780DataPoint point = new SR780DataPoint();
				point.Time = timeObservable.getValue(BelraBex.TimeUnits.usec);
				ordinateInfo.Index = index;
				return ordinateInfo.Processing(this, point);
			}
			// else...
			return base.GetObservable(abcissaInfo, ordinateInfo, timeObservable, index);

		}

		/// <summary>
		/// Computes one observable per registered info from the point. Invisible infos are skipped,
		/// and so are hidden ones unless they are Simple. The time observable is held back and
		/// inserted at position 0 after the loop, so each blob starts with time; the others are
		/// appended in info order. Simple observables, time included, are also stored in the step
		/// data between LockData and UnlockData.
		/// </summary>
		protected virtual void Processing(LabDataBlob blob, SR780DataPoint point)
		{
			LabObservable timeSteps = null;   // one for each step
			foreach (ObservableInfo info in this._list)
			{
				if (info.ObsState == ObservableState.Invisible)
					continue;
				if (info.BVisible == false
					&& info.ObservableInfoType != ObservableInfoType.Simple
					)
					continue;

				LabObservable obs = info.Processing(this, point); // for _timeStamp
				if (obs == null)
					continue;
				if (info.Tag == ObservableTag.T)
				{
					timeSteps = obs;
					if (info.ObservableInfoType == ObservableInfoType.Simple)
					{
						this._dataNew.LockData();
						this._dataNew.StoreObservable(obs);
						this._dataNew.UnlockData();
					}
				}
				else
				{
					blob.AddObservable(obs);
					if (info.ObservableInfoType == ObservableInfoType.Simple)
					{
						this._dataNew.LockData();
						this._dataNew.StoreObservable(obs);
						this._dataNew.UnlockData();
					}
				}
			}
			blob.InsertObservable(0, timeSteps);
		}

		#region IStep Members

		/// <summary>
		/// The IStep members forward to this class or its base, exposing the step's locking,
		/// observable lists and values through the interface.
		/// </summary>
		void IStep.LockStepData()
		{
			this.LockStepData();
		}

		void IStep.UnlockStepData()
		{
			this.UnlockStepData();
		}

		List<LabObservable> IStep.getObservableList(ObservableInfo info)
		{
			return base.getObservableList(info);
		}


		List<LabObservable> IStep.getTimeStampList(ObservableInfo info)
		{
			return base.getTimeStampList(info);
		}

		List<LabObservable> IStep.getTimeStampList()
		{
			return base.getTimeStampList();
		}

		double IStep.GetObservableValue(ObservableInfo info)
		{
			return this.GetObservableValue(info);
		}

		#endregion
	}
}
