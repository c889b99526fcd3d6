using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

// The device folder and the registry are process-wide, so tests take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ThinkBattery.Tests {
	/// <summary>
	/// A copy of the stand-in's sample devices (stubs/devices) for one test, and a registry of the
	/// tests' own (Mono keeps HKLM in files under MONO_REGISTRY_PATH), so no test touches the
	/// checkout or the machine's settings.
	/// </summary>
	sealed class Host : IDisposable {
		public readonly string Folder = Path.Combine(Path.GetTempPath(), "thinkbattery-" + Guid.NewGuid().ToString("N"));
		static Host() {
			Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Path.GetTempPath(), "thinkbattery-tests-registry"));
		}
		public Host() {
			Directory.CreateDirectory(Folder);
			foreach (var file in Directory.GetFiles(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "devices")))
				File.Copy(file, Path.Combine(Folder, Path.GetFileName(file)));
			Environment.SetEnvironmentVariable("THINKBATTERY_DEVICES", Folder);
		}
		public string this[string device] {
			get => File.ReadAllText(Path.Combine(Folder, device)).Trim();
			set => File.WriteAllText(Path.Combine(Folder, device), value);
		}
		public uint Energy => Convert.ToUInt32(this["EnergyDrv"], 16);
		public void Dispose() {
			Config.Delete();
			Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\ThinkGood", false);
			Directory.Delete(Folder, true);
		}

		/// <summary>
		/// Waits up to 10 seconds for what another thread or process does.
		/// </summary>
		public static void Until(Func<bool> condition) {
			for (var i = 0; i < 100 && !condition(); i++) Thread.Sleep(100);
			Assert.True(condition());
		}
		/// <summary>
		/// Starts the program as Program.Main does, on a thread of its own, and looks at its main
		/// window on that window's thread.
		/// </summary>
		public static void Window(Action<MainForm> look) {
			Exception failure = null;
			var ui = new Thread(() => {
				try { typeof(MainForm).Assembly.EntryPoint.Invoke(null, new object[] { new string[0] }); } catch (Exception ex) { failure = ex; }
			});
			ui.SetApartmentState(ApartmentState.STA);
			ui.Start();
			MainForm form = null;
			Until(() => failure != null || (form = Application.OpenForms.OfType<MainForm>().FirstOrDefault()) != null && form.Visible);
			Assert.Null(failure);
			try { form.Invoke(new Action(() => look(form))); }
			finally { form.Invoke(new Action(form.Close)); ui.Join(); }
		}
		public static IEnumerable<Control> Controls(Control parent) =>
			parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(Controls(c)));
	}
}
