using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Net.Sockets;

namespace BelraBex
{
    #region Instrument control
    // delegates to be passed to driver to do GUI info update
    public delegate void ProgressHandler(int nPercent, string message, ComLink link);
    public delegate void CallBackDelegate(object obj);
    public delegate void MonitorEventHandler(object sender, EventArgs arg);
    public delegate void SocketEventHandler(Socket socket);   //connect connection

    // type of instrument
    public enum InstrumentType { EC301, QCM, Unknown };

    // type of link
    public enum LinkType { EtherNet = 1, Serial = 3, Virtual = 2, Base = 4 }

    // step value with timestamp
    [SerializableAttribute]
	public struct ValueTimeStampInfo
	{
		public Double value;
		public Double timestamp;
	}

    // terminal default input format
    public enum eTerminalFormat { ASCII = 0, HEX };

    // enum for binary format
    public enum BinaryFormatOutput { FULL, COMPACT, NONE };
    #endregion

    // minimal instrument interface
    public interface ILabInstrument
    {
        bool Connect();
        bool Disconnect();
        void Start();
        void StopJob();
        string GetID();
        string GetStatus();
        void SetLink(ComLink link);
        string GetType();
    }

    // sample connector eg serial, ethernet, virrual, base
    // other types implementing IconnectorProduct could be added, ex QCM: 
    public interface IConnectorProduct
    {
        void MethodB1();
        string MethodB2();
    }

    // other types of components and links must implemnet this interface ICreator
    public interface IFactoryProduct
    {
        Object GetFactoryKey();
    }   

    // access to the observables of a step
    public interface IStep
    {
        void LockStepData();
        void UnlockStepData();
        List<LabObservable> getObservableList(ObservableInfo info);
        List<LabObservable> getTimeStampList(ObservableInfo info);
        List<LabObservable> getTimeStampList();
        LabObservable GetObservable(ObservableInfo info1, ObservableInfo info2, LabObservable timeObservable, int index);
        double GetObservableValue(ObservableInfo info);
    }

    #region type converter fucntions for installed units
    /// <summary>
    /// Wraps a conversion delegate so it can be stored as a value in tables of installed units.
    /// </summary>
    public struct conversionInfo
    {
        public ConvertFunc function;
    }
    // convert function for a measured base unit, 
    // it could pass only one parameter but to use Func<double, double> we need extra covariance like Func<out TResult, in T>
    public delegate double ConvertFunc(double val);
    #endregion
}
