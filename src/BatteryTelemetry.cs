/*
 * Reads battery data straight from the battery class driver. Read enumerates battery device
 * interfaces through SetupAPI and opens each device path. ReadBattery then issues DeviceIoControl
 * queries keyed by the battery tag, with Information and Call building the query buffers and
 * checking reply lengths. Raw replies are decoded into BatteryDetails, where unknown markers
 * become null. Failures for one battery are collected as text in BatteryReading.Errors instead of
 * aborting the whole read.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace ThinkBattery {
	sealed class BatteryDetails {
		public string Name, Manufacturer, Serial, Chemistry, StatusError;
		public DateTime? ManufactureDate;
		public bool RelativeCapacity;
		public uint? DesignedCapacity, FullCapacity, Capacity, CycleCount, Voltage, EstimatedSeconds, PowerState;
		public int? Rate;
		public double? Temperature;
		/// <summary>
		/// Health is full-charge capacity over design capacity as a percentage: 40500 over 45000
		/// gives 90, so Wear is 10; a full capacity above design gives Health over 100 and Wear
		/// clamped to 0.
		/// </summary>
		public double? Health => DesignedCapacity > 0 && FullCapacity != null ? FullCapacity.Value / (double)DesignedCapacity.Value * 100.0 : (double?)null;
		public double? Wear => Health == null ? (double?)null : Math.Max(0, 100 - Health.Value);
		public override string ToString() => string.IsNullOrWhiteSpace(Name) ? "Battery" : Name;
	}
	sealed class BatteryReading {
		public DateTime ReadAt;
		public readonly System.Collections.Generic.List<BatteryDetails> Batteries = new System.Collections.Generic.List<BatteryDetails>();
		public readonly System.Collections.Generic.List<string> Errors = new System.Collections.Generic.List<string>();
	}

	static class BatteryTelemetry {
		static readonly Guid BatteryClass = new Guid("72631e54-78a4-11d0-bcf7-00aa00b7b32a");
		const uint QueryTag = 0x294040, QueryInformation = 0x294044, QueryStatus = 0x29404C;
		const uint SystemBattery = 0x80000000, Relative = 0x40000000, Unknown = 0xFFFFFFFF;
		[StructLayout(LayoutKind.Sequential)]
		struct DeviceInterface { public int Size; public Guid ClassGuid; public uint Flags; public IntPtr Reserved; }
		[DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)]
		static extern IntPtr SetupDiGetClassDevs(ref Guid guid, IntPtr enumerator, IntPtr parent, uint flags);
		[DllImport("setupapi.dll", SetLastError = true)]
		static extern bool SetupDiEnumDeviceInterfaces(IntPtr set, IntPtr device, ref Guid guid, uint index, ref DeviceInterface data);
		[DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)]
		static extern bool SetupDiGetDeviceInterfaceDetail(IntPtr set, ref DeviceInterface data, IntPtr detail, uint size, out uint required, IntPtr device);
		[DllImport("setupapi.dll")]
		static extern bool SetupDiDestroyDeviceInfoList(IntPtr set);
		[DllImport("kernel32.dll", SetLastError = true)]
		static extern bool DeviceIoControl(SafeFileHandle handle, uint code, [In] byte[] input, uint inputSize, [Out] byte[] output, uint outputSize, out uint returned, IntPtr overlapped);

		public static BatteryReading Read() {
			var result = new BatteryReading();
			var guid = BatteryClass;
			var devices = SetupDiGetClassDevs(ref guid, IntPtr.Zero, IntPtr.Zero, 0x12);
			// On enumeration failure the reading still gets a timestamp and one error, with no
			// batteries.
			if (devices == new IntPtr(-1)) { result.Errors.Add("Battery enumeration: " + Native.DriverError(Marshal.GetLastWin32Error()).Message); result.ReadAt = DateTime.Now; return result; }
			try {
				// At most 100 interfaces are visited; error 259 from the enumerator ends the loop
				// silently, and any other error is recorded before stopping.
				for (uint i = 0; i < 100; i++) {
					var data = new DeviceInterface { Size = Marshal.SizeOf(typeof(DeviceInterface)) };
					if (!SetupDiEnumDeviceInterfaces(devices, IntPtr.Zero, ref guid, i, ref data)) {
						var error = Marshal.GetLastWin32Error();
						if (error == 259) break;
						result.Errors.Add("Battery interface: " + Native.DriverError(error).Message);
						break;
					}
					// This first call only asks for the needed buffer size; sizes outside 6 to
					// 65536 bytes skip the interface.
					SetupDiGetDeviceInterfaceDetail(devices, ref data, IntPtr.Zero, 0, out var required, IntPtr.Zero);
					if (required < 6 || required > 65536) continue;
					var detail = Marshal.AllocHGlobal((int)required);
					try {
						Marshal.WriteInt32(detail, IntPtr.Size == 8 ? 8 : 6); // SP_DEVICE_INTERFACE_DETAIL_DATA cbSize.
						if (!SetupDiGetDeviceInterfaceDetail(devices, ref data, detail, required, out _, IntPtr.Zero)) throw Native.DriverError(Marshal.GetLastWin32Error());
						// The device path string begins right after the 4-byte size field at the
						// start of the detail buffer.
						using (var handle = Native.OpenDevice(Marshal.PtrToStringUni(IntPtr.Add(detail, 4)))) {
							if (handle == null) throw new InvalidOperationException("Battery driver access unavailable.");
							var battery = ReadBattery(handle);
							if (battery != null) result.Batteries.Add(battery);
						}
					} catch (Exception ex) { result.Errors.Add("Battery " + (i + 1) + ": " + ex.Message); }
					finally { Marshal.FreeHGlobal(detail); }
				}
			} finally { SetupDiDestroyDeviceInfoList(devices); }
			result.ReadAt = DateTime.Now;
			return result;
		}

		static BatteryDetails ReadBattery(SafeFileHandle handle) {
			// A tag of 0 returns null, and so does an information reply without the system-battery
			// flag, so such devices add neither a battery nor an error.
			var tag = BitConverter.ToUInt32(Call(handle, QueryTag, new byte[4], 4, required: true), 0);
			if (tag == 0) return null;
			var info = Information(handle, tag, 0, 36, required: true);
			if ((BitConverter.ToUInt32(info, 0) & SystemBattery) == 0) return null;
			var battery = DecodeInformation(info);
			battery.Name = ReadString(handle, tag, 4);
			battery.Manufacturer = ReadString(handle, tag, 6);
			battery.Serial = ReadString(handle, tag, 8);
			var date = Information(handle, tag, 5, 4);
			// The bytes hold day, month and a 16-bit year; an impossible date leaves
			// ManufactureDate null instead of failing the battery.
			if (date != null) try { battery.ManufactureDate = new DateTime(BitConverter.ToUInt16(date, 2), date[1], date[0]); } catch (ArgumentOutOfRangeException) { }
			var query = new byte[20];
			Buffer.BlockCopy(BitConverter.GetBytes(tag), 0, query, 0, 4);
			// The status query is the tag followed by zeroed bytes; a failing status query only
			// sets StatusError, so name, chemistry and capacities are still returned.
			try { DecodeStatus(battery, Call(handle, QueryStatus, query, 16, required: true)); }
			catch (Exception ex) when (ex is Win32Exception || ex is InvalidOperationException) { battery.StatusError = ex.Message; }
			var temp = Information(handle, tag, 2, 4);
			if (temp != null) battery.Temperature = DecodeTemperature(BitConverter.ToUInt32(temp, 0));
			var remaining = Information(handle, tag, 3, 4);
			if (remaining != null) battery.EstimatedSeconds = Known(BitConverter.ToUInt32(remaining, 0));
			return battery;
		}

		/// <summary>
		/// Reads flags at offset 0, a four-character chemistry code at 8, design capacity at 12,
		/// full capacity at 16 and cycle count at 32, treating 0 as unknown for the numeric fields.
		/// </summary>
		internal static BatteryDetails DecodeInformation(byte[] info) => new BatteryDetails {
			RelativeCapacity = (BitConverter.ToUInt32(info, 0) & Relative) != 0,
			Chemistry = Encoding.ASCII.GetString(info, 8, 4).Trim('\0', ' '),
			DesignedCapacity = Known(BitConverter.ToUInt32(info, 12), true),
			FullCapacity = Known(BitConverter.ToUInt32(info, 16), true),
			CycleCount = Known(BitConverter.ToUInt32(info, 32), true)
		};
		internal static void DecodeStatus(BatteryDetails battery, byte[] status) {
			battery.PowerState = BitConverter.ToUInt32(status, 0);
			// Capacity keeps 0 as a real value, unlike voltage, so an empty battery reads 0 rather
			// than unknown; a rate of int.MinValue becomes unknown.
			battery.Capacity = Known(BitConverter.ToUInt32(status, 4));
			battery.Voltage = Known(BitConverter.ToUInt32(status, 8), true);
			var rate = BitConverter.ToInt32(status, 12);
			battery.Rate = rate == int.MinValue ? (int?)null : rate;
		}
		/// <summary>
		/// Converts tenths of a kelvin to Celsius: 2982 gives 298.2 − 273.15 = 25.05.
		/// </summary>
		internal static double? DecodeTemperature(uint value) => value == 0 || value == Unknown ? (double?)null : value / 10.0 - 273.15;
		/// <summary>
		/// Maps the all-ones marker to null, and 0 as well when zeroUnknown is set.
		/// </summary>
		static uint? Known(uint value, bool zeroUnknown = false) => value == Unknown || (zeroUnknown && value == 0) ? (uint?)null : value;
		static string ReadString(SafeFileHandle handle, uint tag, uint level) {
			// Strings are read non-exact into up to 1024 bytes as UTF-16, then trailing nulls and
			// surrounding spaces are trimmed.
			var bytes = Information(handle, tag, level, 1024, exact: false);
			return bytes == null ? null : Encoding.Unicode.GetString(bytes).TrimEnd('\0').Trim();
		}
		static byte[] Information(SafeFileHandle handle, uint tag, uint level, int size, bool required = false, bool exact = true) {
			var query = new byte[12];
			Buffer.BlockCopy(BitConverter.GetBytes(tag), 0, query, 0, 4);
			Buffer.BlockCopy(BitConverter.GetBytes(level), 0, query, 4, 4);
			return Call(handle, QueryInformation, query, size, required, exact);
		}
		/// <summary>
		/// A failed call throws when required and otherwise returns null. Replies longer than the
		/// buffer are rejected. Exact mode needs the full size, while non-exact mode needs an even
		/// length of at least 2 for UTF-16 text. The buffer is then cut to the returned length.
		/// </summary>
		static byte[] Call(SafeFileHandle handle, uint code, byte[] input, int size, bool required, bool exact = true) {
			var output = new byte[size];
			if (!DeviceIoControl(handle, code, input, (uint)input.Length, output, (uint)size, out var returned, IntPtr.Zero))
				if (required) throw Native.DriverError(Marshal.GetLastWin32Error()); else return null;
			if (returned > size || (exact && returned != size) || (!exact && (returned < 2 || returned % 2 != 0))) {
				if (required) throw new InvalidOperationException("Incomplete battery driver response."); return null;
			}
			Array.Resize(ref output, (int)returned);
			return output;
		}
	}
}
