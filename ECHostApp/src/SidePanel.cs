/*
 * Lets a docked panel be resized by dragging its inner edge with the mouse. The mouse handlers
 * share state: a press within the padding band of the inner edge records the screen coordinate and
 * the current width or height, each move then sets the size to that recorded dimension plus the
 * distance dragged, and a release ends the drag. Hovering on the edge swaps in a resize cursor,
 * which is restored when the pointer moves off the edge or leaves the panel. A panel not docked to
 * a side ignores all mouse input.
 */
using System;
using System.Windows.Forms;

namespace ECHostApp
{
    public class SidePanel:Panel
    {
        /// <summary>
        /// True only between a press on the edge and the next release; moves read it to decide
        /// whether to resize.
        /// </summary>
        private bool _resizing = false;
        /// <summary>
        /// Screen coordinate along the resize axis at the press, so the drag distance stays correct
        /// while the panel's own bounds move under the pointer.
        /// </summary>
        private int _oldPos;
        /// <summary>
        /// Width or height at the press; every move computes the new size from this, not from the
        /// previous move.
        /// </summary>
        private int _oldDimension;
        /// <summary>
        /// Cursor to put back once the pointer is off the edge band.
        /// </summary>
        private Cursor _oldCursor = Cursors.Default;
        /// <summary>
        /// Width of the grab band on each side of the inner edge, also used as the panel's padding.
        /// </summary>
        private int _pad;

        /// <summary>
        /// With a padding of 4, a width of 4 or less counts as zero, since at most the padding band
        /// is left.
        /// </summary>
        public bool ZeroWidth { get { return Width <= _pad; } }
        
        public SidePanel(int padding)
        {
            _pad = padding;
            MouseDown += new MouseEventHandler(SidePanel_MouseDown);
            MouseMove += new MouseEventHandler(SidePanel_MouseMove);
            MouseUp += new MouseEventHandler(SidePanel_MouseUp);
            MouseLeave += new EventHandler(SidePanel_MouseLeave);
            DockChanged += new EventHandler(SidePanel_DockChanged);
        }

        /// <summary>
        /// Pads the two sides that lie across the resize axis, so a Left or Right dock gets left
        /// and right padding and any other dock gets top and bottom padding; it runs only when Dock
        /// changes.
        /// </summary>
        private void SidePanel_DockChanged(object sender, EventArgs e)
        {
            switch (Dock)
            {
                case DockStyle.Left:
                case DockStyle.Right:
                    Padding = new Padding(_pad, 0, _pad, 0);
                    break;
                default:
                    Padding = new Padding(0, _pad, 0, _pad);
                    break;
            }
        }

        /// <summary>
        /// The edge is not checked here, so a release anywhere on the panel stops resizing.
        /// </summary>
        private void SidePanel_MouseUp(object sender, MouseEventArgs e)
        {
            if (sender != this || !IsDocked())
            {
                return;
            }
            _resizing = false;
            Cursor = _oldCursor;
        }

        private bool IsDocked()
        {
            return Dock == DockStyle.Left || Dock == DockStyle.Right || Dock == DockStyle.Top || Dock == DockStyle.Bottom;
        }

        /// <summary>
        /// Screen rather than client coordinates are used because the client origin can shift while
        /// the panel resizes.
        /// </summary>
        private int ScreenPos(MouseEventArgs e)
        {
            var p = PointToScreen(e.Location);
            return (Dock == DockStyle.Left || Dock == DockStyle.Right) ? p.X : p.Y;
        }

        /// <summary>
        /// The inner edge is the client right for Left, the client left (0) for Right, the client
        /// bottom for Top and the client top (0) for any other dock. With a padding of 4 and a
        /// Left-docked width of 200, X = 197 gives |197 - 200| = 3, which counts as on the edge.
        /// </summary>
        private bool IsOnEdge(MouseEventArgs e, out int current, out int border)
        {
            switch (Dock)
            {
                case DockStyle.Left:
                    current = e.X;
                    border = ClientRectangle.Right;
                    break;
                case DockStyle.Right:
                    current = e.X;
                    border = ClientRectangle.Left;
                    break;
                case DockStyle.Top:
                    current = e.Y;
                    border = ClientRectangle.Bottom;
                    break;
                default:
                    current = e.Y;
                    border = ClientRectangle.Top;
                    break;
            }
            if (Math.Abs(current - border) <= _pad)
            {
                return true;
            }
            return false;
        }

        private void SidePanel_MouseMove(object sender, MouseEventArgs e)
        {
            if (sender != this || !IsDocked())
            {
                return;
            }
            int cur;
            int border;
            if (IsOnEdge(e, out cur, out border))
            {
                if (Cursor != Cursors.SizeWE)
                {
                    _oldCursor = Cursor;
                    Cursor = Cursors.SizeWE;
                }
            }
            else if (Cursor != _oldCursor)
            {
                Cursor = _oldCursor;
            }
            if (_resizing)
            {
                // Right and Bottom docks grow toward lower coordinates, so the sign flips: pressed
                // at screen X 500 with width 200, moving to 530 gives 230 on a Left dock and 170
                // on a Right dock.
                int diff = ScreenPos(e) - _oldPos;
                if (Dock == DockStyle.Right || Dock == DockStyle.Bottom)
                {
                    diff = -diff;
                }
                switch(Dock)
                {
                    case DockStyle.Left:
                    case DockStyle.Right:
                        if (Width != _oldDimension+diff)
                        {
                            int newWidth = _oldDimension + diff;
                            if (Dock == DockStyle.Left)
                            {
                                Width = newWidth;
                            }
                            else
                            {
                                // On a right dock the right edge stays fixed, so the width
                                // changes from the inner side.
                                Width = newWidth;
                            }
                        }
                        break;
                    default:
                        if (Height != _oldDimension + diff)
                        {
                            int newHeight = _oldDimension + diff;
                            if (Dock == DockStyle.Top)
                            {
                                Height = newHeight;
                            }
                            else
                            {
                                Height = newHeight;
                            }
                        }
                        break;
                }
            }
        }

        private void SidePanel_MouseLeave(object sender, EventArgs e)
        {
            if (sender != this || !IsDocked())
            {
                return;
            }
            if (Cursor != _oldCursor)
            {
                Cursor = _oldCursor;
            }
        }

        /// <summary>
        /// Only a press inside the edge band starts a drag; presses elsewhere leave _resizing
        /// false.
        /// </summary>
        private void SidePanel_MouseDown(object sender, MouseEventArgs e)
        {
            if (sender != this || !IsDocked())
            {
                return;
            }
            int cur;
            int border;
            if (IsOnEdge(e, out cur, out border))
            {
                _resizing = true;
                // Start position and dimension are captured together so later moves measure from
                // the same moment.
                _oldPos = ScreenPos(e);
                switch (Dock)
                {
                    case DockStyle.Left:
                    case DockStyle.Right:
                        _oldDimension = Width;
                        break;
                    default:
                        _oldDimension = Height;
                        break;
                }
            }
        }        
    }
}
