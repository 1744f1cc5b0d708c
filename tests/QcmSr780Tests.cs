using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using BelraBex;
using ECUtilLib;
using MelroTor;
using ZenteNia;
using Xunit;

namespace Tests
{
    public class QcmSr780Tests
    {
        /// <summary>
        /// The factory registers only the plug-ins loaded at its first use, so all three are
        /// loaded here first.
        /// </summary>
        internal static ClassFactory Factory()
        {
            Assert.Equal(3, new[] { typeof(DorviDor.ECInstrument), typeof(QCMInstrument), typeof(SR780Instrument) }
                .Select(t => t.Assembly).Distinct().Count());
            return ClassFactory.Instance;
        }

        static string[] Tags(LabAction action)
        {
            return action.getObservableInfoList().Select(i => i.Tag).OrderBy(t => t).ToArray();
        }

        [Fact]
        public void QcmStepsKeepGateTimeDurationAndTitleThroughSaveAndLoad()
        {
            TypeConverter gate = TypeDescriptor.GetProperties(typeof(QCMStep))["GateTime"].Converter;
            Assert.Equal("10 sec", gate.ConvertToString(2));
            Assert.Equal(0, gate.ConvertFromString("100 msec"));

            QCMStep[] steps = { new QCMStep(), new QCMFreeRun() };
            for (int n = 0; n < steps.Length; n++)
            {
                steps[n].Title = "Step " + n;
                steps[n].GateTime = 2 * n;
                steps[n].Duration = new TimeObservable(30 + n, TimeUnits.sec);
                QCMStep loaded = Utils.DeepClone(steps[n]);
                Assert.Equal("Step " + n, loaded.Title);
                Assert.Equal(2 * n, loaded.GateTime);
                Assert.Equal(30.0 + n, loaded.Duration.getValue(TimeUnits.sec), 9);
                Assert.Equal(new[] { ObservableTag.F, ObservableTag.R, ObservableTag.T }.OrderBy(t => t), Tags(loaded));
            }
        }

        [Fact]
        public void FactoryCreatesAQcm200WithItsPanel()
        {
            ILabInstrument qcm = Factory().CreateInstrumentProduct("qcmInstrument");
            Assert.IsType<QCMInstrumentPanel>(((QCMInstrument)qcm).InstrumentPanel);
        }

        [Fact]
        public void Sr780SweepKeepsItsLocalSettingsThroughSaveAndLoad()
        {
            SR780Sweep sweep = new SR780Sweep();
            SR780InstrumentSettings s = sweep.InstrumentSettings;
            s.FrequencyStart = 5;
            s.FrequencyStop = 5000;
            s.PointNumber = 12;
            s.FreqType = SR780Instrument.FrequencyType.Linear;
            s.Range2 = 0.5f;
            s.Coupling1 = SR780Instrument.ChannelCoupling.AC;
            s.UserConstant = 3;

            SR780Sweep loaded = Utils.DeepClone(sweep);
            s = loaded.InstrumentSettings;
            Assert.Equal(5.0, s.FrequencyStart);
            Assert.Equal(5000.0, s.FrequencyStop);
            Assert.Equal(12, s.PointNumber);
            Assert.Equal(SR780Instrument.FrequencyType.Linear, s.FreqType);
            Assert.Equal(0.5f, s.Range2);
            Assert.Equal(SR780Instrument.ChannelCoupling.AC, s.Coupling1);
            Assert.Equal(3, s.UserConstant);
            Assert.True(s.BLocal);
            Assert.Same(loaded, s.Experiment);
            Assert.Equal(Tags(sweep), Tags(loaded));
        }

        /// <summary>
        /// Runs a sweep against a loopback SR780 that answers every DSPY? with one impedance and
        /// finishes its points at once, or the last one only after the others were read; returns
        /// the swept frequencies.
        /// </summary>
        static double[] Sweep(SR780Sweep sweep, bool lastLater)
        {
            int points = sweep.InstrumentSettings.PointNumber;
            SR780Instrument sr780 = (SR780Instrument)Factory().CreateInstrumentProduct("780Instrument");
            // the instrument's own sweep differs from the step's
            sr780.InstrumentSettings.FrequencyStart = 1;
            sr780.InstrumentSettings.FrequencyStop = 2;
            sr780.InstrumentSettings.PointNumber = 3;
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Thread device = new Thread(() =>
            {
                using (TcpClient client = listener.AcceptTcpClient())
                {
                    NetworkStream stream = client.GetStream();
                    StringBuilder line = new StringBuilder();
                    int query = 0, read = 0, b;
                    while ((b = stream.ReadByte()) >= 0)
                    {
                        if (b != '\r' && b != '\n')
                        {
                            line.Append((char)b);
                            continue;
                        }
                        string reply = null;
                        if (line.ToString() == "SSFR?")
                            reply = (query++ == 0 ? 0 : lastLater && read < points - 1 ? points - 1 : points).ToString();
                        else if (line.ToString().StartsWith("DSPY?"))
                        {
                            read++;
                            reply = "3,-4";
                        }
                        line.Clear();
                        if (reply != null)
                        {
                            byte[] bytes = Encoding.ASCII.GetBytes(reply + "\r\n");
                            stream.Write(bytes, 0, bytes.Length);
                        }
                    }
                }
            });
            device.IsBackground = true;
            device.Start();
            ECTCPLink link = new ECTCPLink(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port, "lab");
            link.DebugManager = new CDebugManager();
            try
            {
                Assert.True(link.Connect());
                sr780.ActiveLink = link;
                BackgroundWorker worker = new BackgroundWorker { WorkerReportsProgress = true };
                Assert.True(sweep.GeneralRun(new List<LabInstrument> { sr780 }, null, worker, null));
            }
            finally
            {
                link.Disconnect();
                listener.Stop();
            }
            return sweep.getObservableList(sweep.GetObservableInfo(ObservableTag.F))
                .Select(f => f.getValue(FrequencyUnits.Hz)).ToArray();
        }

        [Fact]
        public void Sr780SweepsTheFrequencyTableOfItsOwnSettings()
        {
            SR780Sweep log = new SR780Sweep();
            log.InstrumentSettings.FrequencyStart = 10;
            log.InstrumentSettings.FrequencyStop = 100000;
            log.InstrumentSettings.PointNumber = 5;
            // the last point comes on a later poll than the others
            double[] f = Sweep(log, true);
            Assert.Equal(5, f.Length);
            for (int n = 0; n < 5; n++)
            {
                Assert.Equal(10 * Math.Pow(10, n), f[n], 6);
            }

            SR780Sweep linear = new SR780Sweep();
            linear.InstrumentSettings.FreqType = SR780Instrument.FrequencyType.Linear;
            linear.InstrumentSettings.FrequencyStart = 100;
            linear.InstrumentSettings.FrequencyStop = 1000;
            linear.InstrumentSettings.PointNumber = 10;
            f = Sweep(linear, false);
            Assert.Equal(new[] { 100.0, 500.0, 1000.0 }, new[] { f[0], f[4], f[9] });
        }
    }
}
