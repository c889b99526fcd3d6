/*
 * Scrolls one content control vertically by moving an inner host panel to a negative Top inside a
 * clipping viewport panel, with a FlatScrollBar beside it. Layout first measures the content at
 * full width. If the content is taller than the page, layout narrows it by the bar's width and
 * measures again, since narrower text may wrap taller. The arranging flag stops content size
 * changes caused by that measuring from starting a nested layout. Bar drags call ScrollTo, which
 * clamps the offset and pushes it back to the bar through SetMetrics.
 */
using System;
using System.Windows.Forms;

namespace ThinkBattery
{
    internal sealed class FlatScrollPage : Panel
    {
        private Control content;
        private bool arranging;
        private int offset;
        private int extent;
        private readonly Panel viewport = new Panel();
        private readonly Panel contentHost = new Panel();
        private readonly FlatScrollBar scrollBar = new FlatScrollBar();

        public FlatScrollPage()
        {
            DoubleBuffered = true;
            AutoScroll = false;
            BackColor = Theme.Background;
            viewport.Controls.Add(contentHost);
            Controls.Add(viewport);
            Controls.Add(scrollBar);
            scrollBar.ValueChanged += (s, e) => ScrollTo(scrollBar.Value);
        }

        public Control Content
        {
            get { return content; }
            set
            {
                if (content != null)
                {
                    // The old content's handler is removed so it no longer triggers layout here.
                    content.SizeChanged -= ContentChanged;
                    contentHost.Controls.Remove(content);
                }
                content = value;
                if (value != null)
                {
                    // Docking to the top lets the host set the width while the content keeps its
                    // own height, which becomes the extent.
                    value.Dock = DockStyle.Top;
                    contentHost.Controls.Add(value);
                    value.SizeChanged += ContentChanged;
                }
                PerformLayout();
            }
        }

        public bool ScrollNeeded { get { return extent > viewport.Height; } }

        public int VerticalOffset { get { return offset; } }

        public int ContentExtent { get { return extent; } }

        public void ScrollToEnd()
        {
            ScrollTo(Math.Max(0, extent - viewport.Height));
        }

        public void ScrollTo(int position)
        {
            // Clamps to 0 through extent minus viewport height; extent 800 and viewport 200 allow
            // 0 to 600.
            offset = Math.Max(0, Math.Min(Math.Max(0, extent - viewport.Height), position));
            contentHost.Top = -offset;
            scrollBar.SetMetrics(extent, viewport.Height, offset);
        }

        public void ScrollWheel(int delta)
        {
            float scale = Native.WindowScale(Handle);
            // One wheel notch (delta 120) moves 42 px scaled, and a positive delta scrolls up; for
            // example, 120 at scale 1.5 moves 63 px.
            ScrollTo(offset - (int)Math.Round(delta / 120d * 42d * scale));
        }

        private void ContentChanged(object sender, EventArgs e)
        {
            // Size changes raised during OnLayout's own measuring are ignored here.
            if (!arranging) PerformLayout();
        }

        protected override void OnLayout(LayoutEventArgs e)
        {
            base.OnLayout(e);
            // A zero width, such as before the page is sized, skips layout.
            if (arranging || content == null || ClientSize.Width <= 0) return;
            arranging = true;
            try
            {
                contentHost.BackColor = scrollBar.BackColor = viewport.BackColor = BackColor;
                // The bar slot is 14 px scaled and rounded up, e.g. 18 at scale 1.25; the bar then
                // takes three quarters of it (13) after a quarter-width gap (4).
                int scrollWidth = (int)Math.Ceiling(14 * Native.WindowScale(Handle));
                int width = ClientSize.Width;
                ArrangeContent(width);
                bool needed = extent > ClientSize.Height;
                if (needed)
                {
                    width = Math.Max(1, width - scrollWidth);
                    ArrangeContent(width);
                }
                viewport.SetBounds(0, 0, width, ClientSize.Height);
                scrollBar.SetBounds(width + scrollWidth / 4, 0, Math.Max(1, scrollWidth * 3 / 4), ClientSize.Height);
                scrollBar.Visible = needed;
                // The host is at least the page height, so its background fills the viewport when
                // the content is short.
                contentHost.Height = Math.Max(extent, ClientSize.Height);
                // Re-applies the offset so it is clamped to the new extent.
                ScrollTo(offset);
            }
            finally { arranging = false; }
        }

        private void ArrangeContent(int width)
        {
            viewport.Width = width;
            contentHost.Width = width;
            // With height 0, MaximumSize caps only the width, making an auto-sized label wrap at
            // this width.
            if (content is Label) content.MaximumSize = new System.Drawing.Size(width, 0);
            contentHost.PerformLayout();
            content.PerformLayout();
            extent = content.Height;
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            ScrollWheel(e.Delta);
            var handled = e as HandledMouseEventArgs;
            // Marking the event handled keeps it from being passed on to the parent.
            if (handled != null) handled.Handled = true;
        }
    }
}
