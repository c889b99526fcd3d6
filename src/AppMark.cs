/*
 * Paints the square logo shown in the About dialog. It draws a rounded, outlined panel inset one
 * pixel from the edges, with the battery icon centered at two thirds of the shorter side.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace ThinkBattery {
	sealed class AppMark : Control {
		public AppMark() {
			SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
			BackColor = Theme.Background;
			AccessibleName = "ThinkBattery";
		}
		protected override void OnPaint(PaintEventArgs e) {
			e.Graphics.Clear(BackColor);
			e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
			using (var panel = Theme.Round(new RectangleF(1, 1, Width - 2, Height - 2), Math.Min(Width, Height) / 5f))
			using (var fill = new SolidBrush(Theme.Raised)) using (var outline = new Pen(Theme.Border)) {
				e.Graphics.FillPath(fill, panel);
				e.Graphics.DrawPath(outline, panel);
			}
			// For an 80×80 control the corner radius is 16, and the icon is 53 pixels after
			// integer division, placed at offset 13 on both axes.
			var icon = Math.Min(Width, Height) * 2 / 3;
			Theme.Icon(e.Graphics, "battery", new Rectangle((Width - icon) / 2, (Height - icon) / 2, icon, icon), Theme.Accent);
		}
	}
}
