/*
 * Installs, inspects and removes a Windows service that runs a copy of the current executable with
 * the --service argument, and clears out what a legacy installation under another name left
 * behind. Install, Uninstall and RemoveAll each call RemoveLegacy first, then stop or delete the
 * service and kill same-named session 0 processes, so nothing holds the executable or folders open
 * when files are copied or deleted. Service changes go through sc.exe via Sc and Run, and Sc
 * throws on a nonzero exit code. Status checks use ServiceController and map a missing service to
 * null. Detect reports, as readable labels, the same items that RemoveAll and RemoveLegacy clear.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using Microsoft.Win32;

namespace ThinkBattery
{
    // A service must live in a trusted folder, otherwise a user without
    // administrator rights could replace its executable. The app therefore
    // copies itself under %ProgramFiles% and runs from there. Settings are in
    // the registry.
    static class Installer
    {
        /// <summary>
        /// Serves as the service name, the install folder name and the process name matched in
        /// session 0, because the installed file ThinkBattery.exe runs as a process named
        /// ThinkBattery.
        /// </summary>
        const string ServiceName = "ThinkBattery";
        const string DisplayName = "ThinkBattery - battery charge manager";

        // Names used by the earlier ThinkGood version.
        static class Legacy
        {
            /// <summary>
            /// One name is reused for the legacy service, process, folders and registry key, so
            /// every lookup below depends on it.
            /// </summary>
            public const string Name = "ThinkGood";
            public const string Task = Name + " regolatore batteria";
            public const string Key = @"SOFTWARE\" + Name;
            public static string InstallDir
            {
                get
                {
                    return Path.Combine(Environment.GetFolderPath(
                        Environment.SpecialFolder.ProgramFiles), Name);
                }
            }
            public static string DataDir
            {
                get
                {
                    return Path.Combine(Environment.GetFolderPath(
                        Environment.SpecialFolder.CommonApplicationData), Name);
                }
            }
        }
        public static string InstallDir
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.ProgramFiles), ServiceName);
            }
        }
        /// <summary>
        /// The service's binPath points at this file, so Install must finish copying before it
        /// creates or reconfigures the service.
        /// </summary>
        public static string InstalledExe { get { return Path.Combine(InstallDir, "ThinkBattery.exe"); } }
        // Null when the service is not installed.
        public static ServiceControllerStatus? ServiceStatus() { return ServiceStatus(ServiceName); }
        /// <summary>
        /// A stopped service, a pending state or a missing service (null) all give false.
        /// </summary>
        public static bool IsRunning() { return ServiceStatus() == ServiceControllerStatus.Running; }

        // A service or background process left over from the ThinkGood version.
        public static bool LegacyAgentRunning()
        {
            // Counts a registered legacy service in any state, or any legacy-named process in
            // session 0 other than the caller.
            return ServiceStatus(Legacy.Name) != null || CountSessionZero(Legacy.Name) > 0;
        }

        public static bool LegacyPresent()
        {
            return LegacyAgentRunning()
                || TaskExists(Legacy.Task)
                || Directory.Exists(Legacy.InstallDir)
                || KeyExists(Legacy.Key);
        }

        // Limit a previous version had set, or null when that version never
        // got to control the charge thresholds.
        public static int? LegacyLimit()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(Legacy.Key))
            {
                // A missing Enabled value defaults to 0 and yields null. With Enabled=1 and no
                // Limit value, the result is Regulator.Clamp(80).
                if (key == null || Convert.ToInt32(key.GetValue("Enabled", 0)) == 0) return null;
                return Regulator.Clamp(Convert.ToInt32(key.GetValue("Limit", 80)));
            }
        }

        public static void Install()
        {
            // Install reports no steps, so it passes a list that is then discarded.
            RemoveLegacy(new List<string>());
            StopService(ServiceName);
            KillSessionZero(ServiceName);   // Session 0 copies keep the executable locked.
            // This can be a copy outside InstallDir, or InstalledExe itself when the installed app
            // is run again.
            string source = Process.GetCurrentProcess().MainModule.FileName;
            // The running executable cannot be copied over itself, so the copy is skipped when the
            // paths already match.
            if (!SamePath(source, InstalledExe))
            {
                Directory.CreateDirectory(InstallDir);
                // Antivirus or Explorer may hold the file open for a moment.
                CopyWithRetry(source, InstalledExe);
            }

            // Yields binPath= "\"C:\Program Files\ThinkBattery\ThinkBattery.exe\" --service", so
            // sc stores the path quoted and the space in Program Files does not split it.
            string binPath = "binPath= \"\\\"" + InstalledExe + "\\\" --service\"";
            // An existing service is reconfigured rather than deleted, so its registration is kept
            // and only its path, start mode and name are rewritten.
            bool exists = ServiceStatus() != null;
            if (!exists)
            {
                Sc("create " + ServiceName + " " + binPath + " start= auto DisplayName= \"" + DisplayName + "\"");
            }
            else
            {
                Sc("config " + ServiceName + " " + binPath + " start= auto DisplayName= \"" + DisplayName + "\"");
            }
            Sc("description " + ServiceName + " \"Keeps the battery below the chosen limit; 60% protection during sleep and while powered off.\"");
            // With sc's failure syntax, the failure count resets after 86400 seconds (one day),
            // and each of the first three failures restarts the service after 60000 ms.
            Sc("failure " + ServiceName + " reset= 86400 actions= restart/60000/restart/60000/restart/60000");

            using (ServiceController c = new ServiceController(ServiceName))
            {
                c.Start();
                // Throws if the service has not reached Running within 15 seconds.
                c.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(15));
            }
        }

        public static void Uninstall()
        {
            RemoveLegacy(new List<string>());
            // Unlike RemoveAll, this leaves the install folder, settings and log in place.
            DeleteService(ServiceName);
            KillSessionZero(ServiceName);   // Removes any helper processes.
        }

        static bool TaskExists(string task)
        {
            // schtasks /Query exits with 0 only when the task exists; its output is discarded.
            return Run("schtasks.exe", "/Query /TN \"" + task + "\"", out _) == 0;
        }

        static bool KeyExists(string key)
        {
            using (RegistryKey r = Registry.LocalMachine.OpenSubKey(key)) { return r != null; }
        }

        // Processes with the given name running in session 0, except this one.
        static List<Process> SessionZero(string processName)
        {
            List<Process> found = new List<Process>();
            int self = Process.GetCurrentProcess().Id;
            foreach (Process p in Process.GetProcessesByName(processName))
            {
                // The caller owns the returned Process objects and must dispose them. Excluding
                // its own Id keeps the caller from counting or killing itself.
                if (p.Id != self && p.SessionId == 0) found.Add(p); else p.Dispose();
            }
            return found;
        }

        static int CountSessionZero(string processName)
        {
            List<Process> ps = SessionZero(processName);
            // Only the count is needed, so every handle is released at once.
            foreach (Process p in ps) p.Dispose();
            return ps.Count;
        }

        static void KillSessionZero(string processName)
        {
            foreach (Process p in SessionZero(processName))
            {
                // Failures are ignored, for example when a process exits between enumeration and
                // Kill. Each process is waited on for at most 5 seconds.
                using (p) { try { p.Kill(); p.WaitForExit(5000); } catch { } }
            }
        }

        // Finds what is still present, for the user to review. Returns labels
        // such as "Service ThinkBattery (running)", "Folder C:\Program Files\ThinkBattery".
        public static List<string> Detect()
        {
            List<string> found = new List<string>();
            ServiceControllerStatus? svc = ServiceStatus();
            if (svc != null) found.Add("Service \"ThinkBattery\" (" + Describe(svc.Value) + ")");
            int helpers = CountSessionZero(ServiceName);
            // A running service is itself a session 0 process with this name, so the count is
            // reported only when the service is not running.
            if (helpers > 0 && svc != ServiceControllerStatus.Running)
                found.Add("Background regulator processes: " + helpers);
            if (Directory.Exists(InstallDir)) found.Add("Folder " + InstallDir);
            if (Config.Exists) found.Add("Settings HKLM\\SOFTWARE\\ThinkBattery");
            if (Directory.Exists(Log.Dir)) found.Add("Log " + Log.Dir);
            ServiceControllerStatus? legacyService = ServiceStatus(Legacy.Name);
            if (legacyService != null) found.Add("Service \"" + Legacy.Name + "\" (" + Describe(legacyService.Value) + ") (legacy ThinkGood version)");
            if (TaskExists(Legacy.Task)) found.Add("Scheduled task \"" + Legacy.Task + "\" (legacy ThinkGood version)");
            int legacyHelpers = CountSessionZero(Legacy.Name);
            if (legacyHelpers > 0) found.Add("Background regulator processes: " + legacyHelpers + " (legacy ThinkGood version)");
            if (Directory.Exists(Legacy.InstallDir)) found.Add("Folder " + Legacy.InstallDir + " (legacy ThinkGood version)");
            if (KeyExists(Legacy.Key)) found.Add("Settings HKLM\\SOFTWARE\\" + Legacy.Name + " (legacy ThinkGood version)");
            if (Directory.Exists(Legacy.DataDir)) found.Add("Log " + Legacy.DataDir + " (legacy ThinkGood version)");
            return found;
        }

        // Removes everything, settings and log included; returns the steps.
        public static List<string> RemoveAll()
        {
            List<string> done = new List<string>();
            RemoveLegacy(done);
            DeleteService(ServiceName);
            KillSessionZero(ServiceName);
            done.Add("Service removed and background processes stopped.");

            string exe = Process.GetCurrentProcess().MainModule.FileName;
            if (Directory.Exists(InstallDir))
            {
                // The executable running from InstallDir is locked, so deleting the folder would
                // fail partway. It is reported and left alone.
                if (SamePath(Path.GetDirectoryName(exe), InstallDir))
                {
                    done.Add("Folder " + InstallDir + " not removed: the app is running from this folder. Remove it manually after closing the app.");
                }
                else
                {
                    done.Add(TryDeleteDir(InstallDir) ? "Removed " + InstallDir : "Unable to remove " + InstallDir);
                }
            }
            if (Config.Exists) { Config.Delete(); done.Add("Removed settings HKLM\\SOFTWARE\\ThinkBattery"); }
            if (Directory.Exists(Log.Dir)) done.Add(TryDeleteDir(Log.Dir) ? "Removed " + Log.Dir : "Unable to remove " + Log.Dir);
            return done;
        }

        // Removes what the ThinkGood version left behind: scheduled task,
        // service, background processes, folders and settings.
        static void RemoveLegacy(List<string> steps)
        {
            // The task is ended before it is deleted, so an instance it has started does not keep
            // running.
            if (TaskExists(Legacy.Task))
            {
                Run("schtasks.exe", "/End /TN \"" + Legacy.Task + "\"", out _);
                Run("schtasks.exe", "/Delete /TN \"" + Legacy.Task + "\" /F", out _);
                steps.Add(Legacy.Name + ": removed scheduled task \"" + Legacy.Task + "\".");
            }
            if (ServiceStatus(Legacy.Name) != null)
            {
                DeleteService(Legacy.Name);
                steps.Add(Legacy.Name + ": removed service \"" + Legacy.Name + "\".");
            }
            if (CountSessionZero(Legacy.Name) > 0)
            {
                KillSessionZero(Legacy.Name);
                steps.Add(Legacy.Name + ": stopped background processes.");
            }
            if (Directory.Exists(Legacy.InstallDir))
                steps.Add(TryDeleteDir(Legacy.InstallDir) ? Legacy.Name + ": removed " + Legacy.InstallDir : Legacy.Name + ": unable to remove " + Legacy.InstallDir);
            // Passing false means no exception is thrown if the key has disappeared since the
            // check.
            if (KeyExists(Legacy.Key)) { Registry.LocalMachine.DeleteSubKeyTree(Legacy.Key, false); steps.Add(Legacy.Name + ": removed settings HKLM\\" + Legacy.Key); }
            if (Directory.Exists(Legacy.DataDir))
                steps.Add(TryDeleteDir(Legacy.DataDir) ? Legacy.Name + ": removed " + Legacy.DataDir : Legacy.Name + ": unable to remove " + Legacy.DataDir);
        }

        // Null when the service does not exist.
        static ServiceControllerStatus? ServiceStatus(string name)
        {
            try
            {
                // Reading Status throws InvalidOperationException for a service name that is not
                // registered, and that is mapped to null.
                using (ServiceController c = new ServiceController(name)) { return c.Status; }
            }
            catch (InvalidOperationException) { return null; }
        }

        static string Describe(ServiceControllerStatus s)
        {
            // Other states use their enum names, such as "Stopped" or "StartPending".
            return s == ServiceControllerStatus.Running ? "running" : s.ToString();
        }

        static void StopService(string name)
        {
            try
            {
                using (ServiceController c = new ServiceController(name))
                {
                    if (c.Status == ServiceControllerStatus.Stopped) return;
                    // A stop already in progress is only waited on. If the stop does not finish
                    // within 20 seconds, the timeout is not caught here.
                    if (c.Status != ServiceControllerStatus.StopPending) c.Stop();
                    c.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(20));
                }
            }
            catch (InvalidOperationException) { }
        }

        static void DeleteService(string name)
        {
            StopService(name);
            // sc delete on a missing service would exit nonzero and make Sc throw, so a missing
            // service returns early.
            if (ServiceStatus(name) == null) return;
            Sc("delete " + name);
            // sc delete can leave the service listed until open handles close. This polls up to 25
            // times at 200 ms, about 5 seconds, and then returns silently even if the service is
            // still present.
            for (int i = 0; i < 25 && ServiceStatus(name) != null; i++) System.Threading.Thread.Sleep(200);
        }

        // Files may still be held open for a moment after processes exit.
        static bool TryDeleteDir(string dir)
        {
            // Ten attempts with nine 300 ms pauses, about 2.7 seconds. The last failure is
            // swallowed, and the result then depends only on whether the folder is gone.
            for (int i = 0; i < 10; i++)
            {
                try { Directory.Delete(dir, true); return true; }
                catch (Exception) when (i < 9) { System.Threading.Thread.Sleep(300); }
                catch (Exception) { }
            }
            return !Directory.Exists(dir);
        }

        static bool SamePath(string a, string b)
        {
            // Comparison ignores case and trailing separators, so "C:\Program Files\ThinkBattery\"
            // matches "c:\program files\thinkbattery".
            return string.Equals(Path.GetFullPath(a).TrimEnd('\\'), Path.GetFullPath(b).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
        }

        static void CopyWithRetry(string from, string to)
        {
            // The filter allows eleven attempts and ten 300 ms pauses. The eleventh IOException
            // propagates, and any other exception type propagates on the first try.
            for (int i = 0; ; i++)
            {
                try { File.Copy(from, to, true); return; }
                catch (IOException) when (i < 10) { System.Threading.Thread.Sleep(300); }
            }
        }

        static void Sc(string args)
        {
            int code = Run("sc.exe", args, out _);
            if (code != 0)
                throw new InvalidOperationException(string.Format("sc {0} failed ({1}): {2}", args.Split(' ')[0], code, Native.WindowsError(code)));
        }

        static int Run(string exe, string args, out string output)
        {
            // sc.exe and schtasks.exe are resolved from the Windows system directory rather than
            // from the current folder or PATH.
            ProcessStartInfo st = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, exe), args);
            st.UseShellExecute = false;
            st.CreateNoWindow = true;
            st.RedirectStandardOutput = true;
            st.RedirectStandardError = true;
            using (Process p = Process.Start(st))
            {
                // Both streams are read to the end before WaitForExit, and the output is returned
                // with stdout first.
                output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
                p.WaitForExit();
                return p.ExitCode;
            }
        }
    }
}
