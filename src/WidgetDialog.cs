/*
 * Shows a modal themed message box. The message label sits in a FlatScrollPage, so long text
 * scrolls above a right-aligned row with OK, or with Yes and No. The window height comes from the
 * label's wrapped height, so short messages get a compact box. Show takes MessageBox-style
 * arguments, but only YesNo changes the buttons; any other value gives a single OK, and the result
 * is the pressed button's DialogResult.
 */
using System;
using System.Windows.Forms;

namespace ThinkBattery
{
    /// <summary>
    /// Widget-grade message box drawn with the same Theme tokens as the main window.
    /// </summary>
    internal sealed class WidgetDialog : Form
    {
        public WidgetDialog(string message, string title, bool confirm)
        {
            Text = title;
            Font = new System.Drawing.Font("Segoe UI", 9.5F);
            BackColor = Theme.Background;
            ForeColor = Theme.Text;
            // The sizes below are 96 DPI values, scaled up to the display's DPI.
            AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            ShowInTaskbar = false;
            Icon = AppResources.AppIcon;
            // The dark title bar needs a window handle, so it is applied once the handle exists.
            HandleCreated += (s, e) => Native.UseDarkTitleBar(Handle);

            Label body = Theme.Label(message, 9.5F, false, false);
            // 440 px is the 480 px client width minus the 20 px padding on each side.
            body.MaximumSize = new System.Drawing.Size(440, 0);
            int height = body.GetPreferredSize(new System.Drawing.Size(440, 0)).Height;
            // Label height is clamped to 40–400, and 100 px is added for padding and the button
            // row; a 60 px message gives 480 × 160, while a 1000 px one gives 500 and scrolls.
            ClientSize = new System.Drawing.Size(480, Math.Min(400, Math.Max(40, height)) + 100);

            var layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
                Padding = new Padding(20),
                BackColor = Theme.Background
            };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 48F));

            var page = new FlatScrollPage { Dock = DockStyle.Fill, Content = body, Margin = Padding.Empty };
            layout.Controls.Add(page, 0, 0);

            // Right-to-left flow puts the primary button at the right edge and No to its left,
            // with an 8 px gap.
            var buttons = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.RightToLeft,
                Margin = new Padding(0, 8, 0, 0)
            };
            var primary = new WidgetButton
            {
                Text = confirm ? "Yes" : "OK",
                Primary = true,
                Width = 100,
                DialogResult = confirm ? DialogResult.Yes : DialogResult.OK,
                Margin = Padding.Empty
            };
            buttons.Controls.Add(primary);
            // Each button carries a DialogResult, so clicking it closes the dialog with that
            // result; Enter presses the primary button.
            AcceptButton = primary;
            if (confirm)
            {
                var no = new WidgetButton { Text = "No", Width = 100, DialogResult = DialogResult.No, Margin = new Padding(0, 0, 8, 0) };
                buttons.Controls.Add(no);
                CancelButton = no;
            }
            else
            {
                // With a single button, Escape also closes the dialog with OK.
                CancelButton = primary;
            }
            layout.Controls.Add(buttons, 0, 1);
            Controls.Add(layout);
        }

        public static DialogResult Show(IWin32Window owner, string message, string title,
            MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            // The dialog is disposed once ShowDialog returns.
            using (var dialog = new WidgetDialog(message, title, buttons == MessageBoxButtons.YesNo))
                return dialog.ShowDialog(owner);
        }
    }
}
