/*
 * Defines an abstract base for calibration tools bound to a LabInstrument. Every virtual step
 * (opening a session, starting, counting and running steps, stopping, closing) defaults to false
 * or zero, so subclasses override only what they support.
 */
namespace BelraBex
{
    public abstract class LabCalibrationTool
    {
        protected LabInstrument _instrument;

        public LabInstrument Instrument
        {
            get { return _instrument; }
            set { _instrument = value; }
        }

        public LabCalibrationTool()
        {

        }

        public virtual bool StartCalibration() { return false; }
        public virtual int GetCalibrationStepsCount() { return 0; }
        public virtual int GetTotalCalibrationStepsCount() { return 0; }
        public virtual bool RunStep(int i) { return false; }
        public virtual bool StopCalibration() { return false; }
        public virtual void SetParameters(object param) { }
        public virtual bool OpenCalSession(){ return false; }
        public virtual bool CloseCalSession() { return false; }

    }
}
