using System;

namespace ThinkBattery {
	/// <summary>
	/// Keeps the charge under the limit with conservation mode, which stops charging: on at or
	/// above the limit, off below it.
	/// </summary>
	static class Regulator {
		/// <summary>
		/// Conservation mode holds the battery at 60%, so no lower limit can be kept, and 100 is no
		/// limit: e.g. 40 gives 60 and 120 gives 100.
		/// </summary>
		public static int Clamp(int percent) => Math.Max(60, Math.Min(100, percent));

		/// <summary>
		/// One regulation step; returns an error message, or null when the step was taken.
		/// </summary>
		public static string Step(int limit) {
			var reading = BatteryTelemetry.Read();
			if (reading.Batteries.Count == 0)
				return "No battery found" + (reading.Errors.Count > 0 ? ": " + string.Join("; ", reading.Errors) : ".");
			// The charge is that of all system batteries together, e.g. 30000 and 10000 of 40000
			// and 20000 mWh give 66.7%.
			double remaining = 0, full = 0;
			foreach (var battery in reading.Batteries)
				if (battery.Capacity != null && battery.FullCapacity != null) { remaining += battery.Capacity.Value; full += battery.FullCapacity.Value; }
			if (full == 0) return "Battery charge unknown.";
			var charge = remaining / full * 100;
			var on = charge >= limit;
			if (IdeaEnergy.Read().Conservation == on) return null;
			IdeaEnergy.SetConservation(on);
			Log.Write($"Charge {charge:0}%, limit {limit}%: conservation mode {(on ? "on" : "off")}.");
			return null;
		}
	}
}
