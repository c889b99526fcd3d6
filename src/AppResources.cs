/*
 * Loads the app icon and logo from embedded manifest resources on first access and caches them in
 * static fields; a missing resource yields null and is looked up again on the next access.
 */
using System;
using System.Drawing;
using System.Reflection;

namespace ThinkBattery {
	static class AppResources {
		static Icon icon;
		static Image logo;
		public static Icon AppIcon => icon ?? (icon = Load<Icon>(s => new Icon(s), "ThinkBattery.icon.ico"));
		public static Image Logo => logo ?? (logo = Load<Image>(Image.FromStream, "ThinkBattery.icon.png"));

		static T Load<T>(Func<System.IO.Stream, T> make, string name) where T : class {
			var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name);
			return stream == null ? null : make(stream);
		}
	}
}
