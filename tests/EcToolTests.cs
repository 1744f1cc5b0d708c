using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using BelraBex;
using DorviDor;
using Xunit;

namespace Tests
{
    /// <summary>The EC301 field calibration and firmware update, as the host's two dialogs drive them, against the stand-in.</summary>
    public class EcToolTests
    {
        static ECInstrument Connected(int port)
        {
            ECInstrument ec = ConnectTests.PointAt(new ECInstrument(), port);
            Assert.True(ec.Connect());
            return ec;
        }

        /// <summary>An .ecd file as CheckFileIntegrity reads it: a 36-byte version text, protocol, checksum of the
        /// little-endian words and length, then the image. A damaged file has one image byte changed.</summary>
        static string EcdFile(string version, bool damaged)
        {
            byte[] image = new byte[1000];
            new Random(1).NextBytes(image);
            int sum = 0;
            for (int i = 0; i < image.Length; i += 2)
            {
                sum += BitConverter.ToUInt16(image, i);
            }
            if (damaged)
            {
                image[10] ^= 0x40;
            }
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".ecd");
            using (BinaryWriter w = new BinaryWriter(File.Create(path)))
            {
                w.Write(Encoding.ASCII.GetBytes(version.PadRight(36, '\0')));
                w.Write((ushort)2);
                w.Write((ushort)sum);
                w.Write(image.Length);
                w.Write(image);
            }
            return path;
        }

        /// <summary>Runs call while a UI timer clicks OK on each message box and keeps its text.</summary>
        internal static T ClickingOk<T>(Func<T> call, List<string> messages)
        {
            HashSet<Form> seen = new HashSet<Form>();
            Timer timer = new Timer { Interval = 100 };
            timer.Tick += delegate
            {
                foreach (Form f in new List<Form>(System.Linq.Enumerable.Cast<Form>(Application.OpenForms)))
                {
                    if (f.GetType().Name != "MessageBoxForm" || !seen.Add(f))
                        continue;
                    FieldInfo text = f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                    messages.Add(text == null ? f.Text : (string)text.GetValue(f));
                    foreach (Control c in f.Controls)
                    {
                        if (c is Button && c.Text == "OK")
                            ((Button)c).PerformClick();
                    }
                }
            };
            timer.Start();
            try
            {
                return call();
            }
            finally
            {
                timer.Dispose();
            }
        }

        static string Reply(ComLink link, string command, int ms)
        {
            if (command != null)
                link.Write(command, true);
            StringBuilder sb = new StringBuilder();
            link.ReadLine(ref sb, ms);
            return sb.ToString();
        }

        [Fact]
        public void FieldCalibrationRunsEveryStepAndPassBetweenBeginAndEndLoop()
        {
            int port = Devices.Program.Start("ec301", 0);
            ECInstrument ec = Connected(port);
            try
            {
                // As FieldCalibrationDialog.Calibrate and RunStep do, all stages.
                EC301CalibrationTool tool = (EC301CalibrationTool)ec.GetCalibrationTool();
                Assert.True(tool.OpenCalSession());
                int steps = tool.GetCalibrationStepsCount();
                Assert.Equal(3, steps);
                Assert.Equal(18, tool.GetTotalCalibrationStepsCount());
                int done = 0;
                for (int i = 0; i < steps; i++)
                {
                    int outer = tool.GetNumberOfOuterLoops(i), inner = tool.GetNumberOfInnerLoops(i);
                    Assert.True(tool.BeginLoop(i));
                    for (int j = 0; j < Math.Abs(outer); j++)
                    {
                        for (int k = 0; k < inner; k++, done++)
                            Assert.True(tool.RunStep(i, outer >= 0 ? j : -outer - 1 - j, k));
                    }
                    Assert.True(tool.EndLoop(i));
                }
                Assert.Equal(18, done);
                // Outside BeginLoop/EndLoop, or with the session closed, the instrument refuses.
                Assert.False(tool.RunStep(0, 0, 0));
                Assert.True(tool.CloseCalSession());
                Assert.False(tool.BeginLoop(0));
            }
            finally
            {
                ec.Disconnect();
                Devices.Program.Stop(port);
            }
        }

        [Fact]
        public void FirmwareUpdateArmsUploadsAndBurnsAValidFile()
        {
            int port = Devices.Program.Start("ec301", 0);
            ECInstrument ec = Connected(port);
            string file = EcdFile("NORRELIX,EC301,3.10", false);
            List<string> messages = new List<string>();
            try
            {
                string version = string.Empty;
                ushort protocol, checksum;
                int size;
                Assert.True(ec.CheckFileIntegrity(file, ref version, out protocol, out checksum, out size));
                Assert.Equal("NORRELIX,EC301,3.10", version);
                Assert.Equal(1000, size);

                // CUpdateDialog.Function_UploadFile: diagnostic mode, then PrepareUpdateFirmware asks to
                // replace 3.00 and arms the instrument in UpdateProgressDialog.
                Assert.True(ec.RunCommand(RemoteCommands.DIAGMD(1), true, 0, 3000));
                Assert.True(ClickingOk(() => ec.PrepareUpdateFirmware(file), messages));
                Assert.Single(messages);
                Assert.Contains("replace firmware version 3.00", messages[0]);
                Assert.False(ec.NeedRTDCal);

                // UploadFile: GO, the image after the 44-byte head in ten chunks, then "0".
                ComLink link = ec.ActiveLink;
                Assert.Equal("GO", Reply(link, "$fuxfr?\r\n", 5000));
                byte[] data = File.ReadAllBytes(file);
                for (int i = 0; i < 10; i++)
                    Assert.Equal(100, link.WriteBytes(100, data, 44 + 100 * i));
                Assert.Equal("0", Reply(link, null, 10000));

                // Burn: "dd/dd" progress lines until "0"; then Function_Burn leaves diagnostic mode.
                string line = Reply(link, "$fubrn?\r\n", 120000);
                for (; line != "0"; line = Reply(link, null, 120000))
                    Assert.Matches(@"\d\d/\d\d", line);
                Assert.True(ec.RunCommand(RemoteCommands.DIAGMD(0), true, 0, 3000));
                // The burned image is used up: a second burn is refused.
                Assert.Equal("1", Reply(link, "$fubrn?\r\n", 3000));
            }
            finally
            {
                ec.Disconnect();
                Devices.Program.Stop(port);
            }

            // From release 1.50 the same file asks for the RTD recalibration after the burn.
            port = Devices.Program.Start("ec301", 0, "1.50");
            ec = Connected(port);
            try
            {
                Assert.True(ec.RunCommand(RemoteCommands.DIAGMD(1), true, 0, 3000));
                Assert.True(ClickingOk(() => ec.PrepareUpdateFirmware(file), messages));
                Assert.True(ec.NeedRTDCal);
            }
            finally
            {
                ec.Disconnect();
                Devices.Program.Stop(port);
                File.Delete(file);
            }
        }

        [Fact]
        public void ADamagedFirmwareFileIsRefusedAndNothingIsArmed()
        {
            int port = Devices.Program.Start("ec301", 0);
            ECInstrument ec = Connected(port);
            string file = EcdFile("NORRELIX,EC301,3.10", true);
            List<string> messages = new List<string>();
            try
            {
                string version = string.Empty;
                ushort protocol, checksum;
                int size;
                Assert.False(ec.CheckFileIntegrity(file, ref version, out protocol, out checksum, out size));
                Assert.False(ClickingOk(() => ec.PrepareUpdateFirmware(file), messages));
                Assert.Equal(new[] { "File is corrupted" }, messages);
                Assert.Equal("1", Reply(ec.ActiveLink, "$fuxfr?\r\n", 3000));
            }
            finally
            {
                ec.Disconnect();
                Devices.Program.Stop(port);
                File.Delete(file);
            }
        }

        /// <summary>Field calibration of the listed EC301, disconnected from the stand-in, ends in an error.</summary>
        [Fact]
        public void FieldCalibrationOfADisconnectedEc301EndsInAnError()
        {
            int port = Devices.Program.Start("ec301", 0);
            try
            {
                using (ECHostApp.MainForm form = new ECHostApp.MainForm(new string[0]))
                using (ECHostApp.FieldCalibrationDialog dialog = new ECHostApp.FieldCalibrationDialog())
                {
                    HostTests.Click(form, "ec301ToolStripMenuItem");
                    ConnectTests.PointAt(form.Documents[0].ECProject.InstrumentList[0], port);
                    HostTests.Click(form, "connectToolStripMenuItem");
                    HostTests.Click(form, "disconnectToolStripMenuItem");
                    dialog.Show();
                    ((ListView)dialog.Controls.Find("listInstruments", true)[0]).Items[0].Selected = true;
                    Control close = dialog.Controls.Find("CloseButton", true)[0];
                    ((Button)dialog.Controls.Find("updateBt", true)[0]).PerformClick();
                    for (int i = 0; i < 100 && !close.Enabled; i++)
                    {
                        Application.DoEvents();
                        System.Threading.Thread.Sleep(50);
                    }
                    Assert.Equal("Calibration Error ...", dialog.Controls.Find("labelStatus", true)[0].Text);
                }
            }
            finally
            {
                Devices.Program.Stop(port);
            }
        }
    }
}
