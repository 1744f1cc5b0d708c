/*
 * Produces simulated signal values for a time. The abstract base holds duration, sampling rate and
 * noise settings, and its constructor turns on Gaussian noise and creates one random generator for
 * the instance. Each subclass overrides getValue to compute a noise-free value and then perturbs
 * it with the shared noise settings, either absolutely as val + A·n or relatively as val·(1 +
 * A·n). NormalPulseGenerator builds a stepped pulse train from three times and two voltages, and
 * StepGenerator returns a straight line in time.
 */
namespace BelraBex
{
    #region func delegate 1 param
    public delegate double FuncDelegate(double x);
    #endregion

    #region func delegate 2 param
    public delegate double Func2Delegate(double x, double y);
    #endregion

    #region WaveGenerator

    // wrapper for wave generator(sweep, step, pulse, sampling, etc)
    public abstract class WaveGenerator
    {
        #region Noise Generator
        /// <summary>
        /// The constructor sets this to true, so noise is applied by default. NoiseAmplitude starts
        /// at 0, however, so with A = 0 both formulas give back val unchanged until an amplitude is
        /// set.
        /// </summary>
        protected bool _bNoiseGenerator;
        protected ECUtilLib.CRandomGenerator _randomGenerator;
        public enum eNoiseTypeAmplitude
        {
            eRelative,
            eAbsolute
        }
        public eNoiseTypeAmplitude NoiseTypeAmplitude
        {
            get { return _noiseTypeAmplitude; }
            set { _noiseTypeAmplitude = value; }
        }
        protected eNoiseTypeAmplitude _noiseTypeAmplitude;
        private enum eNoise
        {
            eNone,
            eGaussian
        }
        private eNoise NoiseType
        {
            get { return _noiseType; }
            set { _noiseType = value; }
        }
        /// <summary>
        /// The random generator is created only when none exists, so repeated calls keep the same
        /// one.
        /// </summary>
        private void StartGenerator()
        {
            _bNoiseGenerator = true; _noiseType = eNoise.eGaussian;
            if (_randomGenerator == null)
                _randomGenerator = new ECUtilLib.CRandomGenerator();
        }
        private void StopGenerator() { _bNoiseGenerator = false; _noiseType = eNoise.eNone; }

        private eNoise _noiseType;
        #endregion

        public double NoiseAmplitude
        {
            get { return _noiseAmplitude; }
            set { _noiseAmplitude = value; }
        }
        private double _noiseAmplitude;
        public TimeObservable Duration
        {
            get { return _duration; }
            set { _duration = value; }
        }
        private TimeObservable _duration; // duration
        public double SamplingRate
        {
            get { return _samplingRate; }
            set { _samplingRate = value; }
        }
        private double _samplingRate;

        public WaveGenerator()
        {
            StartGenerator();
        }
        /// <summary>
        /// Base value is 0; subclasses supply the real waveform.
        /// </summary>
        public virtual double getValue(double time, LabUnits units) { return 0; }
    }

    public class NormalPulseGenerator : WaveGenerator
    {
        public NormalPulseGenerator()
        {
        }
        /// <summary>
        /// Zero is ignored, which leaves the previous step count in place.
        /// </summary>
        public uint Steps
        {
            get { return _nsteps; }
            set { if (value > 0) _nsteps = value; }
        }
        private uint _nsteps;
        public TimeObservable T1
        {
            get { return _T1; }
            set { _T1 = value; }
        }
        public TimeObservable T2
        {
            get { return _T2; }
            set { _T2 = value; }
        }
        public TimeObservable T3
        {
            get { return _T3; }
            set { _T3 = value; }
        }
        public VoltageObservable E1
        {
            get { return _E1; }
            set { _E1 = value; }
        }
        public VoltageObservable E2
        {
            get { return _E2; }
            set { _E2 = value; }
        }
        private TimeObservable _T1, _T2, _T3;
        private VoltageObservable _E1, _E2;

        /// <summary>
        /// units must be a TimeUnits value or the cast throws. All five times and voltages must be
        /// set, and T2 + T3 must be greater than 0. Times are compared in ms and voltages in V.
        /// Example: T1=10, T2=20, T3=30 ms, E1=0.1 V, E2=0.05 V. At 75 ms the offset is 65, npul=1
        /// and the remainder is 15 ≤ 30, giving 0.15 V. At 100 ms the remainder is 40 &gt; 30,
        /// giving 0.1 V.
        /// </summary>
        public override double getValue(double time, LabUnits units)
        {
            TimeObservable t = new TimeObservable(time, (TimeUnits)units);
            double val = 0.0;
            double clock_time = t.getValue(TimeUnits.msec);
            double Eo = _T1.getValue(TimeUnits.msec);
            double Eh = _T2.getValue(TimeUnits.msec);
            double Eh_plus_EL = _T3.getValue(TimeUnits.msec);
            double V_base = _E1.getValue(VoltageUnits.V);
            double V_pulse = _E2.getValue(VoltageUnits.V);
            if (clock_time < Eo)
            {
                val = V_base;
            }
            else 
            {
                // The offset is never negative here, so the cast's truncation acts as a floor.
                int npul = (int)((clock_time - Eo) / (Eh + Eh_plus_EL));  // Integer divide to find out how many pulse periods.
                // The boundary is inclusive, so a remainder exactly equal to T3 still gets the
                // stepped level. In period 0 the step adds 0·E2, so the value equals the base.
                if (clock_time - Eo - npul * (Eh + Eh_plus_EL) <= Eh_plus_EL) 
                {
                    val = V_base + npul * V_pulse;
                }
                else
                {
                    val = V_base; 
                }
            }

            // adding noise
            if (_bNoiseGenerator)
            {
                if (_noiseTypeAmplitude == eNoiseTypeAmplitude.eAbsolute)
                    val += NoiseAmplitude * _randomGenerator.GetNormal();
                else
                    val = (NoiseAmplitude * _randomGenerator.GetNormal() + 1) * val;
            }

            return val;
        }
    }
    #endregion

    #region StepGenerator
    public class StepGenerator : WaveGenerator
    {
        public double B
        {
            get { return _b; }
            set { _b = value; }
        }
        private double _b;// constant in f(x) = Bx+X0
        public double X0
        {
            get { return _x0; }
            set { _x0 = value; }
        }
        private double _x0;//y-intercept in f(x) = Bx + x0
        public StepGenerator()
        {
        }
        public override double getValue(double time, LabUnits units)
        {
            // The time is used as given and units is ignored. Example: B=2, X0=1 and time 3 give 7
            // before noise.
            double val = time * _b + _x0;

            // adding noise
            if (_bNoiseGenerator)
            {
                if (_noiseTypeAmplitude == eNoiseTypeAmplitude.eAbsolute)
                    val += NoiseAmplitude * _randomGenerator.GetNormal();
                else
                    val = (NoiseAmplitude * _randomGenerator.GetNormal() + 1) * val;
            }
            return val;
        }
    }
	#endregion
}
