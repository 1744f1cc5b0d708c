/*
 * Checks how each instrument connects over TCP loopback. Three tests start a device server with
 * Devices.Program.Start, point an instrument at the returned port with PointAt, connect, check
 * identity and settings, then disconnect and stop the server in finally so a failed assertion
 * still frees the port. Two tests use EcRunTests.Cell instead, and the last aims at a port from
 * FreePort that nothing listens on. Within5s is the wait used wherever a value comes from the idle
 * poll rather than from Connect itself.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using BelraBex;
using DorviDor;
using MelroTor;
using Xunit;
using ZenteNia;

namespace Tests
{
    /// <summary>Each instrument connects through its own Connect, over ECTCPLink, to a stand-in from stubs/Devices.</summary>
    public class ConnectTests
    {
        /// <summary>The instrument set to the stand-in on this port, as the property grid sets it.</summary>
        internal static T PointAt<T>(T instrument, int port) where T : LabInstrument
        {
            instrument.BVerbose = false;
            // Selects the Ethernet link and the loopback address. The port is cast to uint for
            // ComSettings.Port, and every TCP port from 0 to 65535 fits. Returning the same
            // instance lets callers write PointAt(new X(), port) in one expression.
            instrument.ComSettings.LinkTyp = LinkType.EtherNet;
            instrument.ComSettings.IP = IPAddress.Parse("127.0.0.1");
            instrument.ComSettings.Port = (uint)port;
            return instrument;
        }

        /// <summary>Waits up to 5 s for the idle loop to bring a value.</summary>
        static bool Within5s(Func<bool> done)
        {
            // The deadline is fixed once. Because done is tested first, a condition that is
            // already true returns without sleeping.
            DateTime end = DateTime.Now.AddSeconds(5);
            while (!done() && DateTime.Now < end)
            {
                Thread.Sleep(20);
            }
            // done is checked once more after the deadline, so a value that arrives during the
            // last 20 ms sleep still counts.
            return done();
        }

        static int FreePort()
        {
            // Port 0 lets the operating system pick a free port. Stopping the listener at once
            // leaves that port closed, so a later connect to it is refused.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        [Fact]
        public void Ec301ConnectsReadsItsIdentitySendsASettingAndPollsThePanel()
        {
            // With port 0, Start returns the port the ec301 server actually listens on.
            int port = Devices.Program.Start("ec301", 0);
            ECInstrument ec = PointAt(new ECInstrument(), port);
            ec.UpdateTimeInterval = 1;
            // Set to 0 before Connect, so the later check for 2 proves that Connect took the
            // device's value.
            ec.InstrumentSettings.MiscSettings.EadcRange = 0;
            try
            {
                Assert.True(ec.Connect());
                Assert.True(ec.IsConnected());
                Assert.Contains("EC301", ec.ID);
                Assert.Equal(22, ec.FpgaVersion);
                // Connect reads the front panel settings: the stand-in powers up with EADCRG 2.
                Assert.Equal(2, ec.InstrumentSettings.MiscSettings.EadcRange);

                // The change to 1 reaches the device. The change to 0, made while BLocal is true,
                // stays in the program only: the query then reads 1 back, and the log shows EADCRG
                // 1 being sent.
                ec.InstrumentSettings.MiscSettings.EadcRange = 1;
                ec.InstrumentSettings.BLocal = true;
                ec.InstrumentSettings.MiscSettings.EadcRange = 0;
                ec.InstrumentSettings.BLocal = false;
                Assert.True(ec.QueryEACDRange());
                Assert.Equal(1, ec.InstrumentSettings.MiscSettings.EadcRange);
                // The link's debug log holds both the commands sent and the replies, including the
                // identity reply.
                string terminal = ec.ActiveLink.DebugManager.GetText();
                Assert.Contains("> EADCRG 1", terminal);
                Assert.Contains("NORRELIX,EC301", terminal);

                ECInstrumentPanel panel = (ECInstrumentPanel)ec.InstrumentPanel;
                // Turning LiveUpdate on starts the idle poll. The panel must show a connected
                // state and a temperature above 20 within 5 s.
                ec.LiveUpdate = true;
                Assert.True(Within5s(() => panel.IsConnected && panel.Temperature.Value > 20));
            }
            finally
            {
                ec.Disconnect();
                Devices.Program.Stop(port);
            }
            // Checked after finally, once both Disconnect and Stop have run.
            Assert.False(ec.IsConnected());
        }

        /// <summary>A front panel setting that differs from the program's survives Connect; the booster's range table follows the booster.</summary>
        [Fact]
        public void Ec301ConnectReadsTheFrontPanelBeforeItsSettingsGoLive()
        {
            using (EcRunTests.Cell cell = new EcRunTests.Cell())
            {
                // The stand-in's range, positive feedback and current filter (its 0 is the program's 1)
                // now differ from the program's.
                cell.Ec.InstrumentSettings.MiscSettings.IADCfilterType = 0;
                // Sends three semicolon-separated commands in one CRLF-terminated line directly to
                // the device. Disconnect and Connect then make Connect meet values that differ
                // from the program's.
                Assert.True(cell.Ec.RunCommand("IRANGE 3;PFBACK 0.5;IADCFL 0\r\n", false));
                cell.Ec.Disconnect();
                Assert.True(cell.Ec.Connect());
                // After Connect, the device still holds 0.5 and filter 0, and the program now
                // holds 0.5 and 1. Connect adopted the device's values instead of writing its own.
                Assert.Equal("0.5", cell.Query("PFBACK?"));
                Assert.Equal(0.5f, cell.Ec.InstrumentSettings.IRCompensationSettings.PositiveFeedbackSettings.PositiveFeedback);
                Assert.Equal("0", cell.Query("IADCFL?"));
                Assert.Equal(1, cell.Ec.InstrumentSettings.MiscSettings.IADCfilterType);

                // The stand-in reports a 5 A booster (BSTRTY 1).
                cell.Ec.InstrumentSettings.BoosterIndex = 1;
                // Index 1 switches the converter's table to Only_5A, and the device's IRANGE then
                // reads 11, not the 3 sent earlier. Index 0 restores the Standard table.
                Assert.Equal(CurrentRangeConverter.CurrentRangeType.Only_5A, cell.Ec.InstrumentSettings.CurrentRangeConverter.CurrentRangeType1);
                Assert.Equal("11", cell.Query("IRANGE?"));
                cell.Ec.InstrumentSettings.BoosterIndex = 0;
                Assert.Equal(CurrentRangeConverter.CurrentRangeType.Standard, cell.Ec.InstrumentSettings.CurrentRangeConverter.CurrentRangeType1);
            }
        }

        /// <summary>With Live Update on before Connect, the idle poll waits for Connect: the settings read equal the stand-in's.</summary>
        [Fact]
        public void Ec301LiveUpdateOnBeforeConnectLeavesTheSettingsIntact()
        {
            using (EcRunTests.Cell cell = new EcRunTests.Cell(false))
            {
                ECInstrumentSettings settings = cell.Ec.InstrumentSettings;
                // With interval 0, the idle poll is already running when Connect is called.
                cell.Ec.UpdateTimeInterval = 0;
                cell.Ec.LiveUpdate = true;
                Assert.True(cell.Ec.Connect());
                cell.Ec.LiveUpdate = false;
                // Each pair compares the device's answer with the program's setting. IRANGE 4
                // matches currentRangeIndex 3, so the device's range number is one above the
                // program's index. CELIMT 1 matches a true ComplianceLimit, and DCNTRL and EADCRG
                // match as they stand.
                Assert.Equal("4", cell.Query("IRANGE?"));
                Assert.Equal(3, settings.currentRangeIndex);
                Assert.Equal("1", cell.Query("CELIMT?"));
                Assert.True(settings.ControlLoopSettings.ComplianceLimit);
                Assert.Equal("0", cell.Query("DCNTRL?"));
                Assert.Equal(0, settings.ControlLoopSettings.ExternalInputMode);
                Assert.Equal("2", cell.Query("EADCRG?"));
                Assert.Equal(2, settings.MiscSettings.EadcRange);
            }
        }

        [Fact]
        public void Qcm200ConnectsAndItsIdlePollShowsFrequencyAndResistance()
        {
            int port = Devices.Program.Start("qcm200", 0);
            QCMInstrument qcm = PointAt(new QCMInstrument(), port);
            try
            {
                Assert.True(qcm.Connect());
                Assert.Contains("QCM200", qcm.ID);
                QCMInstrumentPanel panel = (QCMInstrumentPanel)qcm.InstrumentPanel;
                // A parent control, gate time 0, polling time 1 and IdleAllowed are set before
                // waiting. The reading must then lie within 0.1 MHz of 5 MHz, and the resistance
                // between 100 and 1000.
                qcm.ParentControl = new LabControl();
                qcm.GateTime = 0;
                qcm.PollingTime = 1;
                qcm.IdleAllowed = true;
                Assert.True(Within5s(() => panel.IsConnected && panel.Frequency > 0));
                Assert.InRange(panel.Frequency, 4.9e6, 5.1e6);
                Assert.InRange(panel.Resistance, 100, 1000);
                // the instrument's settings are kept in the project file
                QCMInstrument loaded = ECUtilLib.Utils.DeepClone(qcm);
                // The boxed values compare by both type and value, so GateTime and PollingTime
                // must come back as int, not just as equal numbers.
                Assert.Equal(new object[] { 0, 1, true }, new object[] { loaded.GateTime, loaded.PollingTime, loaded.IdleAllowed });
            }
            finally
            {
                qcm.Disconnect();
                Devices.Program.Stop(port);
            }
        }

        [Fact]
        public void Sr780ConnectsAndReadsItsIdentity()
        {
            int port = Devices.Program.Start("sr780", 0);
            SR780Instrument sr = PointAt(new SR780Instrument(), port);
            try
            {
                // Only the identity is checked for this instrument.
                Assert.True(sr.Connect());
                Assert.Contains("SR780", sr.ID);
            }
            finally
            {
                sr.Disconnect();
                Devices.Program.Stop(port);
            }
        }

        [Fact]
        public void ARefusedConnectionLeavesTheInstrumentDisconnected()
        {
            QCMInstrument qcm = PointAt(new QCMInstrument(), FreePort());
            // A refused connection must make Connect return false, leave IsConnected false and set
            // a non-empty ErrorMessage.
            Assert.False(qcm.Connect());
            Assert.False(qcm.IsConnected());
            Assert.False(string.IsNullOrEmpty(qcm.ErrorMessage));
        }
    }
}
