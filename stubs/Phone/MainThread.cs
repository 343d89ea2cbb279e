using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace Melderio.Phone
{
	/// <summary>
	/// The phone's UI thread: one thread runs posted work, timer ticks and the continuations of awaits
	/// begun on it, in order, as Android's main looper does. It also serves Forms as its platform.
	/// </summary>
	public class MainThread : SynchronizationContext, IPlatformServices
	{
		readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
		readonly Thread thread;
		readonly Stopwatch sinceWork = Stopwatch.StartNew();
		volatile bool running;
		bool tick;

		/// <summary>Runs after each piece of work, on this thread (the screen keeps its pages in step).</summary>
		public Action AfterWork;
		public Action<string> Print;

		public MainThread()
		{
			thread = new Thread(() => {
				SetSynchronizationContext(this);
				foreach (var work in queue.GetConsumingEnumerable()) {
					running = true;
					try {
						work();
						AfterWork?.Invoke();
					} catch (Exception e) {
						Print?.Invoke($"[unhandled exception on the main thread] {e}");
					}
					running = false;
					if (!tick) {
						sinceWork.Restart();
					}
					tick = false;
				}
			}) { IsBackground = true, Name = "main" };
			thread.Start();
		}

		public override void Post(SendOrPostCallback d, object state) => queue.Add(() => d(state));

		public override void Send(SendOrPostCallback d, object state) => Invoke(() => d(state));

		/// <summary>Runs the function on this thread and waits for it.</summary>
		public T Invoke<T>(Func<T> f)
		{
			if (!IsInvokeRequired) {
				return f();
			}
			var done = new TaskCompletionSource<T>();
			queue.Add(() => {
				try {
					done.SetResult(f());
				} catch (Exception e) {
					done.SetException(e);
				}
			});
			return done.Task.GetAwaiter().GetResult();
		}

		public void Invoke(Action a) => Invoke(() => { a(); return 0; });

		/// <summary>
		/// Waits until nothing has run here for a short while (at most for the given time). Timer
		/// ticks do not count: a page's quick timer (an animation) would never let it be idle.
		/// </summary>
		public void WaitIdle(int maxMs = 5000)
		{
			var waited = Stopwatch.StartNew();
			while (waited.ElapsedMilliseconds < maxMs && (running || queue.Count > 0 || sinceWork.ElapsedMilliseconds < 400)) {
				Thread.Sleep(20);
			}
		}

		public bool IsInvokeRequired => Thread.CurrentThread != thread;

		public string RuntimePlatform => Device.Android;

		public OSAppTheme RequestedTheme => OSAppTheme.Light;

		public void BeginInvokeOnMainThread(Action action) => queue.Add(action);

		public void StartTimer(TimeSpan interval, Func<bool> callback)
		{
			Post(async _ => {
				do {
					await Task.Delay(interval);
					tick = true;
				} while (callback());
			}, null);
		}

		public Ticker CreateTicker() => new NoAnimations();

		public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();

		public string GetHash(string input) => GetMD5Hash(input);

		public string GetMD5Hash(string input) => string.Concat(MD5.HashData(Encoding.UTF8.GetBytes(input)).Select(b => b.ToString("x2")));

		/// <summary>Android's sizes in dp (Forms' Android platform).</summary>
		public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
		{
			switch (size) {
				case NamedSize.Micro: return 10;
				case NamedSize.Small: return 14;
				case NamedSize.Medium: return 17;
				case NamedSize.Large: return 22;
				case NamedSize.Body: return 16;
				case NamedSize.Caption: return 12;
				case NamedSize.Title: return 24;
				case NamedSize.Subtitle: return 16;
				default: return 14;
			}
		}

		public Color GetNamedColor(string name) => Color.Default;

		/// <summary>Nothing loads images here.</summary>
		public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => throw new NotSupportedException();

		public IIsolatedStorageFile GetUserStoreForApplication() => new IsolatedStorage();

		public void OpenUriAction(Uri uri) => Print?.Invoke($"[browser] {uri}");

		public void QuitApplication() => Print?.Invoke("[app closed]");

		public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) => new SizeRequest(new Size(100, 20));

		/// <summary>No screen draws here: animations finish at once, as with Android's animations off.</summary>
		class NoAnimations : Ticker
		{
			public override bool SystemEnabled => false;
			protected override void EnableTimer() { }
			protected override void DisableTimer() { }
		}
	}

	/// <summary>The app's isolated storage (Forms keeps its image cache there): a folder in its files folder.</summary>
	class IsolatedStorage : IIsolatedStorageFile
	{
		readonly string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), ".isolated");

		string Full(string path) => Path.Combine(root, path);
		public Task CreateDirectoryAsync(string path) => Task.FromResult(Directory.CreateDirectory(Full(path)));
		public Task<bool> GetDirectoryExistsAsync(string path) => Task.FromResult(Directory.Exists(Full(path)));
		public Task<bool> GetFileExistsAsync(string path) => Task.FromResult(File.Exists(Full(path)));
		public Task<DateTimeOffset> GetLastWriteTimeAsync(string path) => Task.FromResult(new DateTimeOffset(File.GetLastWriteTimeUtc(Full(path))));
		public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access) => Task.FromResult<Stream>(File.Open(Full(path), mode, access));
		public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access, FileShare share) => Task.FromResult<Stream>(File.Open(Full(path), mode, access, share));
	}

	/// <summary>A phone screen's size (a common 360 x 640 dp, 3x).</summary>
	class PhoneInfo : DeviceInfo
	{
		public override Size PixelScreenSize => new Size(1080, 1920);
		public override Size ScaledScreenSize => new Size(360, 640);
		public override double ScalingFactor => 3;
	}

	class SystemResources : ISystemResourcesProvider
	{
		public IResourceDictionary GetSystemResources() => new ResourceDictionary();
	}
}
