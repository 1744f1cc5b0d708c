// Stand-in for a gradient-coloured button control (namespace ColorButton): only the members this program
// calls. It paints a gradient in the normal, hover or inactive colours, a border and the text.
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace ColorButton
{
    public class ColorButton : Button
    {
        public enum ButtonStyles
        {
            Rectangle
        }

        public enum GradientStyles
        {
            Vertical
        }

        public enum SmoothingQualities
        {
            HighQuality
        }

        private bool hover;

        public ColorButton()
        {
            Active = true;
            NormalColorA = NormalBorderColor = HoverColorA = HoverBorderColor = SystemColors.Control;
            NormalColorB = HoverColorB = Color.White;
            InActiveColor = Color.Gray;
        }

        public bool Active { get; set; }

        public ButtonStyles ButtonStyle { get; set; }

        public GradientStyles GradientStyle { get; set; }

        public SmoothingQualities SmoothingQuality { get; set; }

        public Color HoverBorderColor { get; set; }

        public Color HoverColorA { get; set; }

        public Color HoverColorB { get; set; }

        public Color InActiveColor { get; set; }

        public Color NormalBorderColor { get; set; }

        public Color NormalColorA { get; set; }

        public Color NormalColorB { get; set; }

        protected override void OnMouseEnter(EventArgs e)
        {
            hover = true;
            Invalidate();
            base.OnMouseEnter(e);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            hover = false;
            Invalidate();
            base.OnMouseLeave(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Rectangle r = new Rectangle(0, 0, Width - 1, Height - 1);
            Color a = !Active ? InActiveColor : hover ? HoverColorA : NormalColorA;
            Color b = !Active ? InActiveColor : hover ? HoverColorB : NormalColorB;
            Color border = !Active ? InActiveColor : hover ? HoverBorderColor : NormalBorderColor;
            e.Graphics.SmoothingMode = SmoothingMode.HighQuality;
            using (LinearGradientBrush brush = new LinearGradientBrush(ClientRectangle, a, b, LinearGradientMode.Vertical))
            using (Pen pen = new Pen(border))
            {
                e.Graphics.FillRectangle(brush, ClientRectangle);
                e.Graphics.DrawRectangle(pen, r);
            }
            TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, ForeColor,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
        }
    }
}
