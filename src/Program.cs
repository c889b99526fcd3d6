using System;
using System.Linq;
using System.Windows.Forms;

namespace ThinkBattery {
	/// <summary>
	/// One executable serves both roles: the service control manager starts it with --service, the
	/// argument that Installer.Install registers; otherwise it opens the main window.
	/// </summary>
	static class Program {
		[STAThread]
		static int Main(string[] args) {
			// Run returns false when the process was not started by the service control manager.
			if (args.Contains("--service")) return BatteryService.Run() ? 0 : 1;
			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);
			Application.Run(new MainForm());
			return 0;
		}
	}
}
