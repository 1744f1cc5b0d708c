using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using BelraBex;
using DorviDor;
using ECHostApp;
using Xunit;

namespace Tests
{
    /// <summary>The EC301 field calibration and firmware update, as the host's two dialogs drive them, against the stand-in.</summary>
    public class EcToolTests
    {
        /// <summary>
        /// Fails the test at once unless Connect succeeds, so callers get a connected instrument
        /// and must disconnect it themselves.
        /// </summary>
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
            // Seed 1 gives the same 1000-byte image on every run; the checksum adds its 500
            // little-endian 16-bit words and is taken before any damage, so a damaged file carries
            // the good image's checksum.
            byte[] image = new byte[1000];
            new Random(1).NextBytes(image);
            int sum = 0;
            for (int i = 0; i < image.Length; i += 2)
            {
                sum += BitConverter.ToUInt16(image, i);
            }
            if (damaged)
            {
                // Flipping bit 0x40 of byte 10, the low byte of word 5, moves the word sum by 64,
                // so the stored checksum no longer matches the image.
                image[10] ^= 0x40;
            }
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".ecd");
            using (BinaryWriter w = new BinaryWriter(File.Create(path)))
            {
                // BinaryWriter writes little-endian, so the header is 36 + 2 + 2 + 4 = 44 bytes,
                // and the cast keeps only the low 16 bits of the sum.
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
            // Forms seen on an earlier tick are skipped, so a box still open when the timer fires
            // again is neither recorded nor clicked twice.
            HashSet<Form> seen = new HashSet<Form>();
            // A Windows Forms timer ticks on the UI thread only while messages are pumped, so call
            // must pump them, as a modal message box or Within does.
            Timer timer = new Timer { Interval = 100 };
            timer.Tick += delegate
            {
                // The open forms are copied first because clicking OK closes a form and changes
                // Application.OpenForms during the loop.
                foreach (Form f in new List<Form>(System.Linq.Enumerable.Cast<Form>(Application.OpenForms)))
                {
                    if (f.GetType().Name != "MessageBoxForm" || !seen.Add(f))
                        continue;
                    // Message boxes are recognised by type name and their text read from a private
                    // field by reflection; when that field does not exist the form's caption is
                    // kept instead.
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
                // Disposing stops the timer whether call returns or throws, so it clicks nothing
                // after this call.
                timer.Dispose();
            }
        }

        static string Reply(ComLink link, string command, int ms)
        {
            // With a null command this only reads; the result is the one line ReadLine leaves in
            // the builder within ms milliseconds.
            if (command != null)
                link.Write(command, true);
            StringBuilder sb = new StringBuilder();
            link.ReadLine(ref sb, ms);
            return sb.ToString();
        }

        internal static Control Find(Form form, string name)
        {
            // Searches all nested controls by Name; when none matches, indexing the empty result
            // throws and so fails the test.
            return form.Controls.Find(name, true)[0];
        }

        /// <summary>Shows the dialog over a main window whose EC301 is connected to the stand-in, selects the instrument and clicks the dialog's button.</summary>
        static ECInstrument ClickWithTheEc301Selected(MainForm form, Form dialog, int port)
        {
            // The main window is shown before the instrument is added and connected through its
            // menus; the dialog is then shown owned by it, and list item 0 is taken to be the
            // instrument just added.
            form.Show();
            ECInstrument ec = HostTests.AddConnected<ECInstrument>(form, "ec301ToolStripMenuItem", port);
            dialog.Show(form);
            ((ListView)Find(dialog, "listInstruments")).Items[0].Selected = true;
            ((Button)Find(dialog, "updateBt")).PerformClick();
            return ec;
        }

        /// <summary>Pumps the UI thread until done or the seconds pass.</summary>
        internal static bool Within(int seconds, Func<bool> done)
        {
            // done is checked before each pump and once more after the deadline, so a condition
            // met during the last 20 ms sleep still counts.
            for (DateTime end = DateTime.Now.AddSeconds(seconds); !done() && DateTime.Now < end; System.Threading.Thread.Sleep(20))
            {
                Application.DoEvents();
            }
            return done();
        }

        [Fact]
        public void FieldCalibrationDialogRunsEveryStepOfTheInstrument()
        {
            int port = Devices.Program.Start("ec301", 0);
            try
            {
                using (MainForm form = new MainForm(new string[0]))
                using (FieldCalibrationDialog dialog = new FieldCalibrationDialog())
                {
                    ClickWithTheEc301Selected(form, dialog, port);
                    Control status = Find(dialog, "labelStatus");
                    // The expected status has two spaces and must match exactly; on timeout the
                    // current status becomes the failure message.
                    Assert.True(Within(30, () => status.Text == "Instrument  successfully calibrated!"), status.Text);
                    string console = Find(dialog, "consoleText").Text;
                    // 3 steps of 2 passes of 3 points, as the stand-in reports them
                    Assert.Equal(18, Regex.Matches(console, "is completed OK").Count);
                    Assert.Contains("Step:2-1-2 is completed OK", console);
                }
            }
            finally
            {
                Devices.Program.Stop(port);
            }
        }

        [Fact]
        public void FirmwareUpdateFromRelease150UploadsBurnsAndRecalibratesTheRtd()
        {
            int port = Devices.Program.Start("ec301", 0, "1.50");
            string file = EcdFile("NORRELIX,EC301,3.10", false);
            List<string> messages = new List<string>();
            try
            {
                using (MainForm form = new MainForm(new string[0]))
                using (CUpdateDialog dialog = new CUpdateDialog())
                {
                    ECInstrument ec = null;
                    Assert.True(ClickingOk(() =>
                    {
                        // What the browse button leaves when a file is chosen.
                        dialog.Load += delegate
                        {
                            // This Load handler is attached before ClickWithTheEc301Selected shows
                            // the dialog, so the file name, ready status and refreshed controls
                            // are in place before the button is clicked.
                            Find(dialog, "txtBxFilename").Text = file;
                            typeof(CUpdateDialog).GetField("fileName", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(dialog, file);
                            FieldInfo status = typeof(CUpdateDialog).GetField("status", BindingFlags.NonPublic | BindingFlags.Instance);
                            // The enum value is parsed by name from the private field's own type,
                            // which this test does not reference directly.
                            status.SetValue(dialog, Enum.Parse(status.FieldType, "eReadyUpload"));
                            typeof(CUpdateDialog).GetMethod("UpdateDialogStatus", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(dialog, null);
                        };
                        ec = ClickWithTheEc301Selected(form, dialog, port);
                        // NeedRTDCal, set from release 1.50, is cleared once UpgradeRTDCalibration has reconnected and rewritten the offset.
                        return Within(60, () => messages.Count == 2 && !ec.NeedRTDCal);
                    }, messages), string.Join("|", messages));
                    // The first box asks to replace the reported release and the second to reboot;
                    // any other count keeps Within waiting its full 60 seconds, and the joined
                    // texts then explain the failure.
                    Assert.Contains("replace firmware version 1.50", messages[0]);
                    Assert.Contains("Please reboot the instrument", messages[1]);
                    Assert.Equal("Firmware successfully updated!", Find(dialog, "labelStatus").Text);
                    string offset = null;
                    // After the update the RTD offset code is read back through the instrument
                    // class and must equal 100.
                    Assert.True(ec.QueryCommand("$calib? rtdadc offsetcode\r\n", ref offset));
                    Assert.Equal("100", offset);
                    ec.Disconnect();
                }
            }
            finally
            {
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
                // The integrity check fails on its own, then PrepareUpdateFirmware also fails and
                // shows exactly one box, saying the file is corrupted.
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
                using (MainForm form = new MainForm(new string[0]))
                using (FieldCalibrationDialog dialog = new FieldCalibrationDialog())
                {
                    form.Show();
                    // Connecting and then disconnecting through the menus leaves the instrument in
                    // the list the dialog shows, but with no open link.
                    HostTests.AddConnected<ECInstrument>(form, "ec301ToolStripMenuItem", port);
                    HostTests.Click(form, "disconnectToolStripMenuItem");
                    dialog.Show();
                    ((ListView)Find(dialog, "listInstruments")).Items[0].Selected = true;
                    ((Button)Find(dialog, "updateBt")).PerformClick();
                    // An enabled Close button marks the end of the attempt; only after it, within
                    // 5 seconds, is the error status checked.
                    Assert.True(Within(5, () => Find(dialog, "CloseButton").Enabled));
                    Assert.Equal("Calibration Error ...", Find(dialog, "labelStatus").Text);
                }
            }
            finally
            {
                Devices.Program.Stop(port);
            }
        }
    }
}
