/*
 * Turns a left-button drag into two offsets. Each offset is the mouse distance from the centre
 * divided by half the control's size less the knob radius, clamped to -1..1. OffsetChanged is
 * raised only when a value actually changes. Painting uses the same Travel scale, so the knob is
 * drawn where the offsets put it. Mouse down is routed through the move handler, so a click alone
 * sets an offset; release brings both back to zero.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace DalneLia
{
    // A two-axis slider: the knob is dragged away from the centre, and XOffset/YOffset give
    // its offset from -1 to 1 (right and up positive). On release the knob goes back to the centre.
    public class XYSlider : Control
    {
        private const int KnobRadius = 10;

        public event EventHandler OffsetChanged;

        public double XOffset { get; private set; }
        public double YOffset { get; private set; }

        public XYSlider()
        {
            DoubleBuffered = true;
        }

        private double Travel(int size)
        {
            // Integer halving: a width of 100 gives 50 - 10 = 40 pixels of travel; never below 1,
            // so a tiny control never divides by zero.
            return Math.Max(1, size / 2 - KnobRadius);
        }

        private void SetOffset(double x, double y)
        {
            x = Math.Max(-1, Math.Min(1, x));
            y = Math.Max(-1, Math.Min(1, y));
            // Holding the knob past an edge gives the same clamped values, so no repaint and no
            // event.
            if (x == XOffset && y == YOffset)
                return;

            XOffset = x;
            YOffset = y;
            Invalidate();
            if (OffsetChanged != null)
                OffsetChanged(this, EventArgs.Empty);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            OnMouseMove(e);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (e.Button != MouseButtons.Left)
                return;

            // With width 100 and e.X = 90, (90 - 50) / 40 = 1.0; e.X = 95 gives 1.125, clamped to
            // 1. Y is subtracted the other way because screen y grows downward.
            SetOffset((e.X - Width / 2) / Travel(Width), (Height / 2 - e.Y) / Travel(Height));
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            // Any button's release re-centres the knob and raises OffsetChanged if it was off
            // centre.
            SetOffset(0, 0);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            int cx = Width / 2;
            int cy = Height / 2;
            e.Graphics.DrawRectangle(SystemPens.ControlDark, 0, 0, Width - 1, Height - 1);
            e.Graphics.DrawLine(SystemPens.ControlDark, cx, 0, cx, Height);
            e.Graphics.DrawLine(SystemPens.ControlDark, 0, cy, Width, cy);

            // The cast truncates toward zero, so the knob may sit up to a pixel inside the mouse
            // position.
            int kx = cx + (int)(XOffset * Travel(Width));
            int ky = cy - (int)(YOffset * Travel(Height));
            e.Graphics.FillEllipse(SystemBrushes.ControlDarkDark, kx - KnobRadius, ky - KnobRadius, 2 * KnobRadius, 2 * KnobRadius);
        }
    }
}
