using System;
using System.ComponentModel;
using System.Drawing;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace ThinkBattery {
	/// <summary>
	/// The Win32 calls that the windows and the drivers share: the dark title bar, the window's
	/// scale, and opening and commanding a device such as \\.\EnergyDrv.
	/// </summary>
	static class Native {
		const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;
		const uint GENERIC_READ = 0x80000000, GENERIC_WRITE = 0x40000000, FILE_SHARE_READ_WRITE = 3, OPEN_EXISTING = 3;

		[DllImport("dwmapi.dll")]
		static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);
		[DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
		static extern SafeFileHandle CreateFile(string name, uint access, uint share, IntPtr security, uint creation, uint flags, IntPtr template);
		[DllImport("kernel32.dll", SetLastError = true)]
		static extern bool DeviceIoControl(SafeFileHandle handle, uint code, ref uint input, uint inputSize, out uint output, uint outputSize, out uint returned, IntPtr overlapped);

		/// <summary>
		/// The result is ignored: a Windows that lacks the attribute keeps its light title bar.
		/// </summary>
		public static void UseDarkTitleBar(IntPtr hwnd) {
			var on = 1;
			DwmSetWindowAttribute(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE, ref on, sizeof(int));
		}
		/// <summary>
		/// The window's DPI over 96, e.g. 1.5 at 144 DPI.
		/// </summary>
		public static float WindowScale(IntPtr hwnd) {
			using (var g = Graphics.FromHwnd(hwnd)) return g.DpiX / 96f;
		}
		/// <summary>
		/// Null when the device cannot be opened, such as when its driver is not installed.
		/// </summary>
		public static SafeFileHandle OpenDevice(string path) {
			var handle = CreateFile(path, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ_WRITE, IntPtr.Zero, OPEN_EXISTING, 0, IntPtr.Zero);
			if (!handle.IsInvalid) return handle;
			handle.Dispose();
			return null;
		}
		public static bool DeviceExists(string path) {
			using (var handle = OpenDevice(path)) return handle != null;
		}
		/// <summary>
		/// Sends one 32-bit command and returns the driver's 32-bit answer, e.g. the charge-mode
		/// state word for EnergyDrv's query 0xFF.
		/// </summary>
		public static uint Ioctl(SafeFileHandle handle, uint code, uint input) {
			if (!DeviceIoControl(handle, code, ref input, sizeof(uint), out var output, sizeof(uint), out var _, IntPtr.Zero))
				throw DriverError(Marshal.GetLastWin32Error());
			return output;
		}
		public static Win32Exception DriverError(int code) => new Win32Exception(code);
		public static string WindowsError(int code) => new Win32Exception(code).Message;
	}
}
