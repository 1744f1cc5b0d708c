using System.Windows.Forms;
using ECUtilLib;

namespace DorviDor
{
    /// <summary>
    /// Modal editor of a settings object: a property grid over a copy, so Cancel leaves the
    /// original as it was. The caller takes the copy on OK.
    /// </summary>
    internal class SettingsEditorForm : Form
    {
        private PropertyGrid propertyGrid;
        private Button buttonOK;
        private Button buttonCancel;

        public SettingsEditorForm()
        {
            propertyGrid = new PropertyGrid();
            buttonOK = new Button();
            buttonCancel = new Button();
            SuspendLayout();

            propertyGrid.SetBounds(8, 8, 344, 300);
            propertyGrid.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            propertyGrid.ToolbarVisible = false;
            buttonOK.SetBounds(196, 316, 75, 23);
            buttonOK.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            buttonOK.Text = "OK";
            buttonOK.DialogResult = DialogResult.OK;
            buttonCancel.SetBounds(277, 316, 75, 23);
            buttonCancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            buttonCancel.Text = "Cancel";
            buttonCancel.DialogResult = DialogResult.Cancel;

            ClientSize = new System.Drawing.Size(360, 347);
            Controls.Add(propertyGrid);
            Controls.Add(buttonOK);
            Controls.Add(buttonCancel);
            AcceptButton = buttonOK;
            CancelButton = buttonCancel;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            ResumeLayout(false);
        }

        protected void Edit(object settings)
        {
            propertyGrid.SelectedObject = settings;
        }

    }

    internal class ControlLoopEditor : SettingsEditorForm
    {
        private ControlLoopSettings _settings;

        public ControlLoopEditor(ControlLoopSettings settings)
        {
            Text = "Control Loop Settings";
            _settings = Utils.DeepClone(settings);
            _settings.SetParent(settings.GetParent());
            _settings.controlLoopBandwidthConverter = settings.controlLoopBandwidthConverter;
            _settings.ComplianceSettingMax = settings.ComplianceSettingMax;
            Edit(_settings);
        }

        public ControlLoopSettings ControlLoopSettings
        {
            get { return _settings; }
        }
    }

    internal class CISettingsEditor : SettingsEditorForm
    {
        // Read-only in the settings grid; editable only in this editor while it is open.
        private static string[] _editableNames = { "CiPeriod", "CiOpenTime", "CIOpenDelay", "CIClosedDelay", "CICorrection" };
        private CISettings _settings;

        public CISettingsEditor(CISettings settings)
        {
            Text = "CI Settings";
            _settings = Utils.DeepClone(settings);
            _settings.SetParent(settings.GetParent());
            // The minimums are not saved, so they are copied before any value is edited.
            _settings.CiPeriodMin = settings.CiPeriodMin;
            _settings.CIOpenTimeMin = settings.CIOpenTimeMin;
            _settings.CIOpenDelayMin = settings.CIOpenDelayMin;
            _settings.CIClosedDelayMin = settings.CIClosedDelayMin;
            SetReadOnly(false);
            FormClosed += (sender, e) => SetReadOnly(true);
            Edit(_settings);
        }

        private void SetReadOnly(bool bReadOnly)
        {
            foreach (string name in _editableNames)
                BelraBex.AttributeHelper.SetReadOnly(_settings, name, bReadOnly);
        }

        public CISettings Settings
        {
            get { return _settings; }
        }
    }

    internal class CBiasRejectionEditor : SettingsEditorForm
    {
        private CBiasRejectionSettings _settings;

        public CBiasRejectionEditor(CBiasRejectionSettings settings)
        {
            Text = "Bias Rejection";
            // These settings save nothing, so they are copied field by field.
            _settings = new CBiasRejectionSettings();
            _settings.Enabled = settings.Enabled;
            _settings.Auto = settings.Auto;
            _settings.Vbias = settings.Vbias;
            _settings.Ibias = settings.Ibias;
            Edit(_settings);
        }

        public CBiasRejectionSettings BiasRejection
        {
            get { return _settings; }
        }
    }
}
