/*
 * Draws a vertical scroll bar as a single rounded thumb and turns mouse and keyboard input into a
 * clamped scroll position. The owner pushes the content length, the visible length and the
 * position through SetMetrics, which repaints but does not raise ValueChanged. Because of that, an
 * owner that scrolls on ValueChanged and then calls SetMetrics does not loop. Every user-driven
 * change goes through ChangeValue, which clamps to 0..Maximum and raises ValueChanged only when
 * the value really moves. Thumb size and position are recomputed from these numbers and the
 * window's DPI scale each time they are used.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace ThinkBattery
{
    internal sealed class FlatScrollBar : Control
    {
        /// <summary>
        /// grabOffset is the distance from the thumb top to the pointer when a drag starts, so the
        /// thumb does not jump under the cursor.
        /// </summary>
        private int extent, viewport, value, grabOffset;
        private bool dragging;
        private bool hovered;

        public int Value { get { return value; } }

        public event EventHandler ValueChanged;

        /// <summary>
        /// Largest scroll position, zero when the content fits; for example, extent 800 and
        /// viewport 200 give 600.
        /// </summary>
        private int Maximum { get { return Math.Max(0, extent - viewport); } }

        public FlatScrollBar()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable |
                ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            TabStop = true;
            AccessibleName = "Scroll content";
            AccessibleRole = AccessibleRole.ScrollBar;
            Cursor = Cursors.Hand;
        }

        public void SetMetrics(int contentExtent, int viewportSize, int position)
        {
            extent = contentExtent;
            viewport = viewportSize;
            value = position;
            // Accessibility text reads like "300 / 600".
            AccessibleDescription = value.ToString() + " / " + Maximum.ToString();
            Invalidate();
        }

        private Rectangle Thumb
        {
            get
            {
                float scale = Native.WindowScale(Handle);
                // Thumb length is proportional to viewport/extent, at least 28 px scaled and never
                // taller than the bar; Height 200, viewport 200 and extent 800 at scale 1 give
                // max(28, 50) = 50.
                int length = Math.Min(Height, Math.Max((int)(28 * scale),
                    extent == 0 ? Height : (int)((double)Height * viewport / extent)));
                // Position maps the value over the free track; continuing the example, value 300
                // of 600 gives 300/600 × (200 − 50) = 75.
                int pos = Maximum == 0 ? 0 : (int)((double)value / Maximum * (Height - length));
                // Inset 2 px on each side, with width and height kept at least 1 so the rectangle
                // is never empty.
                return new Rectangle(2, pos, Math.Max(1, Width - 4), Math.Max(1, length));
            }
        }

        private void ChangeValue(int next)
        {
            next = Math.Max(0, Math.Min(Maximum, next));
            // Equal values return early, so no repaint or event fires.
            if (next == value) return;
            value = next;
            Invalidate();
            if (ValueChanged != null) ValueChanged(this, EventArgs.Empty);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(BackColor);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            Rectangle thumb = Thumb;
            // A radius of half the width gives fully rounded ends; the fill is Theme.Muted while
            // dragged, hovered or focused and Theme.Border otherwise.
            using (GraphicsPath path = Theme.Round(thumb, thumb.Width / 2f))
            using (var brush = new SolidBrush(dragging || hovered || Focused ? Theme.Muted : Theme.Border))
                e.Graphics.FillPath(brush, path);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Left) return;
            Focus();
            Rectangle thumb = Thumb;
            if (thumb.Contains(e.Location))
            {
                dragging = true;
                Capture = true;
                // Remembers where in the thumb the press landed, so the drag keeps that point
                // under the cursor.
                grabOffset = e.Y - thumb.Top;
                return;
            }
            // A press on the track above or below the thumb pages by 90% of the viewport, at least
            // 1; a viewport of 200 moves 180.
            ChangeValue(value + (e.Y < thumb.Top ? -1 : 1) * Math.Max(1, viewport * 9 / 10));
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            hovered = Thumb.Contains(e.Location);
            if (dragging)
                ChangeValue((int)Math.Round((double)(e.Y - grabOffset) / Math.Max(1, Height - Thumb.Height) * Maximum));
            // Repaints on every move so the hover color follows the pointer.
            Invalidate();
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            dragging = false;
            Capture = false;
            Invalidate();
        }

        protected override void OnMouseCaptureChanged(EventArgs e)
        {
            base.OnMouseCaptureChanged(e);
            // A capture lost without a mouse-up still ends the drag, so later moves do not scroll.
            if (!Capture) dragging = false;
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            hovered = false;
            Invalidate();
        }

        protected override bool IsInputKey(Keys keyData)
        {
            // Arrow keys normally move focus; claiming them routes them to OnKeyDown.
            return (keyData & Keys.KeyCode) == Keys.Up || (keyData & Keys.KeyCode) == Keys.Down
                || base.IsInputKey(keyData);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // One line step is 36 px scaled for DPI; the page keys move a full viewport, and Home
            // and End jump to the ends.
            int line = (int)(36 * Native.WindowScale(Handle));
            switch (e.KeyCode)
            {
                case Keys.Up: ChangeValue(value - line); break;
                case Keys.Down: ChangeValue(value + line); break;
                case Keys.PageUp: ChangeValue(value - viewport); break;
                case Keys.PageDown: ChangeValue(value + viewport); break;
                case Keys.Home: ChangeValue(0); break;
                case Keys.End: ChangeValue(Maximum); break;
                default: base.OnKeyDown(e); return;
            }
            // Keys used here are marked handled; all others go to the base.
            e.Handled = e.SuppressKeyPress = true;
        }
    }
}
