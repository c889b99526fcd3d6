/*
 * Provides a drop-down picker backed by the public Items list. The control paints the selected
 * item's text and a chevron in a rounded box. A click, Space, Enter or Alt+Down opens a
 * ContextMenuStrip listing the items just below the control. Choosing a menu item or pressing Up
 * or Down sets SelectedIndex, which repaints and raises SelectedIndexChanged only when the index
 * changes. Since Items can be edited directly, EndUpdate discards an index left past the end, and
 * SelectedItem returns null for any out-of-range index. FlatMenuRenderer and its color table draw
 * the menu in Theme colors.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace ThinkBattery
{
    internal sealed class FlatSelector : Control
    {
        private readonly ContextMenuStrip menu = new ContextMenuStrip();
        /// <summary>
        /// -1 means nothing is selected.
        /// </summary>
        private int selectedIndex = -1;
        public readonly List<object> Items = new List<object>();

        /// <summary>
        /// Returns null rather than throwing when Items shrank and the index was not yet reset.
        /// </summary>
        public object SelectedItem { get { return selectedIndex >= 0 && selectedIndex < Items.Count ? Items[selectedIndex] : null; } }

        public int SelectedIndex
        {
            get { return selectedIndex; }
            set
            {
                // -1 is accepted to clear the selection; any other value must index Items.
                if (value < -1 || value >= Items.Count) throw new ArgumentOutOfRangeException("value");
                if (selectedIndex == value) return;
                selectedIndex = value;
                Invalidate();
                if (SelectedIndexChanged != null) SelectedIndexChanged(this, EventArgs.Empty);
            }
        }

        public event EventHandler SelectedIndexChanged;

        public FlatSelector()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Height = 36;
            MinimumSize = new Size(0, 36);
            TabStop = true;
            Cursor = Cursors.Hand;
            AccessibleRole = AccessibleRole.ComboBox;
            menu.ShowImageMargin = menu.ShowCheckMargin = false;
            menu.Renderer = new FlatMenuRenderer();
            menu.BackColor = Theme.Surface;
            menu.ForeColor = Theme.Text;
        }

        public void BeginUpdate()
        {
        }

        public void EndUpdate()
        {
            // Assigns the field directly, so dropping an index past the end raises no
            // SelectedIndexChanged.
            if (selectedIndex >= Items.Count) selectedIndex = -1;
            Invalidate();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) menu.Dispose();
            base.Dispose(disposing);
        }

        private void OpenMenu()
        {
            // A disabled or empty selector opens nothing.
            if (!Enabled || Items.Count == 0) return;
            // The menu is rebuilt on every open so it shows the current Items.
            menu.Items.Clear();
            menu.Font = Font;
            for (int i = 0; i < Items.Count; i++)
            {
                // Copied because the loop variable is shared by all iterations; each click handler
                // needs its own index.
                int index = i;
                var item = new ToolStripMenuItem(Items[i].ToString()) { ForeColor = Theme.Text, BackColor = Theme.Surface };
                item.Click += (s, e) => SelectedIndex = index;
                menu.Items.Add(item);
            }
            // The menu is at least as wide as the control and appears just below it.
            menu.MinimumSize = new Size(Width, 0);
            menu.Show(this, new Point(0, Height));
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button == MouseButtons.Left) { Focus(); OpenMenu(); }
        }

        protected override bool IsInputKey(Keys keyData)
        {
            return (keyData & Keys.KeyCode) == Keys.Up || (keyData & Keys.KeyCode) == Keys.Down || base.IsInputKey(keyData);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Down from -1 selects 0, Up from -1 or 0 selects 0, and Down on the last item stays
            // there.
            if (e.KeyCode == Keys.Space || e.KeyCode == Keys.Return || (e.Alt && e.KeyCode == Keys.Down)) OpenMenu();
            else if (e.KeyCode == Keys.Down && Items.Count > 0) SelectedIndex = Math.Min(Items.Count - 1, selectedIndex + 1);
            else if (e.KeyCode == Keys.Up && Items.Count > 0) SelectedIndex = Math.Max(0, selectedIndex - 1);
            else { base.OnKeyDown(e); return; }
            e.Handled = e.SuppressKeyPress = true;
        }

        /// <summary>
        /// Repaints so the border switches between Accent when focused and Border otherwise.
        /// </summary>
        protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }

        protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }

        protected override void OnPaint(PaintEventArgs e)
        {
            float scale = Native.WindowScale(Handle);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            e.Graphics.Clear(BackColor);
            // Inset 1 px so the antialiased border fits inside the control; the corner radius is 7
            // px scaled.
            using (GraphicsPath path = Theme.Round(new RectangleF(1, 1, Width - 2, Height - 2), 7 * scale))
            using (var fill = new SolidBrush(Theme.Raised))
            using (var border = new Pen(Focused ? Theme.Accent : Theme.Border))
            {
                e.Graphics.FillPath(fill, path);
                e.Graphics.DrawPath(border, path);
            }
            // The text box starts 12 px in and leaves room at the right for the chevron; at scale
            // 1, a 200 px control gets 200 − 36 − 16 = 148 px.
            int left = (int)(12 * scale), right = (int)(16 * scale);
            // Shows a placeholder when nothing is selected; NoPrefix prints '&' as is instead of
            // as a mnemonic.
            TextRenderer.DrawText(e.Graphics,
                SelectedItem == null ? "No battery available" : SelectedItem.ToString(),
                Font, new Rectangle(left, 0, Math.Max(0, Width - left * 3 - right), Height),
                Enabled ? Theme.Text : Theme.Muted,
                TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
            using (var chevron = new Pen(Theme.Muted, 1.5f * scale))
            {
                // The chevron centre sits left + right/2 from the right edge (20 px at scale 1)
                // and forms a V 8 px wide and 4 px tall, scaled.
                float cx = Width - left - right / 2f, cy = Height / 2f;
                e.Graphics.DrawLines(chevron, new[] {
                    new PointF(cx - 4 * scale, cy - 2 * scale), new PointF(cx, cy + 2 * scale),
                    new PointF(cx + 4 * scale, cy - 2 * scale)});
            }
        }
    }

    /// <summary>
    /// Draws the drop-down menu in Theme colors: muted text for disabled items, a themed check
    /// icon, and a flat one-pixel border.
    /// </summary>
    internal sealed class FlatMenuRenderer : ToolStripProfessionalRenderer
    {
        public FlatMenuRenderer() : base(new FlatMenuColors()) { RoundedEdges = false; }

        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
        {
            e.TextColor = e.Item.Enabled ? Theme.Text : Theme.Muted;
            base.OnRenderItemText(e);
        }

        protected override void OnRenderItemCheck(ToolStripItemImageRenderEventArgs e)
        {
            Theme.Icon(e.Graphics, "check", e.ImageRectangle, e.Item.Enabled ? Theme.Accent : Theme.Muted);
        }

        protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
        {
            using (var pen = new Pen(Theme.Border))
                e.Graphics.DrawRectangle(pen, 0, 0, e.ToolStrip.Width - 1, e.ToolStrip.Height - 1);
        }

        /// <summary>
        /// Feeds Theme colors to the professional renderer so the margins, separators and selection
        /// highlight match the menu background.
        /// </summary>
        private sealed class FlatMenuColors : ProfessionalColorTable
        {
            public override Color ToolStripDropDownBackground { get { return Theme.Surface; } }
            public override Color MenuItemSelected { get { return Theme.Raised; } }
            public override Color MenuItemBorder { get { return Theme.Raised; } }
            public override Color MenuBorder { get { return Theme.Border; } }
            public override Color ImageMarginGradientBegin { get { return Theme.Surface; } }
            public override Color ImageMarginGradientMiddle { get { return Theme.Surface; } }
            public override Color ImageMarginGradientEnd { get { return Theme.Surface; } }
            public override Color SeparatorDark { get { return Theme.Border; } }
            public override Color SeparatorLight { get { return Theme.Surface; } }
        }
    }
}
