using System;
using Microsoft.Win32;

namespace ThinkBattery {
	/// <summary>
	/// The settings at HKLM\SOFTWARE\ThinkBattery, written by the window and read by the service at
	/// each poll. The value names are those the earlier ThinkGood version kept.
	/// </summary>
	static class Config {
		const string Key = @"SOFTWARE\ThinkBattery";

		/// <summary>
		/// A missing value reads as off.
		/// </summary>
		public static bool Enabled {
			get => Convert.ToInt32(Read("Enabled", 0)) != 0;
			set => Write("Enabled", value ? 1 : 0);
		}
		/// <summary>
		/// A missing value reads as 80; a stored value is clamped on reading, e.g. 40 reads as 60.
		/// </summary>
		public static int Limit {
			get => Regulator.Clamp(Convert.ToInt32(Read("Limit", 80)));
			set => Write("Limit", value);
		}
		public static bool Exists {
			get { using (var key = Registry.LocalMachine.OpenSubKey(Key)) return key != null; }
		}
		public static void Delete() => Registry.LocalMachine.DeleteSubKeyTree(Key, false);

		static object Read(string name, object fallback) {
			using (var key = Registry.LocalMachine.OpenSubKey(Key)) return key?.GetValue(name, fallback) ?? fallback;
		}
		static void Write(string name, int value) {
			using (var key = Registry.LocalMachine.CreateSubKey(Key)) key.SetValue(name, value, RegistryValueKind.DWord);
		}
	}
}
