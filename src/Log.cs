using System;
using System.IO;

namespace ThinkBattery {
	/// <summary>
	/// The service's log, one time-stamped line a message in CommonApplicationData\ThinkBattery,
	/// e.g. "2026-12-13 11:42:29  Service started (limit 80%).".
	/// </summary>
	static class Log {
		static readonly object gate = new object();
		public static string Dir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ThinkBattery");

		/// <summary>
		/// The service writes from its loop and its control handler, often inside a catch block,
		/// so writes take turns and a failed one is dropped instead of thrown.
		/// </summary>
		public static void Write(string message) {
			lock (gate) {
				try {
					Directory.CreateDirectory(Dir);
					File.AppendAllText(Path.Combine(Dir, "ThinkBattery.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + message + Environment.NewLine);
				} catch { }
			}
		}
	}
}
