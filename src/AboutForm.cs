using System;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace ThinkBattery {
	sealed class AboutForm : Form {
		public AboutForm() {
			var asm = Assembly.GetExecutingAssembly();
			var name = asm.GetCustomAttribute<AssemblyProductAttribute>()?.Product ?? "ThinkBattery";
			var descr = asm.GetCustomAttribute<AssemblyDescriptionAttribute>()?.Description ?? "";
			var copyright = asm.GetCustomAttribute<AssemblyCopyrightAttribute>()?.Copyright ?? "";
			var company = asm.GetCustomAttribute<AssemblyCompanyAttribute>()?.Company ?? "";
			var author = Metadata(asm, "Author");
			var website = Metadata(asm, "Website");
			var v = asm.GetName().Version;

			Text = "About " + name;
			Font = new Font("Segoe UI", 9.5f);
			AutoScaleDimensions = new SizeF(96, 96);
			AutoScaleMode = AutoScaleMode.Dpi;
			BackColor = Theme.Background;
			ForeColor = Theme.Text;
			// The dark title bar is applied on HandleCreated because it needs the window handle,
			// which does not yet exist while the constructor runs.
			HandleCreated += (s, e) => Native.UseDarkTitleBar(Handle);
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = MinimizeBox = false;
			ShowInTaskbar = false;
			StartPosition = FormStartPosition.CenterParent;
			AutoSize = true;
			AutoSizeMode = AutoSizeMode.GrowAndShrink;
			Icon = AppResources.AppIcon;

			var layout = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Padding = new Padding(16), Dock = DockStyle.Fill };
			Controls.Add(layout);

			var logo = new AppMark { Size = new Size(80, 80), Margin = new Padding(0, 0, 20, 0) };
			layout.Controls.Add(logo, 0, 0);
			layout.SetRowSpan(logo, 2);

			var info = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false };
			info.Controls.Add(new Label { Text = name, AutoSize = true, Font = new Font("Segoe UI", 16, FontStyle.Bold), Margin = new Padding(0) });
			info.Controls.Add(new Label {
				Text = $"Version {v.Major}.{v.Minor}.{v.Build}", AutoSize = true, ForeColor = Theme.Accent, Margin = new Padding(1, 0, 0, 8)
			});
			// A maximum width of 300 with height 0 makes the description wrap at 300 pixels while
			// growing as tall as its text needs.
			info.Controls.Add(new Label {
				Text = descr, AutoSize = true, MaximumSize = new Size(300, 0), Margin = new Padding(1, 0, 0, 10)
			});
			info.Controls.Add(new Label { Text = "Author: " + author + " – " + company, AutoSize = true, Margin = new Padding(1, 0, 0, 2) });
			var link = new LinkLabel {
				Text = website.Replace("https://", ""), AutoSize = true, Margin = new Padding(1, 0, 0, 10), LinkColor = Theme.Accent, ActiveLinkColor = Theme.Text, VisitedLinkColor = Theme.Accent
			};
			// Launching through the shell hands the address to the system's default handler, and
			// any exception from the launch is ignored so a click never breaks the dialog.
			link.LinkClicked += (s, e) => { try { Process.Start(new ProcessStartInfo(website) { UseShellExecute = true }); } catch { } };
			info.Controls.Add(link);
			info.Controls.Add(new Label { Text = copyright, AutoSize = true, Margin = new Padding(1, 0, 0, 2) });
			info.Controls.Add(new Label {
				Text = "Uses Lenovo drivers already installed on your system. Lenovo, ThinkPad and ThinkBook are Lenovo trademarks. This app is not affiliated with Lenovo.",
				AutoSize = true, MaximumSize = new Size(300, 0), ForeColor = Theme.Muted, Font = new Font("Segoe UI", 8f), Margin = new Padding(1, 6, 0, 0)
			});
			layout.Controls.Add(info, 1, 0);

			var close = new WidgetButton {
				Text = "Close", DialogResult = DialogResult.OK, Width = 100, Primary = true, Anchor = AnchorStyles.Right,
				Margin = new Padding(0, 12, 0, 0)
			};
			layout.Controls.Add(close, 1, 1);
			// Making the one button both the accept and the cancel button lets Enter and Esc close
			// the dialog, each returning DialogResult.OK.
			CancelButton = AcceptButton = close;
		}
		/// <summary>
		/// Returns the value of the first AssemblyMetadata attribute whose key matches exactly, or
		/// an empty string when none does.
		/// </summary>
		static string Metadata(Assembly asm, string key) =>
			asm.GetCustomAttributes<AssemblyMetadataAttribute>().FirstOrDefault(a => a.Key == key)?.Value ?? "";
	}
}
