using System;
using System.Xml.Serialization;
using System.Timers;
using BelraBex;


namespace MelroTor
{
    /*************Hold the real time data for each each measurement*****************/
    /*****Use fOR storeaging small amount of data and SerialPort, Ethernet communication
     * 
     * ********/
    [Serializable]
    public class QCMDataPoint : LabDataPoint
    {
        /// <summary>
        /// Plain values that start at 0. Time is in microseconds; the observables read frequency as
        /// Hz and resistance as Ohm.
        /// </summary>
        private double _time;
        private double _frequency;
        private double _resistance;

        //Time in microsec
        public override double Time
        {
            get { return _time; }
            set { _time = value; }
        }

        public double Frequency
        {
            get { return _frequency; }
            set { _frequency = value; }
        }

        public double Resistance
        {
            get { return _resistance; }
            set { _resistance = value; }
        }

        public QCMDataPoint()
        {
        }
   }
}
