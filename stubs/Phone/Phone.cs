using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Acr.UserDialogs;
using Plugin.Media;
using Plugin.Share;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace Melderio.Phone
{
	/// <summary>
	/// The Android host's part (MainActivity, WatcherService, the renderers' dialogs): starts App on
	/// its main thread and works it through typed commands.
	/// </summary>
	public class Phone : IDisposable
	{
		public readonly MainThread Main = new MainThread();
		public App App;
		readonly WifiConfig wifi = new WifiConfig();
		public Screen Screen;

		readonly Action<string> print;
		readonly object printLock = new object();
		readonly Queue<(string text, Action<string> answer)> questions = new Queue<(string, Action<string>)>();
		volatile bool inCommand;
		CancellationTokenSource watcher;

		Phone(Action<string> print)
		{
			this.print = print;
		}

		public void Print(string text)
		{
			lock (printLock) {
				print(text.TrimEnd('\n'));
			}
		}

		/// <summary>
		/// Starts the app as MainActivity.OnCreate does, with a notification's type and id (or none).
		/// The cloud is MELDERIO_CLOUD; the app's data folder is MELDERIO_DATA.
		/// </summary>
		public static Phone Start(string type = null, string id = null, Action<string> print = null)
		{
			var phone = new Phone(print ?? Console.WriteLine);
			phone.Main.Print = phone.Print;
			Device.PlatformServices = phone.Main;
			Device.Info = new PhoneInfo();
			Device.SetIdiom(TargetIdiom.Phone);
			DependencyService.Register<ISystemResourcesProvider, SystemResources>();
			DependencyService.RegisterSingleton<IWifiConfig>(phone.wifi);
			DependencyService.RegisterSingleton<ILocalNotifier>(new LocalNotifier(phone));
			DependencyService.RegisterSingleton<IPackage>(new Package());
			DependencyService.RegisterSingleton<IBluetoothPlatform>(new BluetoothPlatform());
			UserDialogs.Instance = new Dialogs(phone);
			CrossMedia.Current = new Media(phone);
			CrossShare.Current = new ShareSheet(phone);
			MelderioCloud.CloudHost = Environment.GetEnvironmentVariable("MELDERIO_CLOUD") ?? MelderioCloud.CloudHost;
			FacebookAuthenticationHelper.GraphHost = Environment.GetEnvironmentVariable("MELDERIO_SIGNIN") ?? FacebookAuthenticationHelper.GraphHost;
			MelderioDevice.HostingIP = "127.0.0.2";
			// Android gives the app its own files folder (SpecialFolder.Personal, where the firmware is
			// kept): here it is the data folder's Documents, which .NET names Personal under HOME.
			var data = Environment.GetEnvironmentVariable("MELDERIO_DATA") ?? System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Melderio");
			System.IO.Directory.CreateDirectory(System.IO.Path.Combine(data, "Documents"));
			Environment.SetEnvironmentVariable("HOME", data);

			phone.Main.Invoke(() => {
				Log.WriteLine(string.Format("OnCreate type {0} id {1}", type, id));
				phone.App = new App(type, id);
				Application.Current = phone.App;
				phone.Screen = new Screen(phone.App);
				phone.Main.AfterWork = phone.Screen.Sync;
				MessagingCenter.Subscribe<App>(phone, App.START_MESSAGE, app => phone.StartWatcher());
				MessagingCenter.Subscribe<App>(phone, App.STOP_MESSAGE, app => phone.StopWatcher());
				MessagingCenter.Subscribe<Page, AlertArguments>(phone, "Xamarin.SendAlert", (page, a) =>
					phone.Ask($"[alert] {a.Title}: {a.Message}  {Choices(a.Accept, a.Cancel)}",
						line => a.SetResult(a.Accept != null && Choose(line, a.Accept, a.Cancel) == a.Accept)));
				MessagingCenter.Subscribe<Page, ActionSheetArguments>(phone, "Xamarin.ShowActionSheet", (page, a) => {
					var choices = a.Buttons.Append(a.Destruction).Append(a.Cancel).ToArray();
					phone.Ask($"[choose] {a.Title}  {Choices(choices)}", line => a.SetResult(Choose(line, choices)));
				});
				phone.App.SendStart();
				phone.Screen.Sync();
			});
			phone.StartWatcher();
			// RegistrationIntentService: this install's push token, made once and kept in the data
			// folder, goes to App.DeviceToken, which subscribes the user to it.
			var tokenFile = System.IO.Path.Combine(data, "push-token");
			if (!System.IO.File.Exists(tokenFile)) {
				System.IO.File.WriteAllText(tokenFile, Guid.NewGuid().ToString("N"));
			}
			var token = System.IO.File.ReadAllText(tokenFile);
			phone.Main.BeginInvokeOnMainThread(() => phone.App.DeviceToken = token);
			return phone;
		}

		/// <summary>WatcherService: while sessions are active, App.UpdateActiveSessions once a minute.</summary>
		void StartWatcher()
		{
			if (watcher != null) {
				return;
			}
			var cts = watcher = new CancellationTokenSource();
			Task.Run(async () => {
				while (!cts.IsCancellationRequested) {
					await App.UpdateActiveSessions();
					if (App.ActiveSessions.Count <= 0) {
						Log.WriteLine("[WatcherService] No active sessions, stopping service");
						StopWatcher();
					}
					await Task.Delay(60 * 1000);
				}
			});
		}

		void StopWatcher()
		{
			watcher?.Cancel();
			watcher = null;
		}

		static string Choices(params string[] choices) => string.Join("  ", choices.Where(c => c != null).Select((c, i) => $"({i + 1}) {c}"));

		/// <summary>The choice a line names, by number or text; null when it names none.</summary>
		static string Choose(string line, params string[] choices)
		{
			choices = choices.Where(c => c != null).ToArray();
			return int.TryParse(line, out int n) && n > 0 && n <= choices.Length ? choices[n - 1]
				: choices.FirstOrDefault(c => string.Equals(c, line, StringComparison.OrdinalIgnoreCase));
		}

		/// <summary>A dialog: shown now (or with the next screen), answered by the next line typed.</summary>
		public void Ask(string text, Action<string> answer)
		{
			lock (questions) {
				questions.Enqueue((text, answer));
			}
			if (!inCommand) {
				Print(text);
			}
		}

		public Task<string> Ask(string text)
		{
			var answer = new TaskCompletionSource<string>();
			Ask(text, line => answer.SetResult(line));
			return answer.Task;
		}

		/// <summary>Runs one typed line (a command, or the answer to the dialog shown) and returns the screen after it.</summary>
		public string Do(string line)
		{
			inCommand = true;
			line = line?.Trim();
			(string text, Action<string> answer) question = default;
			lock (questions) {
				if (questions.Count > 0 && line != null) {
					question = questions.Dequeue();
				}
			}
			string note = null;
			if (question.answer != null) {
				Main.Invoke(() => question.answer(line));
			} else if (line != null) {
				try {
					note = Command(line);
				} catch (Exception e) {
					note = $"(failed: {e})";
				}
			}
			Main.WaitIdle();
			var screen = Main.Invoke(() => Screen.Print());
			lock (questions) {
				screen += string.Concat(questions.Select(q => q.text + "\n"));
				inCommand = false;
			}
			screen = (note == null ? "" : note + "\n") + screen;
			Print(screen);
			return screen;
		}

		/// <summary>The screen as it is now, once the main thread is idle; a dialog shown stays unanswered.</summary>
		public string Show() => Do(null);

		string Command(string line)
		{
			var words = line.Split(' ', 2);
			var rest = words.Length > 1 ? words[1].Trim() : "";
			switch (words[0]) {
				case "":
					return null;
				case "back":
					return Main.Invoke(() => Screen.Back()) ? null : "(back on the first page: Android would close the app)";
				case "wait":
					Thread.Sleep(TimeSpan.FromSeconds(double.Parse(rest)));
					return null;
				case "sleep":
					Main.Invoke(() => App.SendSleep());
					return null;
				case "resume":
					Main.Invoke(() => App.SendResume());
					return null;
				case "tap":
				case "pull":
					return OnItem(rest, item => words[0] == "pull" ? Screen.Pull(item) : item.Target is FacebookLoginButton || item.Target is GoogleLoginButton ? SignIn((Button)item.Target) : Screen.Tap(item));
				case "doubletap":
					return OnItem(rest, Screen.DoubleTap);
				case "scroll":
					return rest == "" ? Main.Invoke(() => Screen.Scroll(null)) : OnItem(rest, Screen.Scroll);
			}
			string n = rest, value = "";
			if (rest.StartsWith("\"") && rest.IndexOf('"', 1) > 0) {
				n = rest.Substring(1, rest.IndexOf('"', 1) - 1);
				value = rest.Substring(n.Length + 2).Trim();
			} else if (rest.Contains(' ')) {
				n = rest.Substring(0, rest.IndexOf(' '));
				value = rest.Substring(n.Length + 1);
			}
			switch (words[0]) {
				case "type":
					return OnItem(n, item => Screen.Type(item, value));
				case "set":
					return OnItem(n, item => Screen.Set(item, value));
				case "draw":
					return OnItem(n, item => Screen.Draw(item, value));
			}
			return "(commands: tap N, type N TEXT, set N VALUE, back, wait SECONDS, pull N, doubletap N, scroll [N], draw N FILE, sleep, resume, quit)";
		}

		/// <summary>
		/// The sign-in renderers' part (FacebookLoginButtonRenderer, GoogleSignInPageRenderer): the
		/// account chooser asks for the account, the sign-in stand-in (FacebookAuthenticationHelper.GraphHost)
		/// gives its token, and the token goes to the shared code as the renderer hands it on.
		/// </summary>
		string SignIn(Button button)
		{
			var google = button is GoogleLoginButton;
			Ask($"[{(google ? "google" : "facebook")}] the account's email and name, e.g. ann@example.org Ann Lee (empty: cancel)", line => {
				var account = line.Split(' ', 2);
				var (email, name) = (account[0], account.ElementAtOrDefault(1));
				Element page = button;
				while (!(page is Page)) {
					page = page.Parent;
				}
				if (line == "") {
					if (google) {
						((Page)page).DisplayAlert(AppResources.Error, AppResources.CouldNotLogin, AppResources.Cancel);
					}
					return;
				}
				Task.Run(async () => {
					var form = new FormUrlEncodedContent(new Dictionary<string, string> { ["email"] = email, ["name"] = name });
					var token = await (await new HttpClient().PostAsync(FacebookAuthenticationHelper.GraphHost + "/token", form)).Content.ReadAsStringAsync();
					var photo = $"{FacebookAuthenticationHelper.GraphHost}/v2.7/me/picture?access_token={token}";
					Device.BeginInvokeOnMainThread(() => {
						if (!google) {
							App.PostSuccessFacebookAction?.Invoke(token);
						} else if (((GoogleSignInPage)page).Signup) {
							AuthenticationHelper.Signup(email, name, photo, token);
						} else {
							AuthenticationHelper.Login(email, name, photo, token);
						}
					});
				});
			});
			return null;
		}

		string OnItem(string n, Func<Screen.Item, string> action)
		{
			return Main.Invoke(() => {
				var item = Screen.Find(n);
				return item == null ? $"(no element \"{n}\" on the screen)" : action(item);
			});
		}

		public void Dispose()
		{
			// The app's start looks its user up in the background and starts the Wi-Fi after it: let
			// it get that far, so its user does not land in the app started next in this process.
			wifi.Started.Wait(10000);
			StopWatcher();
			Main.Invoke(() => App.SendSleep());
			MessagingCenter.Unsubscribe<App>(this, App.START_MESSAGE);
			MessagingCenter.Unsubscribe<App>(this, App.STOP_MESSAGE);
			MessagingCenter.Unsubscribe<Page, AlertArguments>(this, "Xamarin.SendAlert");
			MessagingCenter.Unsubscribe<Page, ActionSheetArguments>(this, "Xamarin.ShowActionSheet");
		}
	}
}
