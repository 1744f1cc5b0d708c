using BelraBex;

namespace DorviDor
{
    /// <summary>
    /// Control mode of the cell. The values are the ECMODE numbers, and FeedbackTypeConverter
    /// indexes its table by them.
    /// </summary>
    public enum eFeedbackType
    {
        ePotentiostatMode = 0,
        eGalvanostatMode = 1,
        eZRA = 2,
        eCalibrate = 3,
        eUnknown,
        /// <summary>
        /// The mode whose cell current IR compensation feeds back: the potentiostat mode.
        /// </summary>
        Current = ePotentiostatMode
    }

    /// <summary>
    /// Direction of the pulse edge at which the sampled observables take their value.
    /// </summary>
    public enum EdgesType { eUnknown, eRising, eFalling }

    /// <summary>
    /// Tells the frame reader which generator status bit starts and ends the acquisition.
    /// </summary>
    public enum WaveType { eUnknown, eRamp, ePulse, eFreeRun, eInitialEdgeMarker }

    public enum FrequencyType { Linear, Logarithmic }

    public enum ECDataType { TIME_CURRENT_VOLTAGE_RTD_STATE }

    /// <summary>
    /// ADC filter indexes of CMiscSettings.ACDFilterConverter. Index 0 applies no filter, so the
    /// ADC keeps its full bandwidth.
    /// </summary>
    public enum filterType { eFilter100KHz = 0 }

    public enum eADCFilter { eNofilter = 0 }

    /// <summary>
    /// Pulse experiments: the sampled observables read the sampling window and the edge from it.
    /// </summary>
    public interface IPulse
    {
        LabObservable GetTs();
        EdgesType GetEdgeType();
        void DefaultPulseSettings();
    }

    /// <summary>
    /// Marks an experiment that only sets the instrument up.
    /// </summary>
    public interface ISetup
    {
    }

    public delegate bool DelegateDataBlob(LabDataBlob[] blobArray);
    public delegate bool DelegateLog();
}
