using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

/* This virtual panel form keeps its aspect ratio while it is being sized and 
 * rescales the location and size of each child control whenever a Resize event is triggered.  
 */

namespace DorviDor
{
    public partial class ECInstrumentVirtualPanel : Form
    {
        public ECInstrumentVirtualPanel()
        {
            InitializeComponent();
        }

        private void ECInstrumentVirtualPanel_Resize(object sender, System.EventArgs e)
        {
            string name = string.Empty;

            SuspendLayout();
            for (int i = 0; i < Controls.Count; i++)
            {
                // Each control must have been recorded by name in Load, because a name missing
                // from the dictionary makes this lookup throw.
                name = Controls[i].Name;

                // Set its location
                Point tmpLoc = Controls[i].Location;
                // Scales by the current outer Width over the Width captured in Load, and adding
                // 0.5 before the cast rounds to nearest. At 1.5 times the original width, X 503
                // becomes 755.
                tmpLoc.X = (int)(((float)(originalChildControlRect[name].X * Width) / (float)originalParentSize.X) + 0.5);
                tmpLoc.Y = (int)(((float)(originalChildControlRect[name].Y * Height) / (float)originalParentSize.Y) + 0.5);
                Controls[i].Location = tmpLoc;

                // Set its size to the new calculated value
                Size tmpSize = Controls[i].Size;
                tmpSize.Width = (int)(((float)(originalChildControlRect[name].Width * Width) / (float)originalParentSize.X) + 0.5);
                // A floor of 8 pixels keeps the 18-pixel LEDs visible when the form is shrunk a
                // long way.
                if (tmpSize.Width < 8)
                {
                    tmpSize.Width = 8;
                }

                tmpSize.Height = (int)(((float)(originalChildControlRect[name].Height * Height) / (float)originalParentSize.Y) + 0.5);
                if (tmpSize.Height < 8)
                {
                    tmpSize.Height = 8;
                }
                Controls[i].Size = tmpSize;
            }
            ResumeLayout();
        }

        /// <summary>
        /// Load replaces these values, so only sizing that happens before Load uses 6:4.
        /// </summary>
        private double widthRatio = 6; // aspect ratio 600(4 x 150)x400 for compatibility with Custom Control image aspect ratio
        private double heightRatio = 4; // aspect ratio 600x400 is 3:2
        private double AspectRatio = 1;

        // These are message IDs used to maintain size
        private const int WM_SIZING = 0x214;
        private const int WMSZ_LEFT = 1;
        private const int WMSZ_RIGHT = 2;
        private const int WMSZ_TOP = 3;
        private const int WMSZ_BOTTOM = 6;

        // Rectangle structure used to store sizing coordinates
        public struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }


        // Override each message sent to this form
        protected override void WndProc(ref System.Windows.Forms.Message m)
        {
            // Size it on these messages
            if (m.Msg == WM_SIZING)
            {
                RECT rc = (RECT)System.Runtime.InteropServices.Marshal.PtrToStructure(m.LParam, typeof(RECT));
                int i = m.WParam.ToInt32();

                // The new extent comes from the form's Width or Height before this sizing step,
                // not from the dragged rectangle.
                if (i == WMSZ_LEFT || i == WMSZ_RIGHT)
                {
                    // Enforce aspect ratio when sizing width
                    rc.Bottom = rc.Top + (int)((heightRatio * Width) / widthRatio);
                }
                else if (i == WMSZ_TOP || i == WMSZ_BOTTOM)
                {
                    // Enforce aspect ratio when sizing height
                    rc.Right = rc.Left + (int)((widthRatio * Height) / heightRatio);
                }
                else if (i == 8)
                {   // bottom right resize
                    // Enforce aspect ratio when sizing width
                    rc.Bottom = rc.Top + (int)((heightRatio * Width) / widthRatio);
                }
                else if (i == 4)
                {   // top left resize
                    // Enforce aspect ratio when sizing height
                    rc.Left = rc.Right - (int)((widthRatio * Height) / heightRatio);
                }
                else if (i == 5)
                {   // top right resize
                    rc.Right = rc.Left + (int)((widthRatio * Height) / heightRatio);
                }
                else if (i == 7)
                {   // bottom left resize
                    rc.Bottom = rc.Top + (int)((heightRatio * Width) / widthRatio);
                }

                // Writing the rectangle back is what makes the system apply the corrected size.
                System.Runtime.InteropServices.Marshal.StructureToPtr(rc, m.LParam, true);
            }

            base.WndProc(ref m);
        }

        private void ECInstrumentVirtualPanel_ResizeEnd(object sender, System.EventArgs e)
        {
        }

        Dictionary<String, Rectangle> originalChildControlRect;  // Contains the location and size of the child control prior to resizing
        Point originalParentSize;                       // top level form x,y size original

        private void ECInstrumentVirtualPanel_Load(object sender, EventArgs e)
        {
            AspectRatio = (double)Height / (double)Width;
            // This is truncated to hundredths, so a height/width of 0.337 gives 33:100 for the
            // sizing rules.
            heightRatio = (int)(AspectRatio * 100);
            widthRatio = 100;
           
            originalChildControlRect = new Dictionary<string, Rectangle>();
            for (int i = 0; i < Controls.Count; i++)
            {
                Rectangle tmpRect = new Rectangle();
                tmpRect.Location = Controls[i].Location;
                tmpRect.Size = Controls[i].Size;
                // Add throws if two controls share a name.
                originalChildControlRect.Add(Controls[i].Name, tmpRect);
            }

            originalParentSize.X = Width;      // capture start values
            originalParentSize.Y = Height;

        }

    }
}
