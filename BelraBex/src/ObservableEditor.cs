/*
 * Builds a fixed-size modal dialog with a value box, a unit list and OK and Cancel buttons. The
 * value is written and parsed in the current culture, so its decimal separator matches what the
 * user types. The unit list holds every unit of the observable's set, with the current unit
 * selected. If the observable is null, OK is disabled and only Cancel can close the dialog. The
 * instance that was passed in is never changed. On Cancel, Observable still returns that instance;
 * on OK it returns an edited clone.
 */
using System;
using System.Globalization;
using System.Windows.Forms;

namespace BelraBex
{
    /// <summary>
    /// Dialog of the property grid for an observable: its value and one of the units of its kind.
    /// On OK, Observable is a copy of the edited observable holding the entered value and unit.
    /// </summary>
    public class ObservableEditor : Form
    {
        private LabObservable _observable;
        private TextBox _value;
        private ComboBox _units;

        public ObservableEditor(LabObservable observable)
        {
            _observable = observable;
            Text = "Edit value";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new System.Drawing.Size(260, 80);

            _value = new TextBox();
            _value.SetBounds(10, 12, 130, 20);
            _units = new ComboBox();
            _units.DropDownStyle = ComboBoxStyle.DropDownList;
            _units.SetBounds(150, 12, 100, 20);
            Button ok = new Button();
            ok.Text = "OK";
            ok.SetBounds(94, 46, 75, 23);
            ok.Click += Ok_Click;
            Button cancel = new Button();
            cancel.Text = "Cancel";
            // Cancel closes the dialog through its DialogResult alone and needs no handler.
            cancel.DialogResult = DialogResult.Cancel;
            cancel.SetBounds(175, 46, 75, 23);
            Controls.AddRange(new Control[] { _value, _units, ok, cancel });
            // Enter presses OK and Escape presses Cancel.
            AcceptButton = ok;
            CancelButton = cancel;

            if (observable != null)
            {
                _value.Text = observable.Value.ToString(CultureInfo.CurrentCulture);
                if (observable.Unit != null)
                {
                    _units.Items.AddRange(observable.Unit.getAllUnits());
                    // If the current unit is not in the list, IndexOf gives -1 and nothing is
                    // selected; Ok_Click then keeps the old unit.
                    _units.SelectedIndex = _units.Items.IndexOf(observable.Unit.getUnit(observable.Unit.Index));
                }
            }
            else
            {
                ok.Enabled = false;
            }
        }

        public LabObservable Observable
        {
            get { return _observable; }
        }

        private void Ok_Click(object sender, EventArgs e)
        {
            double value;
            // NumberStyles.Float also accepts exponents such as "1.5e-3". Text that cannot be
            // parsed keeps the dialog open with focus on the value box.
            if (!double.TryParse(_value.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out value))
            {
                _value.Focus();
                return;
            }
            // Working on a clone keeps the caller's observable unchanged until the user confirms.
            LabObservable edited = (LabObservable)_observable.Clone();
            edited.Value = value;
            if (_units.SelectedItem != null)
            {
                edited.Unit = (LabUnits)_units.SelectedItem;
            }
            _observable = edited;
            // Setting DialogResult closes the modal dialog and lets ShowDialog return OK.
            DialogResult = DialogResult.OK;
        }
    }
}
