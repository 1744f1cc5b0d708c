/*
 * Runs field calibration of an EC301 instrument chosen from a list built from the instruments of
 * all open documents. A Start click checks the step selection, then a worker thread opens a
 * calibration session and walks the steps, each as outer and inner loops of sub-steps, while
 * progress and colored console lines are posted back to the UI thread. The worker and the UI
 * thread share status, _bDone, _rangelist and calTool: a Stop click sets _bDone, which the loops
 * poll between sub-steps, and waits on stopHandle for the worker to notice. The status value then
 * decides which controls UpdateDialogStatus enables and what the main button says.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using System.Net.Sockets;
using System.Collections.Generic;
using System.Drawing;
using BelraBex;
using ECUtilLib;
using System.Text;
using MelroTor;
using DorviDor;
using System.Text.RegularExpressions;


namespace ECHostApp
{
    public partial class FieldCalibrationDialog : Form
    {
        /// <summary>
        /// Manual-reset event that the worker sets when it sees _bDone; Calibrate resets it before
        /// each run and Function_StopCalibration waits on it.
        /// </summary>
        private EventWaitHandle stopHandle = new EventWaitHandle(false, EventResetMode.ManualReset);
        public delegate void ProgressHandler(int nPercent, String message);
        /// <summary>
        /// Run states shared by both threads; UpdateDialogStatus maps each one to control states,
        /// and eDone has no branch there.
        /// </summary>
        enum UpdateStatus
        {
            eReady = 0,
            eStartCalibration,
            eStopCalibration,
            eStoppedCalibration,
            eCalibrationError,
            eSuccess,
			eDone
        }

        #region Properties
        /// <summary>
        /// Caption chosen by the status branches; UpdateDialogStatus copies it to updateBt.Text at
        /// the end.
        /// </summary>
        private string buttonText = String.Empty;
        private System.Threading.ReaderWriterLock rwLock = new System.Threading.ReaderWriterLock();
        private string _strMac = String.Empty;
        /// <summary>
        /// Mirrors radioButtonAll; while true, CheckSteps and Calibrate ignore _rangelist and every
        /// step runs.
        /// </summary>
        private bool _bAll = true;
        #endregion

        /// <summary>
        /// Written by the UI thread on clicks and by the worker when a run ends.
        /// </summary>
        private UpdateStatus status;
        private DorviDor.ECInstrument _instrument;
        /// <summary>
        /// Stop flag polled by Calibrate and RunStep between sub-steps; set by a Stop click or by a
        /// failed sub-step.
        /// </summary>
        private bool _bDone = false;
        /// <summary>
        /// Sorted zero-based step indices built by CheckSteps and used only when _bAll is false.
        /// </summary>
        private List<int> _rangelist = new List<int>();

        /// <summary>
        /// Tool of the current or last run, kept so Function_StopCalibration can close its session.
        /// </summary>
        private LabCalibrationTool calTool;
        private System.Threading.Thread calThread;

        public FieldCalibrationDialog()
        {
            InitializeComponent();
        }

        private void FieldCalibrationDialog_Load(object sender, EventArgs e)
        {
            // Splits the list width into tenths for four columns; with the designer width of 641,
            // width is 64 and the columns get 160, 128, 128 and 96 pixels.
            int width = listInstruments.Width / 10;
            listInstruments.Columns.Add("Connector", width * 5 / 2, HorizontalAlignment.Left);
            listInstruments.Columns.Add("Instrument", width * 2, HorizontalAlignment.Left);
            listInstruments.Columns.Add("ID", width * 2, HorizontalAlignment.Left);
            listInstruments.Columns.Add("Status", width * 3 / 2, HorizontalAlignment.Center);
            labelStatus.Text = "Ready";
            upgradeProgressBar.Visible = false;
            // This caption is replaced at once, because UpdateDialogStatus in the eReady state
            // sets buttonText to "Start Calibration".
            buttonText = "Upload Firmware File";
            status = UpdateStatus.eReady;
            UpdateDialogStatus();
            // Listing opens a calibration session on each connected instrument to count its steps,
            // so loading waits on those instruments.
            PopulateList();
        }

        private void Lock()
        {
            // A timeout of -1 waits with no limit; ReaderWriterLock needs the release on the
            // thread that acquired, so each Lock must pair with Unlock there.
            rwLock.AcquireReaderLock(-1);
        }

        private void Unlock()
        {
            rwLock.ReleaseReaderLock();
        }

        private void PopulateList()
        {
            List<ECInstrument> ecInsList = new List<ECInstrument>();
            foreach (ZENTERIODoc doc in AppManager.MainFrm.Documents)
            {
                ECPrjct prj = doc.ECProject;
                List<LabInstrument> list = prj.InstrumentList;
                foreach (LabInstrument li in list)
                {
                    if (li is ECInstrument && li.ActiveLink != null)
                    {
                        // Instruments are deduplicated by the device name of their active link;
                        // when several documents share a link, the first one found is listed.
                        bool bFound = false;
                        foreach (ECInstrument eci in ecInsList)
                        {
                            if (eci.ActiveLink != null && eci.ActiveLink.GetDeviceName() == li.ActiveLink.GetDeviceName())
                            {
                                bFound = true;
                                break;
                            }
                        }
                        if (!bFound)
                        {
                            ecInsList.Add((ECInstrument)li);
                        }
                    }
                }
            }
            foreach (ECInstrument eci in ecInsList)
            {
                NORRELIXGlobalSettings gobalsettings = CGlobalSettings.Instance;
                ComLink link = eci.ActiveLink;
                string[] items = new string[4];
                items[0] = link.GetDeviceName();
                // With no instrument on the link, columns 1 to 3 stay null and the row shows only
                // the connector name.
                if (link.Instrument != null)
                {

                    if (link.Instrument is QCMInstrument)
                    {
                        items[1] = "QCM200";
                    }

                    // Column 1 stays null for an instrument that is neither type.
                    if (link.Instrument is ECInstrument)
                    {
                        items[1] = "EC301";
                    }
                    items[2] = link.Instrument.GetID();
                    if (link.Instrument.IsConnected())
                    {
                        // A session that fails to open counts as 0, so the row reads "OK
                        // Calibration Steps(0)".
                        int nSteps = GetCalibrationSteps(link.Instrument);
                        items[3] = "OK Calibration Steps(" + nSteps.ToString() + ")";
                    }
                    else
                    {
                        items[3] = "Disconnected";
                    }
                }
                ListViewItem lvi = new ListViewItem(items);
                // The Tag keeps the ECInstrument from the project list; GetInstrumentFromList
                // casts it back when a run starts.
                lvi.Tag = eci;
                listInstruments.Items.Add(lvi);
            }
        }

        private int GetCalibrationSteps(LabInstrument instrument)
        {
            // Opens and closes a session only to read the step count; a return of 0 means the
            // session did not open.
            LabCalibrationTool ecTool = instrument.GetCalibrationTool();
            if (!ecTool.OpenCalSession()) return 0;
            int nStep = ecTool.GetCalibrationStepsCount();
            ecTool.CloseCalSession();
            return nStep;
        }

        private void UpdateDialogStatus()
        {
            // Worker-thread callers are re-posted to the UI thread with BeginInvoke, so they do
            // not wait for the controls to change.
            if (this.InvokeRequired)
            {
                MethodInvoker mi = delegate()
                {
                    UpdateDialogStatus();
                };
                BeginInvoke(mi);
                return;
            }
            // The designer leaves both radio buttons unchecked; on the first call this checks All,
            // which fires radioButtonAll_CheckedChanged and disables textBoxStages.
            radioButtonAll.Checked = _bAll;
            if (status == UpdateStatus.eReady)
            {
                updateBt.Enabled = true;
                CloseButton.Enabled = true;
                buttonText = "Start Calibration";
                labelStatus.Text = "Ready to Start Calibration";
            }
            else if (status == UpdateStatus.eStartCalibration)
            {
                updateBt.Enabled = true;
                CloseButton.Enabled = false;
                upgradeProgressBar.Visible = true;
                buttonText = "Stop Calibration";
                labelStatus.Text = "Calibrating ....";
            }
            else if (status == UpdateStatus.eSuccess)
            {
                // updateBt_Click has no branch for eSuccess, and the button is disabled here, so
                // no further run starts from this state.
                updateBt.Enabled = false;
                buttonText = "Start Calibration";
                labelStatus.Text = "Instrument  successfully calibrated!";
                CloseButton.Enabled = true;
                upgradeProgressBar.Visible = false;
            }
            else if (status == UpdateStatus.eCalibrationError)
            {
                CloseButton.Enabled = true;
                updateBt.Enabled = true;
                upgradeProgressBar.Visible = false;
                buttonText = "Start Calibration";
                labelStatus.Text = "Calibration Error ...";
            }
            else if (status == UpdateStatus.eStopCalibration)
            {
                // Close is enabled while stopping because Function_StopCalibration may return
                // before the worker ends; the worker later moves to eStoppedCalibration.
                CloseButton.Enabled = true;
                updateBt.Enabled = false;
                upgradeProgressBar.Visible = true;
                buttonText = "Start Calibration";
                labelStatus.Text = "Stopping Calibration, Wait ...";
            }
            else if (status == UpdateStatus.eStoppedCalibration)
            {
                CloseButton.Enabled = true;
                updateBt.Enabled = true;
                upgradeProgressBar.Visible = false;
                buttonText = "Start Calibration";
                labelStatus.Text = "Calibration is stopped";
            }
            updateBt.Text = buttonText;
        }

        private void CloseButton_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.Cancel;
            Close();
        }

        private ECInstrument GetInstrumentFromList()
        {
            // Only the first selected row is used, even if several are selected.
            ListView.SelectedListViewItemCollection lvc = listInstruments.SelectedItems;
            if (lvc == null || lvc.Count < 1)
            {
                MessageBox.Show("Select an instrument to burn image");
                return null;
            }
            ListViewItem lvi = lvc[0];
            ECInstrument ei = (ECInstrument)lvi.Tag;
            return ei;
        }

        private bool CheckSteps()
        {
            // With All chosen the stage text is not read and _rangelist keeps its earlier content,
            // which Calibrate then ignores.
            if (_bAll) return true;
            List<string> _stepList = new List<string>();
            string strSteps = textBoxStages.Text;
            strSteps = Utils.ExceptBlanks(strSteps);
            _rangelist = new List<int>();

            // Comma-separated parts are parsed one by one: "2-4,7" adds 2, 3, 4 and then 7, so
            // _rangelist ends as [2, 3, 4, 7].
            string[] stepsStrArray = strSteps.Split(',');
            try
            {
                for (int i = 0; i < stepsStrArray.Length; i++)
                {
                    // The range pattern is not anchored, so the word-bounded search below must
                    // find exactly two numbers of one or two digits; "2-10" yields 2 and 10, while
                    // "123-4" yields only 4 and fails.
                    if (Regex.IsMatch(stepsStrArray[i], @"\d{1,2}-\d{1,2}"))
                    {
                        MatchCollection mc = Regex.Matches(stepsStrArray[i], @"\b\d{1,2}\b");
                        if (mc.Count != 2)
                        {
                            return false;
                        }
                        int first = System.Convert.ToInt32(mc[0].Value.ToString());
                        int second = System.Convert.ToInt32(mc[1].Value.ToString());
                        if (first > second)
                        {
                            // A reversed range such as 10-2 fails the whole input.
                            return false;
                        }
                        for (int n = first; n <= second; n++)
                        {
                            if (_rangelist.BinarySearch(n) < 0)
                            {
                                _rangelist.Add(n);
                            }
                        }
                        // The list is sorted after each part so the BinarySearch checks here and
                        // in Calibrate run on ordered data.
                        _rangelist.Sort(delegate(int x, int y){return x.CompareTo(y);});
                    }
                    else if (Regex.IsMatch(stepsStrArray[i], @"\d{1,2}"))
                    {
                        // The whole part is converted, not just the matched digits, so "5a" throws
                        // here and the catch returns false; a part with no digit, such as the
                        // empty part after a trailing comma, matches neither pattern and is
                        // skipped.
                        int number = System.Convert.ToInt32(stepsStrArray[i]);
                        if (_rangelist.BinarySearch(number) < 0)
                        {
                            _rangelist.Add(number);
                            _rangelist.Sort(delegate(int x, int y) { return x.CompareTo(y); });
                        }
                    }
                }
            }
            catch (Exception)
            {
                return false;
            }
            
            return true;
        }

        private void updateBt_Click(object sender, EventArgs e)
        {
            // After a stop or an error the button offers "Start Calibration" again.
            if (status == UpdateStatus.eReady || status == UpdateStatus.eStoppedCalibration || status == UpdateStatus.eCalibrationError)
            {
                _instrument = GetInstrumentFromList();
                if (_instrument == null) 
                    return;
                // The status moves to eStartCalibration before the step check so the button reads
                // "Stop Calibration"; an invalid entry puts it back to eReady even after a stop or
                // error.
                status = UpdateStatus.eStartCalibration;
                UpdateDialogStatus();
                if (!CheckSteps())
                {
                    MessageBox.Show("Set the correct value of steps!");
                    status = UpdateStatus.eReady;
                    UpdateDialogStatus();
                    return;
                }
                // The dialog itself is passed as the thread argument; CalibrateFunc checks its
                // type and calls Function_Calibrate on it.
                calThread = new System.Threading.Thread(new ParameterizedThreadStart(CalibrateFunc));
                calThread.Start(this);
            }
            else if (status == UpdateStatus.eStartCalibration)
            {
                status = UpdateStatus.eStopCalibration;
                upgradeProgressBar.Visible = true;
                updateBt.Enabled = false;
                UpdateDialogStatus();
                CloseButton.Enabled = true;
                Function_StopCalibration();
            }
        }

        private void CalibrateFunc(object data)
        {
            if (data is FieldCalibrationDialog)
            {
                FieldCalibrationDialog fieldCalDlg = (FieldCalibrationDialog)data;
                fieldCalDlg.Function_Calibrate();
            }
        }
        
        private void Function_Calibrate()
        {
            try
            {
                // _instrument was set by updateBt_Click on the UI thread before this thread
                // started.
                DorviDor.ECInstrument ecIns = _instrument;
                if (ecIns == null) return;
                if (Calibrate(SetProgressStatus, "Calibrating..", ecIns))
                {
                    // After a stop, the run ends in the stopped state.
                    if (status == UpdateStatus.eStartCalibration) status = UpdateStatus.eSuccess;
                    else if (status == UpdateStatus.eStopCalibration) status = UpdateStatus.eStoppedCalibration;
                }
                else
                {
                    status = UpdateStatus.eCalibrationError;
                }
                UpdateDialogStatus();
            }
            catch (Exception)
            {
                // An exception from Calibrate only shows this message; status is not changed, so
                // the controls stay as they were.
                MessageBox.Show("Instrument didn't confirm successful burn");
            } 
        }

        public void Function_StopCalibration()
        {
            // Setting eStopCalibration before _bDone means that when the worker's loop ends,
            // Function_Calibrate maps its true result to eStoppedCalibration instead of eSuccess.
            status = UpdateStatus.eStopCalibration;
            UpdateDialogStatus();
            // The loops check _bDone only between sub-steps, so an ecTool.RunStep call already
            // under way finishes first.
            _bDone = true;
            // Blocks the UI thread until the worker sees _bDone and signals, or 3000 ms pass. A
            // worker still running closes the session after its step and sets the stopped state.
            stopHandle.WaitOne(3000);
            if (calThread.IsAlive)
                return;
            if (calTool != null)
            {
                calTool.CloseCalSession();
            }
            status = UpdateStatus.eStoppedCalibration;
            UpdateDialogStatus();
        }

        private int CalculateTotalNumberOfSteps()
        {
            // Needs calTool, which only Calibrate assigns.
            return calTool.GetCalibrationStepsCount();
        }

        private bool Calibrate(ProgressHandler callback, string message, LabInstrument instrument)
        {
            calTool = instrument.GetCalibrationTool();
            UpdateControlConsole(Color.Black, "Starting Calibration\r\nWait ...\r\n");
            callback(0, "Please wait, calibrating ...");
            // A session that does not open ends as a calibration error.
            if (!calTool.OpenCalSession())
                return false;
            // nTotalSteps bounds the step loop and is also the divisor for the progress percentage
            // in RunStep.
            int nTotalSteps = calTool.GetTotalCalibrationStepsCount();
            StringBuilder buf = new StringBuilder();
            _bDone = false;
            // Clears _bDone and the stop event left from an earlier run before any step starts.
            stopHandle.Reset();
            bool bError = false;
            int index = 0;
            // Only an ECInstrument runs steps; for any other instrument type the session is opened
            // and closed and the method returns true.
            if (instrument is ECInstrument)
            {
                EC301CalibrationTool ecCalTool = (EC301CalibrationTool)calTool;
                for (int i = 0; i < nTotalSteps; i++)
                {
                    if (_bDone)
                    {
                        stopHandle.Set();
                        break;
                    }
                    // Steps not in _rangelist are skipped when a range was given; i is zero-based,
                    // so entering 2 runs the third pass of this loop.
                    if (!_bAll && _rangelist.BinarySearch(i) < 0)
                        continue;
                    // RunStep returns false only when EndLoop fails. bError reports a failed
                    // sub-step. Either one stops the remaining steps and ends in an error.
                    bool ret = RunStep(i, nTotalSteps, callback, ref index, out bError, ecCalTool);
                    if (!ret || bError)
                    {
                        stopHandle.Set();
                        _bDone = true;
                        bError = true;
                    }
                }
            }
            calTool.CloseCalSession();
            if (bError)
            {
                MessageBox.Show("Instrument didn't confirm successful calibration");
                calTool.CloseCalSession();
                return false;
            }
            return true;
        }

        private bool RunStep(int i, int nTotalSteps, ProgressHandler callback, ref int index, out bool bError, EC301CalibrationTool ecTool)
        {
                bool bSuccess = true;
                bError = false;

                int outerloops = ecTool.GetNumberOfOuterLoops(i);                   //Number of passes for certain step sequence
                int innerloops = ecTool.GetNumberOfInnerLoops(i);                   //Number of loops for each points
                // If BeginLoop fails the step is skipped without error: true returns with bError
                // false, EndLoop is not called and Calibrate goes on to the next step.
                if (!ecTool.BeginLoop(i))
                    return bSuccess;
                for (int j = 0; j < Math.Abs(outerloops); j++)
                {
                    if (_bDone)
                    {
                        stopHandle.Set();
                        break;
                    }

                    // A negative outerloops walks the passes backwards: with -3, j runs 0, 1, 2
                    // and j1 is 2, 1, 0; with 3, j1 equals j.
                    int j1;
                    if (outerloops >= 0) j1 = j;
                    else j1 = -outerloops - 1 - j;
                    for (int k = 0; k < innerloops; k++)
                    {
                        if (_bDone) break;
                        // index counts completed sub-steps over the whole run through ref; with
                        // nTotalSteps 20 and index 4 the bar gets (4 + 1) * 100 / 20 = 25.
                        callback((index + 1) * 100 / nTotalSteps, "Please wait, calibrating Step " + i.ToString() + "-" +
                            j1.ToString() + "-" + k.ToString());
                        UpdateControlConsole(Color.Blue, "Calibrating  Step:" + i.ToString() + "-" + j1.ToString() + "-" + k.ToString() + "\r\n");
                        // A failed sub-step sets _bDone, so the outer loop and Calibrate's step
                        // loop stop at their next check and set stopHandle.
                        if (!ecTool.RunStep(i, j1, k))
                        {
                            _bDone = true;
                            bError = true;
                            UpdateControlConsole(Color.Red, "Failed calibration on Step:" + i.ToString() + "-" +
                                j1.ToString() + "-" + k.ToString() + "\r\n");
                            break;
                        }
                        
                        index++;
                        UpdateControlConsole(Color.Green, "Step:" + i.ToString() + "-" + j1.ToString() + "-" + k.ToString() + 
                            " is completed OK\r\n");
                        
                    }
                }
                // EndLoop runs after a completed, stopped or failed loop alike, and its result
                // becomes the return value.
                if (!ecTool.EndLoop(i))
                    bSuccess = false;
                return bSuccess;
        }

        private void UpdateControlConsole(Color color, string text)
        {
            object[] param = new object[2];
            param[0] = color;
            param[1] = text;
            // BeginInvoke spreads an object[] over the delegate's parameters, so param is wrapped
            // once more to arrive as the single argument of UpdateConsoleText; posting instead of
            // waiting lets the worker go on while the UI thread is blocked in
            // Function_StopCalibration.
            this.BeginInvoke(new InvokeDelegateUpdate(this.UpdateConsoleText), new object[] { param });
        }

        private void UpdateControlButton(Button bt, bool bEnabled)
        {
            object[] param = new object[2];
            param[0] = bt;
            param[1] = bEnabled;
            this.BeginInvoke(new InvokeDelegateUpdate(this.UpdateConsoleButton), param);
        }

        private void UpdateConsoleText(object[] param)
        {
            // The color is set before the text is inserted so the new text takes it; the text goes
            // in at the box's current selection.
            consoleText.SelectionColor = (Color)param[0];
            consoleText.SelectedText = ((string)param[1]);
            consoleText.Update();
        }

        private void UpdateConsoleButton(object[] param)
        {
            // param holds the button at index 0 and the enabled flag at index 1.
            Button bt = (Button)param[0];
            bool bEnabled = (bool)param[1];
            bt.Enabled = bEnabled;
        }

        private void SetProgressStatus(int nPos, string strText)
        {
            if (this.InvokeRequired)
            {
                MethodInvoker mi = delegate()
                {
                    SetProgressStatus(nPos, strText);
                };
                BeginInvoke(mi);
                return;
            }
            // The designer leaves the bar at its default range of 0 to 100, which nPos must stay
            // within.
            upgradeProgressBar.Value = nPos;
            upgradeProgressBar.Update();
            labelStatus.Text = strText;
            labelStatus.Update();
        }

        private void radioButtonAll_CheckedChanged(object sender, EventArgs e)
        {
            // Only All has this handler: picking Stages unchecks All in the same group box, which
            // fires it, sets _bAll false and enables the stage text.
            _bAll = radioButtonAll.Checked;
            textBoxStages.Enabled = !_bAll;
        }
    }
}
