using System;
using System.Runtime.Serialization;

namespace DorviDor
{
    /// <summary>
    /// EIS sweep run to build the calibration: Run leaves the stored calibration unapplied for
    /// this class.
    /// </summary>
    [Serializable]
    public class ECSweepSineCalibration : ECSweepSine
    {
        public ECSweepSineCalibration()
        {
            _title = "EIS calibration";
        }

        protected ECSweepSineCalibration(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
