using System.Windows.Forms;

namespace ThinkBattery {
	/// <summary>
	/// A flat button in the theme colours; Primary draws the default action in Accent, e.g. Yes in
	/// a WidgetDialog. It stays a Button so AcceptButton, CancelButton and DialogResult work.
	/// </summary>
	sealed class WidgetButton : Button {
		bool primary;
		public WidgetButton() {
			FlatStyle = FlatStyle.Flat;
			UseVisualStyleBackColor = false;
			Height = 32;
			Cursor = Cursors.Hand;
			Primary = false;
		}
		public bool Primary {
			get => primary;
			set {
				primary = value;
				BackColor = value ? Theme.Accent : Theme.Raised;
				ForeColor = value ? Theme.Background : Theme.Text;
				FlatAppearance.BorderColor = value ? Theme.Accent : Theme.Border;
			}
		}
	}
}
