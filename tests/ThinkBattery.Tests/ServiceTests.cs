using System.Collections.Generic;
using System.Diagnostics;
using Xunit;

namespace ThinkBattery.Tests {
	public class ServiceTests {
		/// <summary>
		/// The service runs as the README starts it, a child process with --service whose control
		/// words come on standard input; the sample battery is at 85%.
		/// </summary>
		[Fact]
		public void RegulatesProtectsAndStops() {
			using (var host = new Host()) {
				Config.Limit = 85;
				Config.Enabled = true;
				var start = new ProcessStartInfo("mono", "\"" + typeof(MainForm).Assembly.Location + "\" --service") {
					UseShellExecute = false, RedirectStandardInput = true, RedirectStandardError = true
				};
				var states = new List<string>();
				using (var service = Process.Start(start)) {
					service.ErrorDataReceived += (s, e) => { lock (states) if (e.Data != null) states.Add(e.Data); };
					service.BeginErrorReadLine();
					Host.Until(() => host.Energy == 0x20);
					Config.Limit = 90;
					service.StandardInput.WriteLine("power");
					Host.Until(() => host.Energy == 0);
					service.StandardInput.WriteLine("suspend");
					Host.Until(() => host.Energy == 0x20);
					service.StandardInput.WriteLine("resume");
					Host.Until(() => host.Energy == 0);
					service.StandardInput.WriteLine("stop");
					Assert.True(service.WaitForExit(10000));
					Assert.Equal(0, service.ExitCode);
				}
				Assert.Equal(0x20u, host.Energy);
				lock (states) Assert.Equal(new[] { "service START_PENDING", "service RUNNING", "service STOP_PENDING", "service STOPPED" }, states);
			}
		}
	}
}
