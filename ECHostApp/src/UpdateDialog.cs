/*
 * Drives a firmware update of instruments that are attached through the open documents. It lists
 * each distinct linked instrument, lets the user pick a firmware file, and on Update does three
 * steps in order: it uploads the file in ten chunks over the instrument's link, starts a
 * background thread that sends the burn command and follows its progress, and can then redo the
 * RTD calibration. The private status field carries the workflow state between steps.
 * UpdateDialogStatus maps that state onto the Update button, the status label and the context-menu
 * text. Progress and status updates from the burn thread are marshalled to the UI thread.
 */
namespace ECHostApp
{
	using System;
	using System.Drawing;
	using System.Collections.Generic;
	using System.ComponentModel;
	using System.Windows.Forms;
	using System.IO;
  using System.Text;
  using BelraBex;
  using DorviDor;
  using MelroTor;
  using RemoteCommands = DorviDor.RemoteCommands;
  using System.Text.RegularExpressions;
  using System.Threading;

	public class CUpdateDialog : Form
	{
    /// <summary>
    /// Takes a percent for the progress bar, which keeps its default 0 to 100 range, plus a status
    /// text. Both upload and burn use SetProgressStatus as the handler.
    /// </summary>
    public delegate void ProgressHandler(int nPercent, string message);

    /// <summary>
    /// Status moves from eNotReady to eReadyUpload when a file is chosen, then to eStartedUpload,
    /// eFileUploaded, and eSuccess or eFailedToBurn. eDone has no case in UpdateDialogStatus, so
    /// setting it changes only the button text.
    /// </summary>
    enum UpdateStatus
    {
      eNotReady,
      eReadyUpload,
      eFileUploaded,
      eFailedToUpload,
      eFailedToBurn,
      eStartedUpload,
      eSuccess,
      eDone
    }

    /// <summary>
    /// Written by both the UI thread and the burn thread; UpdateDialogStatus reads it after
    /// marshalling to the UI thread.
    /// </summary>
    private UpdateStatus status;
		private string fileName = string.Empty;
		/// <summary>
		/// Holds the caption that UpdateDialogStatus picks; it is applied to updateBt and, on
		/// right-click, to the context-menu item.
		/// </summary>
		private string buttonText = string.Empty;
		/// <summary>
		/// Set on the UI thread by updateBt_Click before the burn thread starts; Function_Burn
		/// reads it there.
		/// </summary>
		private ECInstrument _instrument;
    private string _strMac = string.Empty;
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.ListView listInstruments;
		private System.Windows.Forms.ProgressBar upgradeProgressBar;
		private System.Windows.Forms.Label labelStatus;
		private System.Windows.Forms.Button browseButton;
		private System.Windows.Forms.TextBox txtBxFilename;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.OpenFileDialog openFileDialog1;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.Button CloseButton;
		private System.Windows.Forms.ContextMenuStrip contextMenuStrip1;
		private System.Windows.Forms.ToolStripMenuItem updateFirmwareToolStripMenuItem;
		private System.Windows.Forms.Button updateBt;

		public CUpdateDialog()
		{
			InitializeComponent();
		}

    private void browseButton_Click(object sender,System.EventArgs e)
    {
      this.openFileDialog1.FileName = "";
      this.openFileDialog1.Title = "Select a firmware file";
      this.openFileDialog1.Filter = "Firmware files (*.ecd)|*.ecd";
      DialogResult res = this.openFileDialog1.ShowDialog();

      if (res == DialogResult.OK)
      { 
        this.txtBxFilename.Text = openFileDialog1.FileName; 
        fileName = openFileDialog1.FileName;

        // A cancelled file dialog leaves the status unchanged, but the status display is still
        // refreshed below.
        if (fileName != string.Empty)
        {
          status = UpdateStatus.eReadyUpload;
        }
      }
			UpdateDialogStatus();
    }

    private void CUpdateDialog_Load(object sender, System.EventArgs e)
    {
      // The four widths add up to eight tenths of the list width. For a width of 731, nWidth is 73
      // and the columns get 182, 146, 146 and 109 pixels.
      int nWidth = this.listInstruments.Width/10;
      this.listInstruments.Columns.Add("Connector",nWidth*5/2,HorizontalAlignment.Left);
      this.listInstruments.Columns.Add("Instrument",nWidth*2,HorizontalAlignment.Left);
      this.listInstruments.Columns.Add("ID",nWidth*2,HorizontalAlignment.Left);
      this.listInstruments.Columns.Add("Status",nWidth*3/2,HorizontalAlignment.Center);

			this.labelStatus.Text = "Ready";
      this.upgradeProgressBar.Visible = false;
      this.buttonText = "Upload Firmware File";
      // UpdateDialogStatus below replaces this caption with the eNotReady one, "Upload File".
      this.status = UpdateStatus.eNotReady;

			UpdateDialogStatus();
			PopulateList();
    }

		/// <summary>
		/// Collects the ECInstruments that have an active link from every open document, keeping
		/// one per device name, then adds one row per instrument with the instrument stored in the
		/// row's Tag.
		/// </summary>
		private void PopulateList()
		{
			List<ECInstrument> listInstruments = new List<ECInstrument>();

			foreach (ZENTERIODoc doc in AppManager.MainFrm.Documents)
			{
				ECPrjct Prjct = doc.ECProject;

				List<LabInstrument> _instList = Prjct.InstrumentList;
				foreach (LabInstrument ins in _instList)
				{
					if (ins is ECInstrument && (ins.ActiveLink != null))
					{
						bool bDuplicate = false;
						foreach (ECInstrument inst in listInstruments)
						{
							// Instruments are matched by link device name, so the same device seen
							// in two documents appears only once.
							if ((inst.ActiveLink != null) && inst.ActiveLink.GetDeviceName() == ins.ActiveLink.GetDeviceName())
							{
								bDuplicate = true;
								break;
							}
						}
						if (bDuplicate == false)
						{
							listInstruments.Add((ECInstrument)ins);
						}
					}
				}
			}

			foreach (ECInstrument ins in listInstruments)
			{
				CGlobalSettings gSetting = CGlobalSettings.Instance;
				ComLink comLink = ins.ActiveLink;

				string[] instItem = new string[4];
				instItem[0] = comLink.GetDeviceName();
				// Without an attached instrument, columns 1 to 3 stay null and the row shows only
				// the device name.
				if (comLink.Instrument != null)
				{
					if (comLink.Instrument is QCMInstrument)
					{
						instItem[1] = "QCM200";
					}
					if (comLink.Instrument is ECInstrument)
					{
						instItem[1] = "EC301";
					}
					instItem[2] = comLink.Instrument.GetID();
					instItem[3] = "OK";
				}

				ListViewItem lvt = new ListViewItem(instItem);
				lvt.Tag = ins;
				this.listInstruments.Items.Add(lvt);
			}

		}

    void SetProgressStatus(int nPos, string strText)
    {
      // Upload calls this from the UI thread; the burn thread calls it from its own thread, so it
      // re-posts itself to the UI thread and returns.
      if (this.InvokeRequired)
      {
        this.BeginInvoke(new MethodInvoker(() => SetProgressStatus(nPos, strText)));
        return;
      }
        this.upgradeProgressBar.Value = nPos;
        this.upgradeProgressBar.Update();
        labelStatus.Text = strText;
        labelStatus.Update();

    }


    private void CloseButton_Click(object sender, System.EventArgs e)
    {
      Close();
    }

    private void updateFirmwareToolStripMenuItem_Click(object sender, System.EventArgs e)
    {
      Function_UploadFile();
    }

    /// <summary>
    /// Uses the first selected row. It sends DIAGMD(1) and checks the file, then uploads with
    /// progress. Only a full upload sets eFileUploaded, which lets updateBt_Click go on to the
    /// burn.
    /// </summary>
    private void Function_UploadFile()
    {
      ListView.SelectedListViewItemCollection items = listInstruments.SelectedItems;
      if (items == null || items.Count < 1)
      {
        MessageBox.Show("Select an instrument to upload file");
        return;
      }
      ListViewItem item = items[0];
      ECInstrument instrument = (ECInstrument)item.Tag;
      {
        if (instrument == null)
          return;

        // A failure here returns before any file work, leaving the progress bar hidden.
        if (!instrument.RunCommand(RemoteCommands.DIAGMD(1), true, 0, 3000))
        {
          status = UpdateStatus.eFailedToUpload;
					UpdateDialogStatus();
					return;
        }

        labelStatus.Text = "Checking file";
        labelStatus.Update();
        // The label is updated explicitly because this call blocks the UI thread before any
        // repaint could happen.
        bool bPrepared = instrument.PrepareUpdateFirmware(txtBxFilename.Text);
        if (!bPrepared)
        {
          status = UpdateStatus.eFailedToUpload;
					UpdateDialogStatus();
					return;
        }
				upgradeProgressBar.Visible = true;
        if (UploadFile(new ProgressHandler(SetProgressStatus), txtBxFilename.Text, instrument))
        {
          status = UpdateStatus.eFileUploaded;
        }
        else
        {
          status = UpdateStatus.eNotReady;
        }
				UpdateDialogStatus();
				upgradeProgressBar.Visible = false;
      }
    }

    /// <summary>
    /// Reconnects the instrument, then reads the RTD ADC offset code, writes 0 and saves, then
    /// writes the read value plus 32768 and saves again. Any parse or command exception shows a
    /// message and returns false.
    /// </summary>
    private bool UpgradeRTDCalibration(ECInstrument instrument)
    {
      bool bUpdate = true;
      if (instrument.IsConnected())
      {
        instrument.Disconnect();
				AppManager.MainFrm.UpdateUIStates();
      }

      // Keeps retrying the connect until it succeeds or the user picks Cancel.
      while (!instrument.Connect())
      {
				AppManager.MainFrm.UpdateUIStates();
				if (DialogResult.Cancel == MessageBox.Show("Failed to reconnect to finish the instrument calibration", "Attention", MessageBoxButtons.RetryCancel))
				{
					return false;
				}
      }

      try
      {
        string strOffset = string.Empty;
        instrument.QueryCommand("$calib? rtdadc offsetcode\r\n", ref strOffset, 3000);
        string[] split = strOffset.Split(',');
        // Only the text before the first comma is parsed; a reply that is not a number throws, and
        // the catch below turns that into a false result.
        int nOffsetValue = Int32.Parse(split[0]);
        //set offset to 0
        instrument.RunCommand("$calib rtdadc offsetcode 0h\r\n", true, 300, 3000);
        instrument.RunCommand("$calsv\r\n", true, 300, 3000);
        //change offset to original value
        int nOffsetH = nOffsetValue + 32768;
        instrument.RunCommand("$calib rtdadc offsetcode " + nOffsetH.ToString() + "\r\n", true, 300, 3000);
        instrument.RunCommand("$calsv\r\n", true, 300, 3000);
      }
      catch (Exception ex)
      {
        MessageBox.Show(ex.Message);
        bUpdate = false;
      }
      return bUpdate;
    }

		/// <summary>
		/// Checks the file and learns the payload size, then waits for the instrument to answer
		/// "GO" to the transfer request. It sends the payload after a 44-byte header and then waits
		/// for "0" as confirmation. Any failure returns false, and the reader is closed in every
		/// case.
		/// </summary>
		private bool UploadFile(ProgressHandler callback, string strFileName, ECInstrument instrument)
    {
      int nRead;
      BinaryReader reader = null;
      ComLink commLink = null;

      try
      {
        callback(0, "downloading");
        string errorMsg = string.Empty;
        int nSize = 0;
        int allsize = 0;
        ushort EC301Type = 0, EC301ID = 0;
        if (!instrument.CheckFileIntegrity(strFileName, ref errorMsg, out EC301Type, out EC301ID, out nSize))
        {
          return false;
        }

        commLink = instrument.ActiveLink;
        commLink.Write("$fuxfr?\r\n",true);
        StringBuilder receivedSB = new StringBuilder();
        nRead = commLink.ReadLine(ref receivedSB, 5000);
        // A timeout gives nRead 0, and any reply other than exactly "GO" also aborts before the
        // file is opened.
        if (nRead == 0 || receivedSB.ToString().CompareTo("GO") != 0)
        {
          MessageBox.Show("Instrument didn't confirm that it received message \"GO\"");
          return false;
        }

        // The buffer is sized for the header plus the payload, but only the nSize payload bytes
        // are read into it.
        allsize = nSize + 44;
        byte[] buffer = new byte[allsize];

        FileInfo fileInfo = new FileInfo(fileName);
        reader = new BinaryReader(fileInfo.OpenRead(), Encoding.ASCII);
        int i;
        // Skips the 44-character header so that the buffer starts at the payload.
        for (i = 0; i < 44; i++)
          reader.Read();

        nRead = reader.Read(buffer, 0, nSize);
        if (nRead != nSize)
          return false;

								int nTotalWritten = 0;
								int pos = 0;
								// The payload goes out in ten writes, and the last write takes the
								// remainder. For nSize 1005, nine writes of 100 are followed by
								// one of 1005 - 900 = 105.
								int sendsize = nSize / 10;
								if (sendsize == 0)
									sendsize = 1;
								for (i = 0; i < 10; i++)
								{
									if (i == 9)
									{
										sendsize = nSize - (sendsize*9);
									}
									nTotalWritten += commLink.WriteBytes(sendsize, buffer, pos);
									Thread.Sleep(100);
									// Progress is measured against allsize, so it peaks below 100
									// (for 1000 payload bytes, 1000*100/1044 = 95) until the
									// explicit 100 below.
									callback(nTotalWritten * 100 / allsize, "downloading");
									pos += sendsize;
								}

        callback(100, "Please wait for confimation....");
        receivedSB = new StringBuilder();
        // The confirmation may take a long time, so this read waits up to 350 seconds.
        nRead = commLink.ReadLine(ref receivedSB, 350000);
        if (nRead == 0 || receivedSB.ToString().CompareTo("0") != 0)
        {
          MessageBox.Show("Instrument didn't confirm successful upload");
          return false;
        }
        // The bar is reset to 0 along with the success text.
        callback(0, "successfully updated!");

      }
      catch (Exception exc)
      {
        MessageBox.Show(exc.Message);
        return false;
      }
      finally
      {
        if (reader != null)
          reader.Close();
      }
      return true;
    }

    private void listInstruments_MouseClick(object sender, System.Windows.Forms.MouseEventArgs e)
    {
      if (e.Button == System.Windows.Forms.MouseButtons.Right)
      {
			  SetupContextMenu();
        contextMenuStrip1.Show(listInstruments, new Point(e.X, e.Y));
      }
    }

    private void SetupContextMenu()
    {
      // The menu item is disabled only in eNotReady and takes the caption last chosen by
      // UpdateDialogStatus.
      updateFirmwareToolStripMenuItem.Enabled = status != UpdateStatus.eNotReady;
      updateFirmwareToolStripMenuItem.Text = buttonText;
    }

		/// <summary>
		/// Can be called from the burn thread, so it re-posts itself to the UI thread. It enables
		/// Update only in eReadyUpload and re-enables Close after failures or success.
		/// </summary>
		private void UpdateDialogStatus()
		{
			if (this.InvokeRequired)
			{
				this.BeginInvoke(new MethodInvoker(() => UpdateDialogStatus()));
				return;
			}

			switch (status)
			{
				case UpdateStatus.eNotReady:
					updateBt.Enabled = false;
					buttonText = "Upload File";
					this.labelStatus.Text = "Not ready";
          break;
				case UpdateStatus.eReadyUpload:
					updateBt.Enabled = true;
					buttonText = "Update Firmware";
					this.labelStatus.Text = "Ready to upload file";
          break;
				case UpdateStatus.eFileUploaded:
					updateBt.Enabled = false;
					buttonText = "Update Firmware";
					this.labelStatus.Text = "Ready to flush image";
          break;
				case UpdateStatus.eFailedToUpload:
					updateBt.Enabled = false;
					buttonText = "Upload File";
					this.labelStatus.Text = "Failed to upload file";
					CloseButton.Enabled = true;
					upgradeProgressBar.Visible = false;
          break;
				case UpdateStatus.eFailedToBurn:
					updateBt.Enabled = false;
					buttonText = "Burn";
					this.labelStatus.Text = "Failed to update";
					CloseButton.Enabled = true;
					upgradeProgressBar.Visible = false;
          break;
				case UpdateStatus.eSuccess:
					updateBt.Enabled = false;
					buttonText = "Upload File";
					this.labelStatus.Text = "Firmware successfully updated!";
					CloseButton.Enabled = true;
					upgradeProgressBar.Visible = false;
          break;
				case UpdateStatus.eStartedUpload:
					CloseButton.Enabled = false;
					updateBt.Enabled = false;
					buttonText = "Update Firmware";
					this.labelStatus.Text = "Updating ...";
          break;
			}
			// Applied after the switch, so the eDone status and any other unlisted status keep the
			// previous caption.
			updateBt.Text = buttonText;
		}

    /// <summary>
    /// Shows a prompt and returns null when nothing is selected; callers treat null as a reason to
    /// stop.
    /// </summary>
    private ECInstrument GetInstrumentFromList()
    {
      ListView.SelectedListViewItemCollection items = listInstruments.SelectedItems;

      if (items == null || items.Count < 1)
      {
        MessageBox.Show("Select an instrument to burn image");
        return null;
      }

      ListViewItem item = items[0];
      ECInstrument instrument = (ECInstrument)item.Tag;
      return instrument;
    }

    /// <summary>
    /// Runs on the burn thread. It burns, sets the success or failure status, then sends DIAGMD(0).
    /// If that command fails, it stops with eDone and skips the RTD step.
    /// </summary>
    private void Function_Burn()
    {
      try
      {
        ECInstrument instrument = _instrument;

        if (instrument == null)
          return;

        if (Burn(new ProgressHandler(SetProgressStatus), txtBxFilename.Text, instrument))
        {
          status = UpdateStatus.eSuccess;
        }
        else
        {
          status = UpdateStatus.eFailedToBurn;
        }
				// Sent whether or not the burn succeeded.
				if (!instrument.RunCommand(RemoteCommands.DIAGMD(0), true, 0, 3000))
				{
					status = UpdateStatus.eDone;
					UpdateDialogStatus();
					return;
				}
        UpdateDialogStatus();

          // The instrument is disconnected before the reboot prompt; UpgradeRTDCalibration
          // reconnects it.
          instrument.Disconnect();
					AppManager.MainFrm.UpdateUIStates();
        if (instrument.NeedRTDCal && DialogResult.OK ==
          ShowOnUiThread("Attention!\nPlease reboot the instrument\nand then click OK to proceed", "Attention", MessageBoxButtons.OKCancel))
					{
						// Allows up to three calibration attempts. Success clears NeedRTDCal, and
						// Cancel stops early with the flag still set, which triggers the warning
						// below.
						for (int i = 0, nCount = 3; i < nCount; i++)
						{
							if (UpgradeRTDCalibration(instrument))
							{
								instrument.NeedRTDCal = false;
								break;
							}
							else
							{
								if (DialogResult.Cancel == ShowOnUiThread("Failed to calibrate RTD, Retry or Cancel", "Warning", MessageBoxButtons.RetryCancel))
								{
									break;
								}
							}
						}
						if (instrument.NeedRTDCal)
						{
							ShowOnUiThread("The updating of the firmware is completed.\nWarning:Failed to calibrate RTD.\nTry to update firmware again to get the correct calibration", "Warning", MessageBoxButtons.OK);
						}
					}


      }
      catch (Exception e)
      {
        MessageBox.Show("Instrument didn't confirm successful burn");
        return;
      }
    }

    /// <summary>
    /// Shows a message box from the burn thread on the UI thread and returns the answer: under Mono,
    /// a second thread running a message box beside the UI thread can hang the UI thread.
    /// </summary>
    private DialogResult ShowOnUiThread(string text, string caption, MessageBoxButtons buttons)
    {
      // Invoke, unlike the BeginInvoke used elsewhere, blocks the burn thread until the box
      // closes, so the answer can steer the calling code.
      return (DialogResult)Invoke(new Func<DialogResult>(() => MessageBox.Show(text, caption, buttons)));
    }

    /// <summary>
    /// Sends the burn request, then reads lines until a timeout, which counts as a failure, or an
    /// exact "0", which counts as success. Each line read is shown as status text.
    /// </summary>
    private bool Burn(ProgressHandler callback, string strFileName, ECInstrument instrument)
    {
      ComLink commLink = instrument.ActiveLink;

      commLink.Write("$fubrn?\r\n", true);

      StringBuilder receivedSB = new StringBuilder();

			callback(100, "Please wait, burning ...");
      int nRead = 0;
      bool bBroke = false;
			bool blnError = false;
			int progress = 0;
			int progressTotal = 100;
			do
			{
				// Each line may take up to 120 seconds to arrive; a read of 0 ends the loop with
				// an error.
				nRead = commLink.ReadLine(ref receivedSB, 120000);
				if (nRead == 0)
				{
					bBroke = true;
					blnError = true;
				}
				else
				{
					// The final "0" line still falls through and is shown as the status text.
					if (receivedSB.ToString().CompareTo("0") == 0)
					{
						 bBroke = true;
						 blnError = false;
					}
					string strDisplayMsg = receivedSB.ToString();
					// A line containing "05/20" yields 5*100/20 = 25 percent. Lines without such a
					// pair leave the previous percentage in place.
					Match match = Regex.Match(strDisplayMsg, @"\d\d/\d\d");
					if(match.Success)
					{
						MatchCollection mc = Regex.Matches(match.ToString(), @"\d\d");
						try
						{
							progress = Convert.ToInt16(mc[0].Value);
							progressTotal = Convert.ToInt16(mc[1].Value);
							progress = (progress *100) / progressTotal;
						}
						catch(FormatException)
						{
						}
					}
					// The builder is cleared because ReadLine is given the same instance on every
					// pass.
					receivedSB.Clear();
					SetProgressStatus(progress, strDisplayMsg);
					Thread.Sleep(10);
				}
			} while(!bBroke);
			if (blnError)
			{
				MessageBox.Show("Instrument didn't confirm successful burn");
				return false;
			}
      return true;
    }

    /// <summary>
    /// Disables both buttons, takes the selected instrument, requires a live connection, and
    /// records its MAC reply. It then runs the upload and, if the upload ends in eFileUploaded,
    /// starts the burn on a new thread.
    /// </summary>
    private void updateBt_Click(object sender, EventArgs e)
    {
      CloseButton.Enabled = false;
      updateBt.Enabled = false;
      _instrument = GetInstrumentFromList();
      string strResponse = string.Empty;
      if (_instrument == null)
      {
        CloseButton.Enabled = true;
        UpdateDialogStatus();
        return;
      }

      //check connection
      if (!_instrument.IsConnected())
      {
        MessageBox.Show("Please reconnect the instrument!", "info", MessageBoxButtons.OK);
        CloseButton.Enabled = true;
        UpdateDialogStatus();
        return;
      }

			// On success the reply is stored in _strMac; a failed query does not stop the update.
			if (_instrument.QueryCommand(RemoteCommands.MACADR + "?" + RemoteCommands.TERMINATOR, ref strResponse, 3000))
      {
        _strMac = strResponse;
      }

      if (status == UpdateStatus.eReadyUpload)
      {
        status = UpdateStatus.eStartedUpload;
				UpdateDialogStatus();
				Function_UploadFile();
      }
      // This check runs after the upload, so one click can do both steps. A file already uploaded
      // through the context menu goes straight to the burn.
      if (status == UpdateStatus.eFileUploaded)
      {
        upgradeProgressBar.Visible = true;
        // Burning runs off the UI thread so the dialog stays responsive during the long reads in
        // Burn.
        Thread bAsyn = new Thread(BurnFunc);
        bAsyn.Start(this);
      }
    }

    private void BurnFunc(object data)
    {
      // updateBt_Click passes the dialog itself as the thread argument.
      if (data is CUpdateDialog)
      {
        CUpdateDialog dialog = (CUpdateDialog)data;
        dialog.Function_Burn();
      }
    }

		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
					components.Dispose();
			}
			base.Dispose( disposing );
		}

    #region Windows Form Designer generated code
    /// <summary>
    /// Builds and lays out the controls and wires the Load, MouseClick, browse, close, menu-item
    /// and Update handlers. The progress bar keeps its default 0 to 100 range.
    /// </summary>
    private void InitializeComponent()
    {
      this.components = new System.ComponentModel.Container();
      this.listInstruments = new System.Windows.Forms.ListView();
      this.upgradeProgressBar = new System.Windows.Forms.ProgressBar();
      this.labelStatus = new System.Windows.Forms.Label();
      this.browseButton = new System.Windows.Forms.Button();
      this.txtBxFilename = new System.Windows.Forms.TextBox();
      this.label1 = new System.Windows.Forms.Label();
      this.openFileDialog1 = new System.Windows.Forms.OpenFileDialog();
      this.label2 = new System.Windows.Forms.Label();
      this.CloseButton = new System.Windows.Forms.Button();
      this.contextMenuStrip1 = new System.Windows.Forms.ContextMenuStrip(this.components);
      this.updateFirmwareToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
      this.updateBt = new System.Windows.Forms.Button();
      this.contextMenuStrip1.SuspendLayout();
      this.SuspendLayout();
      // 
      // listInstruments
      // 
      this.listInstruments.FullRowSelect = true;
      this.listInstruments.GridLines = true;
      this.listInstruments.HideSelection = false;
      this.listInstruments.Location = new System.Drawing.Point(41, 84);
      this.listInstruments.Name = "listInstruments";
      this.listInstruments.Size = new System.Drawing.Size(731, 152);
      this.listInstruments.TabIndex = 0;
      this.listInstruments.UseCompatibleStateImageBehavior = false;
      this.listInstruments.View = System.Windows.Forms.View.Details;
      this.listInstruments.MouseClick += new System.Windows.Forms.MouseEventHandler(this.listInstruments_MouseClick);
      // 
      // upgradeProgressBar
      // 
      this.upgradeProgressBar.Location = new System.Drawing.Point(41, 263);
      this.upgradeProgressBar.Name = "upgradeProgressBar";
      this.upgradeProgressBar.Size = new System.Drawing.Size(133, 23);
      this.upgradeProgressBar.TabIndex = 1;
      // 
      // labelStatus
      // 
      this.labelStatus.AutoSize = true;
      this.labelStatus.Location = new System.Drawing.Point(318, 268);
      this.labelStatus.Name = "labelStatus";
      this.labelStatus.Size = new System.Drawing.Size(37, 13);
      this.labelStatus.TabIndex = 8;
      this.labelStatus.Text = "Status";
      // 
      // browseButton
      // 
      this.browseButton.AutoSize = true;
      this.browseButton.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
      this.browseButton.Location = new System.Drawing.Point(726, 12);
      this.browseButton.Name = "browseButton";
      this.browseButton.Size = new System.Drawing.Size(46, 25);
      this.browseButton.TabIndex = 9;
      this.browseButton.Text = "...";
      this.browseButton.TextAlign = System.Drawing.ContentAlignment.TopCenter;
      this.browseButton.UseVisualStyleBackColor = true;
      this.browseButton.Click += new System.EventHandler(this.browseButton_Click);
      // 
      // txtBxFilename
      // 
      this.txtBxFilename.Location = new System.Drawing.Point(190, 14);
      this.txtBxFilename.Name = "txtBxFilename";
      this.txtBxFilename.ReadOnly = true;
      this.txtBxFilename.Size = new System.Drawing.Size(508, 20);
      this.txtBxFilename.TabIndex = 10;
      // 
      // label1
      // 
      this.label1.AutoSize = true;
      this.label1.Location = new System.Drawing.Point(41, 18);
      this.label1.Name = "label1";
      this.label1.Size = new System.Drawing.Size(95, 13);
      this.label1.TabIndex = 11;
      this.label1.Text = "Select firmware file";
      // 
      // openFileDialog1
      // 
      this.openFileDialog1.FileName = "openFileDialog1";
      // 
      // label2
      // 
      this.label2.AutoSize = true;
      this.label2.Location = new System.Drawing.Point(276, 51);
      this.label2.Name = "label2";
      this.label2.Size = new System.Drawing.Size(142, 13);
      this.label2.TabIndex = 12;
      this.label2.Text = "Available EC301 Instruments";
      // 
      // CloseButton
      // 
      this.CloseButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
      this.CloseButton.Location = new System.Drawing.Point(710, 263);
      this.CloseButton.Margin = new System.Windows.Forms.Padding(2);
      this.CloseButton.Name = "CloseButton";
      this.CloseButton.Size = new System.Drawing.Size(62, 23);
      this.CloseButton.TabIndex = 13;
      this.CloseButton.Text = "Close";
      this.CloseButton.UseVisualStyleBackColor = true;
      this.CloseButton.Click += new System.EventHandler(this.CloseButton_Click);
      // 
      // contextMenuStrip1
      // 
      this.contextMenuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
        this.updateFirmwareToolStripMenuItem});
      this.contextMenuStrip1.Name = "contextMenuStrip1";
      this.contextMenuStrip1.Size = new System.Drawing.Size(165, 26);
      // 
      // updateFirmwareToolStripMenuItem
      // 
      this.updateFirmwareToolStripMenuItem.Name = "updateFirmwareToolStripMenuItem";
      this.updateFirmwareToolStripMenuItem.Size = new System.Drawing.Size(164, 22);
      this.updateFirmwareToolStripMenuItem.Text = "Update Firmware";
      this.updateFirmwareToolStripMenuItem.Click += new System.EventHandler(this.updateFirmwareToolStripMenuItem_Click);
      // 
      // updateBt
      // 
      this.updateBt.Location = new System.Drawing.Point(499, 263);
      this.updateBt.Name = "updateBt";
      this.updateBt.Size = new System.Drawing.Size(75, 23);
      this.updateBt.TabIndex = 15;
      this.updateBt.Text = "Update";
      this.updateBt.UseVisualStyleBackColor = true;
      this.updateBt.Click += new System.EventHandler(this.updateBt_Click);
      // 
      // CUpdateDialog
      // 
      this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
      this.ClientSize = new System.Drawing.Size(802, 307);
      this.Controls.Add(this.updateBt);
      this.Controls.Add(this.CloseButton);
      this.Controls.Add(this.label2);
      this.Controls.Add(this.label1);
      this.Controls.Add(this.txtBxFilename);
      this.Controls.Add(this.browseButton);
      this.Controls.Add(this.labelStatus);
      this.Controls.Add(this.upgradeProgressBar);
      this.Controls.Add(this.listInstruments);
      this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.Fixed3D;
      this.Name = "CUpdateDialog";
      this.ShowIcon = false;
      this.Text = "Update Firmware Dialog";
      this.Load += new System.EventHandler(this.CUpdateDialog_Load);
      this.contextMenuStrip1.ResumeLayout(false);
      this.ResumeLayout(false);
      this.PerformLayout();
    }
    #endregion
  }
}
