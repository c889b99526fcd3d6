using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace ThinkBattery {
	/// <summary>
	/// The main window: the batteries and their details, the charge limit, the charge mode, the
	/// service, removing everything, and About. An action that throws is shown in a WidgetDialog,
	/// and the window stays open.
	/// </summary>
	sealed class MainForm : Form {
		// Layout sizes are in 96-DPI units, scaled like those of AboutForm.
		const int ContentWidth = 440;
		readonly FlatSelector batteries = new FlatSelector { Width = ContentWidth, Margin = new Padding(0, 4, 0, 4) };
		readonly FlatScrollPage page = new FlatScrollPage { Size = new Size(ContentWidth, 220), Margin = Padding.Empty };
		readonly Label details = Theme.Label("", 9.5f, false, false);
		readonly Label errors = Theme.Label("", 9f, false, true);
		readonly NumericUpDown limit = new NumericUpDown {
			Minimum = 60, Maximum = 100, Width = 64, BackColor = Theme.Raised, ForeColor = Theme.Text, BorderStyle = BorderStyle.FixedSingle
		};
		readonly CheckBox enabled = new CheckBox { Text = "Keep the charge under the limit", AutoSize = true, Margin = new Padding(16, 3, 0, 0) };
		readonly Label mode = Theme.Label("", 9.5f, false, false);
		readonly CheckBox rapid = new CheckBox { Text = "Rapid Charge", AutoSize = true };
		readonly Label service = Theme.Label("", 9.5f, false, false);
		readonly Label legacy = Theme.Label("", 9f, false, true);
		readonly Timer timer = new Timer { Interval = 5000 };
		BatteryReading reading;
		bool showingMode;

		public MainForm() {
			Text = "ThinkBattery";
			Font = new Font("Segoe UI", 9.5f);
			AutoScaleDimensions = new SizeF(96, 96);
			AutoScaleMode = AutoScaleMode.Dpi;
			BackColor = Theme.Background;
			ForeColor = Theme.Text;
			// The title bar can only be themed once a window handle exists.
			HandleCreated += (s, e) => Native.UseDarkTitleBar(Handle);
			FormBorderStyle = FormBorderStyle.FixedSingle;
			MaximizeBox = false;
			StartPosition = FormStartPosition.CenterScreen;
			AutoSize = true;
			AutoSizeMode = AutoSizeMode.GrowAndShrink;
			Icon = AppResources.AppIcon;

			var layout = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, Padding = new Padding(16) };
			Controls.Add(layout);
			errors.MaximumSize = legacy.MaximumSize = new Size(ContentWidth, 0);

			layout.Controls.Add(Heading("Batteries"));
			layout.Controls.Add(batteries);
			page.Content = details;
			layout.Controls.Add(page);
			layout.Controls.Add(errors);
			batteries.SelectedIndexChanged += (s, e) => ShowDetails();

			// Until settings exist, the limit starts from the one the earlier ThinkGood version kept.
			layout.Controls.Add(Heading("Charge limit"));
			limit.Value = Config.Exists ? Config.Limit : Installer.LegacyLimit() ?? Config.Limit;
			enabled.Checked = Config.Enabled;
			layout.Controls.Add(Row(limit, Theme.Label("%", 9.5f, false, false), enabled));
			limit.ValueChanged += (s, e) => Try(() => Config.Limit = (int)limit.Value);
			// The limit is saved with the switch, since one carried over from ThinkGood is shown but
			// not yet stored.
			enabled.CheckedChanged += (s, e) => Try(() => { Config.Limit = (int)limit.Value; Config.Enabled = enabled.Checked; });

			layout.Controls.Add(Heading("Charge mode"));
			if (IdeaEnergy.Available) {
				layout.Controls.Add(mode);
				layout.Controls.Add(rapid);
				ShowMode();
				// showingMode keeps ShowMode's own update of the box from sending a command.
				rapid.CheckedChanged += (s, e) => { if (showingMode) return; Try(() => IdeaEnergy.SetRapid(rapid.Checked)); ShowMode(); };
			} else layout.Controls.Add(Theme.Label("The Lenovo EnergyDrv driver is not present.", 9.5f, false, true));

			layout.Controls.Add(Heading("Service"));
			layout.Controls.Add(service);
			layout.Controls.Add(legacy);
			layout.Controls.Add(Row(Command("Install", true, Install), Command("Uninstall", false, Installer.Uninstall)));
			ShowService();

			layout.Controls.Add(Row(Command("Remove everything", false, RemoveAll), Command("About", false, () => {
				using (var about = new AboutForm()) about.ShowDialog(this);
			})));

			Load += (s, e) => ShowBatteries();
			timer.Tick += (s, e) => ShowBatteries();
			timer.Start();
			FormClosed += (s, e) => timer.Dispose();
		}

		/// <summary>
		/// Items are replaced in place, so the selected index is kept; the first battery is
		/// selected when none is.
		/// </summary>
		void ShowBatteries() {
			reading = BatteryTelemetry.Read();
			batteries.BeginUpdate();
			batteries.Items.Clear();
			batteries.Items.AddRange(reading.Batteries);
			batteries.EndUpdate();
			if (batteries.SelectedIndex < 0 && batteries.Items.Count > 0) batteries.SelectedIndex = 0;
			ShowDetails();
		}
		void ShowDetails() {
			var battery = batteries.SelectedItem as BatteryDetails;
			var problems = string.Join(Environment.NewLine, reading.Errors);
			details.Text = battery != null ? Describe(battery) : problems != "" ? problems : "No battery found.";
			errors.Text = battery != null ? problems : "";
			errors.Visible = errors.Text != "";
		}
		/// <summary>
		/// One line a reported field, e.g. "Health: 90.0%"; a field that is null is left out.
		/// </summary>
		static string Describe(BatteryDetails b) {
			var unit = b.RelativeCapacity ? " (relative)" : " mWh";
			var lines = new List<string>();
			void Add(string name, object value, string suffix = "") { if (value != null) lines.Add(name + ": " + value + suffix); }
			Add("Name", b.Name);
			Add("Manufacturer", b.Manufacturer);
			Add("Serial", b.Serial);
			Add("Chemistry", b.Chemistry);
			Add("Manufactured", b.ManufactureDate?.ToString("yyyy-MM-dd"));
			Add("Designed capacity", b.DesignedCapacity, unit);
			Add("Full-charge capacity", b.FullCapacity, unit);
			Add("Remaining capacity", b.Capacity, unit);
			Add("Health", b.Health?.ToString("0.0"), "%");
			Add("Wear", b.Wear?.ToString("0.0"), "%");
			Add("Cycle count", b.CycleCount);
			Add("Voltage", b.Voltage, " mV");
			// A negative rate is a discharge, e.g. -9000 mW.
			Add("Rate", b.Rate, (b.RelativeCapacity ? " (relative)/h" : " mW") + (b.Rate < 0 ? ", discharging" : b.Rate > 0 ? ", charging" : ""));
			Add("Temperature", b.Temperature?.ToString("0.0"), " °C");
			Add("Time left", b.EstimatedSeconds == null ? null : $"{b.EstimatedSeconds / 3600} h {b.EstimatedSeconds / 60 % 60:00} min");
			Add("Status", b.StatusError);
			return string.Join(Environment.NewLine, lines);
		}

		void ShowMode() {
			showingMode = true;
			try {
				var state = IdeaEnergy.Read();
				mode.Text = "Conservation mode " + (state.Conservation ? "on" : "off") + ", Rapid Charge " + (state.Rapid ? "on" : "off") + ".";
				rapid.Checked = state.Rapid;
			} catch (Exception ex) { mode.Text = ex.Message; }
			finally { showingMode = false; }
		}
		/// <summary>
		/// Mono's ServiceController throws NotImplementedException: its message takes the line.
		/// </summary>
		void ShowService() {
			try {
				var status = Installer.ServiceStatus();
				service.Text = "Service: " + (status?.ToString() ?? "not installed");
				legacy.Text = !Installer.LegacyPresent() ? "" : (Installer.LegacyAgentRunning()
					? "The earlier ThinkGood version is still running" : "The earlier ThinkGood version left files or settings") + "; Install removes it.";
			} catch (Exception ex) {
				service.Text = "Service: " + ex.Message;
				legacy.Text = "";
			}
			legacy.Visible = legacy.Text != "";
		}

		/// <summary>
		/// The service stops itself while the limit is off, so Install saves the shown limit as on.
		/// </summary>
		void Install() {
			Config.Limit = (int)limit.Value;
			enabled.Checked = true;
			Config.Enabled = true;
			Installer.Install();
		}
		void RemoveAll() {
			var found = Installer.Detect();
			if (found.Count == 0) {
				WidgetDialog.Show(this, "Nothing was found.", "Remove everything", MessageBoxButtons.OK, MessageBoxIcon.Information);
				return;
			}
			if (WidgetDialog.Show(this, "Remove all of these?" + Environment.NewLine + Environment.NewLine + string.Join(Environment.NewLine, found),
				"Remove everything", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
			WidgetDialog.Show(this, string.Join(Environment.NewLine, Installer.RemoveAll()), "Remove everything", MessageBoxButtons.OK, MessageBoxIcon.Information);
		}

		void Try(Action action) {
			try { action(); } catch (Exception ex) { WidgetDialog.Show(this, ex.Message, "ThinkBattery", MessageBoxButtons.OK, MessageBoxIcon.Error); }
		}
		/// <summary>
		/// A button whose action runs through Try; the service line is refreshed after each.
		/// </summary>
		WidgetButton Command(string text, bool primary, Action action) {
			var button = new WidgetButton { Text = text, Primary = primary, AutoSize = true, Margin = new Padding(0, 8, 8, 0) };
			button.Click += (s, e) => { Try(action); ShowService(); };
			return button;
		}
		static Label Heading(string text) {
			var heading = Theme.Label(text, 11f, true, false);
			heading.Margin = new Padding(0, 12, 0, 2);
			return heading;
		}
		static FlowLayoutPanel Row(params Control[] controls) {
			var row = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = Padding.Empty };
			row.Controls.AddRange(controls);
			return row;
		}
	}
}
