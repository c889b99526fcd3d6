using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace ThinkBattery.Tests {
	public class RuleTests {
		[Fact]
		public void RegulatorSwitchesConservationAtTheLimit() {
			using (var host = new Host()) {
				// 43605 of 51300 mWh is 85%: at the limit conservation goes on, below it off.
				Assert.Null(Regulator.Step(85));
				Assert.Equal(0x20u, host.Energy);
				Assert.Null(Regulator.Step(86));
				Assert.Equal(0u, host.Energy);
				host["Battery1"] = host["Battery1"].Replace("remaining=43605", "remaining=0xFFFFFFFF");
				Assert.Equal("Battery charge unknown.", Regulator.Step(80));
				File.Delete(Path.Combine(host.Folder, "Battery1"));
				Assert.Equal("No battery found.", Regulator.Step(80));
				Assert.Equal(0u, host.Energy);
			}
		}

		[Fact]
		public void ConfigDefaultsStoresAndClamps() {
			using (new Host()) {
				Assert.False(Config.Exists);
				Assert.False(Config.Enabled);
				Assert.Equal(80, Config.Limit);
				Config.Limit = 95;
				Config.Enabled = true;
				Assert.True(Config.Exists);
				Assert.True(Config.Enabled);
				Assert.Equal(95, Config.Limit);
				Config.Limit = 40;
				Assert.Equal(60, Config.Limit);
				Config.Delete();
				Assert.False(Config.Exists);
			}
		}

		[Fact]
		public void LegacyLimitOnlyWhereThinkGoodHadItOn() {
			using (new Host()) {
				Assert.Null(Installer.LegacyLimit());
				using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\ThinkGood")) {
					key.SetValue("Enabled", 0);
					key.SetValue("Limit", 70);
				}
				Assert.Null(Installer.LegacyLimit());
				using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\ThinkGood")) {
					key.SetValue("Enabled", 1);
					key.SetValue("Limit", 120);
				}
				Assert.Equal(100, Installer.LegacyLimit());
				using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\ThinkGood")) key.DeleteValue("Limit");
				Assert.Equal(80, Installer.LegacyLimit());
			}
		}

		[Fact]
		public void ChangeRapidTurnsConservationOffFirstAndWaitsForTheFirmware() {
			uint state = 0x20;
			var sent = new List<uint>();
			IdeaEnergy.ChangeRapid(true, command => {
				sent.Add(command);
				if (command == 0x05) state &= ~0x20u;
				if (command == 0x07) state |= 0x04;
				return state;
			}, () => { });
			Assert.Equal(new uint[] { 0xFF, 0x05, 0xFF, 0x07, 0xFF }, sent);
			// Rapid Charge already off: nothing is sent but the query.
			sent.Clear();
			state = 0;
			IdeaEnergy.ChangeRapid(false, command => { sent.Add(command); return state; }, () => { });
			Assert.Equal(new uint[] { 0xFF, 0xFF }, sent);
		}

		[Fact]
		public void ChangeRapidFailsWhenTheFirmwareDoesNotConfirm() {
			var waits = 0;
			var error = Assert.Throws<InvalidOperationException>(() => IdeaEnergy.ChangeRapid(true, command => 0x20, () => waits++));
			Assert.Equal("Firmware did not disable conservation. Rapid Charge was not enabled.", error.Message);
			Assert.Equal(10, waits);
			error = Assert.Throws<InvalidOperationException>(() => IdeaEnergy.ChangeRapid(true, command => 0, () => { }));
			Assert.Equal("Firmware did not confirm Rapid Charge ON (state 0x00000000).", error.Message);
		}

		[Fact]
		public void TelemetryDecodesUnknownValuesAsNull() {
			var info = new byte[36];
			// Relative capacity, designed capacity unknown, full capacity and cycle count zero.
			BitConverter.GetBytes(0xC0000000).CopyTo(info, 0);
			BitConverter.GetBytes(0xFFFFFFFF).CopyTo(info, 12);
			var battery = BatteryTelemetry.DecodeInformation(info);
			Assert.True(battery.RelativeCapacity);
			Assert.Null(battery.DesignedCapacity);
			Assert.Null(battery.FullCapacity);
			Assert.Null(battery.CycleCount);
			Assert.Null(battery.Health);
			// Remaining capacity zero is an empty battery; voltage zero and rate int.MinValue are unknown.
			var status = new byte[16];
			BitConverter.GetBytes(int.MinValue).CopyTo(status, 12);
			BatteryTelemetry.DecodeStatus(battery, status);
			Assert.Equal(0u, battery.Capacity);
			Assert.Null(battery.Voltage);
			Assert.Null(battery.Rate);
			Assert.Null(BatteryTelemetry.DecodeTemperature(0));
			Assert.Null(BatteryTelemetry.DecodeTemperature(0xFFFFFFFF));
			Assert.Equal(25.05, BatteryTelemetry.DecodeTemperature(2982).Value, 2);
			// A full capacity above the designed one is no negative wear.
			Assert.Equal(0, new BatteryDetails { DesignedCapacity = 50000, FullCapacity = 52000 }.Wear);
		}
	}
}
