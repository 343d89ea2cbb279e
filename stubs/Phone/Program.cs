// Stands in for the Android phone that hosts the app (Melderio/src/Droid: MainActivity,
// WatcherService and the platform services), so the app's own code runs here. A plain stand-in for a
// phone screen, not a framework: after start and after each command it prints the page on top with
// its elements numbered, and dialogs, notifications and the share sheet as text.
//
// Usage: Phone [type id]   (type and id as a notification's intent extras give them)
// Environment: MELDERIO_CLOUD (the cloud, e.g. http://127.0.0.1:5080), MELDERIO_SIGNIN (the
// Facebook and Google sign-in stand-in, stubs/SignIn), MELDERIO_RADIO (the thermometer stand-ins'
// radio endpoints), MELDERIO_DATA (the app's data folder).
// Commands, one a line (N is an element's number or its text; quote a text with spaces when a
// value follows): tap N, type N TEXT, set N VALUE, back, wait SECONDS, pull N, doubletap N,
// scroll [N] (the scroll view around N, or the page's, to its end), draw N FILE, sleep, resume,
// quit. While a dialog is shown, the next line is its answer (tapping Facebook or Google asks for
// the account's email and name). End of input = quit.
using System;

namespace Melderio.Phone
{
	static class Program
	{
		static void Main(string[] args)
		{
			var phone = Phone.Start(args.Length > 0 ? args[0] : null, args.Length > 1 ? args[1] : null);
			phone.Show();
			string line;
			while ((line = Console.ReadLine()) != null && line.Trim() != "quit") {
				phone.Do(line);
			}
			phone.Dispose();
		}
	}
}
