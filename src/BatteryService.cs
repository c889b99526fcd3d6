/*
 * Runs as a Windows service. Run hands control to the service control dispatcher, which calls
 * ServiceMain, while control requests arrive through Handler. ServiceMain reports startup, then
 * Loop calls Regulator.Step with the configured limit every 15 seconds until stopping is set or
 * the limit is disabled. Handler pauses regulation and calls IdeaEnergy.SetConservation(true) on
 * stop, shutdown, sleep and logoff, and resumes on wake and logon. It signals the wake event to
 * cut the wait short, while the two locks keep status reports and regulation steps from
 * interleaving.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace ThinkBattery {
	static class BatteryService {
		public const string Name = "ThinkBattery";
		const int PollMs = 15000;

		const int SERVICE_WIN32_OWN_PROCESS = 0x10;
		const int STATE_STOPPED = 1, STATE_START_PENDING = 2, STATE_STOP_PENDING = 3, STATE_RUNNING = 4;
		const int ACCEPT_STOP = 0x01, ACCEPT_POWEREVENT = 0x40, ACCEPT_SESSIONCHANGE = 0x80, ACCEPT_PRESHUTDOWN = 0x100;
		const int CTRL_STOP = 1, CTRL_INTERROGATE = 4, CTRL_SHUTDOWN = 5, CTRL_POWEREVENT = 13, CTRL_SESSIONCHANGE = 14, CTRL_PRESHUTDOWN = 15;
		const int PBT_APMSUSPEND = 4, PBT_APMRESUMESUSPEND = 7, PBT_APMPOWERSTATUSCHANGE = 10, PBT_APMRESUMEAUTOMATIC = 18;
		const int WTS_SESSION_LOGON = 5, WTS_SESSION_LOGOFF = 6;
		const int NO_ERROR = 0, ERROR_CALL_NOT_IMPLEMENTED = 120;

		delegate void ServiceMainProc(int argc, IntPtr argv);
		delegate int HandlerProc(int control, int eventType, IntPtr eventData, IntPtr context);

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		struct SERVICE_TABLE_ENTRY { public string Name; public ServiceMainProc Proc; }
		[StructLayout(LayoutKind.Sequential)]
		struct SERVICE_STATUS {
			public int Type, State, Accepted, Win32ExitCode, SpecificExitCode, CheckPoint, WaitHint;
		}

		[DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
		static extern bool StartServiceCtrlDispatcher([In] SERVICE_TABLE_ENTRY[] table);
		[DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
		static extern IntPtr RegisterServiceCtrlHandlerEx(string name, HandlerProc handler, IntPtr context);
		[DllImport("advapi32.dll", SetLastError = true)]
		static extern bool SetServiceStatus(IntPtr handle, ref SERVICE_STATUS status);

		/// <summary>
		/// Holding the callbacks in static fields keeps the delegates reachable for as long as
		/// native code may call them.
		/// </summary>
		static readonly ServiceMainProc mainProc = ServiceMain;
		static readonly HandlerProc handlerProc = Handler;
		static IntPtr statusHandle;
		static SERVICE_STATUS status;
		static readonly object statusGate = new object(), regulateGate = new object();
		static readonly AutoResetEvent wake = new AutoResetEvent(false);
		static volatile bool paused, stopping;

		public static bool Run() {
			// The empty second entry terminates the dispatch table.
			var table = new[] { new SERVICE_TABLE_ENTRY { Name = Name, Proc = mainProc }, new SERVICE_TABLE_ENTRY() };
			return StartServiceCtrlDispatcher(table);
		}
		static void ServiceMain(int argc, IntPtr argv) {
			statusHandle = RegisterServiceCtrlHandlerEx(Name, handlerProc, IntPtr.Zero);

			status.Type = SERVICE_WIN32_OWN_PROCESS;
			Report(STATE_START_PENDING, 0, 3000);
			Log.Write($"Service started (limit {Config.Limit}%).");
			Report(STATE_RUNNING, ACCEPT_STOP | ACCEPT_PRESHUTDOWN | ACCEPT_POWEREVENT | ACCEPT_SESSIONCHANGE);

			Loop();

			Log.Write("Service stopped.");
			Report(STATE_STOPPED);
		}
		static void Loop() {
			var limit = Config.Limit;
			// A disabled limit breaks out so ServiceMain reports the service stopped, while any
			// other exception is logged and the loop keeps polling.
			while (!stopping) {
				try {
					if (!Config.Enabled) { Log.Write("Limit disabled in settings."); break; }
					var latest = Config.Limit;
					if (latest != limit) { Log.Write($"New limit: {latest}%."); limit = latest; }

					// Checking paused inside the same lock that Protect takes ensures no Step runs
					// after protection was applied until Resume clears the flag.
					lock (regulateGate) {
						if (!paused && !stopping) {
							var error = Regulator.Step(latest);
							if (error != null) Log.Write(error);
						}
					}
				} catch (Exception ex) { Log.Write("Error: " + ex.Message); }
				// Waits up to 15 seconds, but wake.Set from Handler ends the wait early so a stop,
				// resume or power change is acted on at once.
				wake.WaitOne(PollMs);
			}
		}
		static int Handler(int control, int eventType, IntPtr eventData, IntPtr context) {
			switch (control) {
				case CTRL_STOP:
				case CTRL_SHUTDOWN:
				case CTRL_PRESHUTDOWN:
					// Protect first waits for any running Step to release the lock, so the last
					// regulation action before the loop exits is enabling conservation.
					Report(STATE_STOP_PENDING, 0, 10000);
					Protect(control == CTRL_STOP ? "Service stop" : "Shutdown / restart");
					stopping = true;
					wake.Set();
					return NO_ERROR;
				case CTRL_POWEREVENT:
					if (eventType == PBT_APMSUSPEND) Protect("Sleep / hibernation");
					else if (eventType == PBT_APMRESUMEAUTOMATIC || eventType == PBT_APMRESUMESUSPEND) Resume("Resume from sleep");
					else if (eventType == PBT_APMPOWERSTATUSCHANGE) wake.Set();
					return NO_ERROR;
				case CTRL_SESSIONCHANGE:
					if (eventType == WTS_SESSION_LOGOFF) Protect("User logoff");
					else if (eventType == WTS_SESSION_LOGON) Resume("User logon");
					return NO_ERROR;
				case CTRL_INTERROGATE:
					return NO_ERROR;
				default:
					return ERROR_CALL_NOT_IMPLEMENTED;
			}
		}

		static void Protect(string why) {
			lock (regulateGate) {
				paused = true;
				try { IdeaEnergy.SetConservation(true); Log.Write(why + ": 60% protection enabled."); }
				catch (Exception ex) { Log.Write(why + ": unable to enable protection: " + ex.Message); }
			}
		}
		static void Resume(string why) {
			if (paused) Log.Write(why + ": regulation resumed.");
			paused = false;
			wake.Set();
		}
		static void Report(int state, int accepted = 0, int waitHint = 0) {
			lock (statusGate) {
				status.State = state;
				status.Accepted = accepted;
				status.WaitHint = waitHint;
				// The checkpoint rises by one per pending report and resets to zero for running or
				// stopped, e.g. start pending gives 1, running 0, then stop pending 1 again.
				status.CheckPoint = state == STATE_RUNNING || state == STATE_STOPPED ? 0 : status.CheckPoint + 1;
				SetServiceStatus(statusHandle, ref status);
			}
		}
	}
}
