/*
 * Holds four bias rejection parameters (an enable flag, an auto flag and two integer bias values)
 * and connects them to a property grid. The type converter lets the grid expand the object into
 * its properties and shows a one-line summary built from the two flags. The nested type editor
 * adds a button that opens a modal CBiasRejectionEditor dialog and replaces the whole object with
 * the dialog's result when the user confirms.
 */
using System;
using System.Drawing.Design;
using System.Globalization;
using System.ComponentModel;
using BelraBex;
using System.Windows.Forms;

namespace DorviDor
{
    [Serializable()]
    [TypeConverter(typeof(CBiasRejectionConverter))]
    [Editor(typeof(CBiasRejectionTypeEditor), typeof(UITypeEditor))]
    public class CBiasRejectionSettings : CSettings
    {
        private bool _Enabled;
        private bool _Auto;
        private int _Vbias;
        private int _Ibias;
        
        [Category("Parameters"), Description("Enable/Disable Bias Rejection"), DisplayName("EnabledIR")]
        public bool Enabled { get { return _Enabled; } set { _Enabled = value; } }

        [Category("Parameters"), Description("Auto mode"), DisplayName("Auto")]
        public bool Auto { get { return _Auto; } set { _Auto = value; } }

        /// <summary>
        /// The setter stores any int; the -15000..15000 bound lives only in the RangeValidation
        /// attribute, so it holds only where that attribute is checked, and the same goes for Ibias
        /// below.
        /// </summary>
        [Category("Parameters"), RangeValidation(-15000, 15000), Description("Manually set potential bias rejection (-15000, 15000) mv"), DisplayName("Potential Bias Rejection")]
        public int Vbias { get { return _Vbias; } set { _Vbias = value; } }

        [Category("Parameters"), RangeValidation(-2000, 2000), Description("Manually set current bias rejection (-2000, 2000) in thousandths of full scale"), DisplayName("Current Bias BR")]
        public int Ibias { get { return _Ibias; } set { _Ibias = value; } }

        public class CBiasRejectionTypeEditor : UITypeEditor
        {
            public CBiasRejectionTypeEditor()
                : base()
            {
            }

            /// <summary>
            /// The value is cast with as, so a value of another type reaches the dialog as null.
            /// Returning the original object on cancel leaves the property unchanged, and the using
            /// block disposes the dialog on both paths.
            /// </summary>
            public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object value)
            {
                using (CBiasRejectionEditor editor = new CBiasRejectionEditor(value as CBiasRejectionSettings))
                {
                    if (editor.ShowDialog() == DialogResult.OK)
                        return editor.BiasRejection;
                    else
                        return value;
                }
            }

            public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context)
            {
                return UITypeEditorEditStyle.Modal;
            }
        }

        private class CBiasRejectionConverter : ExpandableObjectConverter
        {
            public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
            {
                if (destinationType == typeof(CBiasRejectionSettings)) return true;
                return base.CanConvertTo(context, destinationType);
            }

            public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
            {
                // The summary uses the two flags only and never shows the bias values. Enabled
                // true with Auto false gives "EnabledIR " with a trailing space, and Enabled false
                // with Auto true gives "Disabled Auto".
                if (destinationType == typeof(string) && value is CBiasRejectionSettings)
                {
                    CBiasRejectionSettings cellOpen = (CBiasRejectionSettings)value;
                    string mode = "Enabled";
                    string cell = string.Empty;
                    
                    if (cellOpen._Enabled)
                        mode = "EnabledIR";
                    else
                        mode = "Disabled";

                    if (cellOpen.Auto)
                        cell = "Auto";

                    string cellState = mode + " " + cell;
                    return cellState;
                }
                return base.ConvertTo(context, culture, value, destinationType);
            }
        }
    }
}
