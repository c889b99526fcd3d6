using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace ThinkBattery.Tests {
	public class WindowTests {
		[Fact]
		public void ListsTheBatteriesWithTheirDetails() {
			using (var host = new Host()) {
				// The second battery's driver reports none of the optional fields.
				host["Battery2"] = "tag=7\nsystem=1\nrelative=0\nchemistry=LION\ndesigned=24000\nfull=21000\ncycles=5\nstate=2\nremaining=10500\nvoltage=11100\nrate=-9000\n";
				using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\ThinkGood")) { key.SetValue("Enabled", 1); key.SetValue("Limit", 70); }
				Host.Window(form => {
					var batteries = Host.Controls(form).OfType<FlatSelector>().Single();
					var details = Host.Controls(form).OfType<FlatScrollPage>().Single().Content;
					Assert.Equal(new[] { "L19M4PC2", "Battery" }, batteries.Items.Select(b => b.ToString()));
					Assert.Equal(0, batteries.SelectedIndex);
					Assert.Contains("Manufacturer: Sunwoda", details.Text);
					Assert.Contains("Health: 90.0%", details.Text);
					batteries.SelectedIndex = 1;
					Assert.Contains("Rate: -9000 mW, discharging", details.Text);
					Assert.DoesNotContain("Manufacturer", details.Text);
					// No settings yet: the limit starts from ThinkGood's.
					Assert.Equal(70, Host.Controls(form).OfType<NumericUpDown>().Single().Value);
					// Switching the limit on saves it, though it was never changed.
					Host.Controls(form).OfType<CheckBox>().Single(c => c.Text == "Keep the charge under the limit").Checked = true;
					Assert.Equal(70, Config.Limit);
				});
			}
		}

		[Fact]
		public void RapidChargeTurnsConservationOffFirst() {
			using (var host = new Host()) {
				host["EnergyDrv"] = "0x20";
				Host.Window(form => {
					Host.Controls(form).OfType<CheckBox>().Single(c => c.Text == "Rapid Charge").Checked = true;
					Assert.Equal(0x04u, host.Energy);
					Assert.Contains(Host.Controls(form), c => c.Text == "Conservation mode off, Rapid Charge on.");
				});
			}
		}
	}
}
