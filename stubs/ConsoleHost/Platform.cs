// Stand-in for the Xamarin.Forms platform (the Android or iOS head, which can't be built here):
// it creates the App on a main thread of its own and runs the queued UI actions there, one at a time.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using XamarinDistributedDB;

namespace ConsoleHost
{
    public class Platform : IPlatformServices, ISystemResourcesProvider
    {
        private static Platform instance;
        private readonly BlockingCollection<Action> mainThreadActions = new BlockingCollection<Action>();
        private readonly Thread mainThread;

        private Platform()
        {
            mainThread = new Thread(() =>
            {
                foreach (Action action in mainThreadActions.GetConsumingEnumerable())
                    action();
            });
            mainThread.IsBackground = true;
            mainThread.Start();
        }

        // Points the app at the server, creates its data folder, then creates and starts the App on the
        // main thread; shown runs there right after, before any queued UI action.
        public static App Start(string serverUrl, Action<App> shown)
        {
            Connection.ServerUrl = serverUrl;
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create);
            if (instance == null)
            {
                Device.PlatformServices = instance = new Platform();
                DependencyService.RegisterSingleton<ISystemResourcesProvider>(instance);
            }
            TaskCompletionSource<App> started = new TaskCompletionSource<App>();
            Device.BeginInvokeOnMainThread(() =>
            {
                App app = new App();
                app.SendStart();
                shown(app);
                started.SetResult(app);
            });
            return started.Task.Result;
        }

        public bool IsInvokeRequired => Thread.CurrentThread != mainThread;
        public string RuntimePlatform => "Console";
        public OSAppTheme RequestedTheme => OSAppTheme.Unspecified;
        public void BeginInvokeOnMainThread(Action action) => mainThreadActions.Add(action);
        public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();
        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => 14;
        public Color GetNamedColor(string name) => Color.Default;
        public IResourceDictionary GetSystemResources() => new ResourceDictionary();
        public Ticker CreateTicker() => throw new NotSupportedException();
        public string GetHash(string input) => throw new NotSupportedException();
        public string GetMD5Hash(string input) => throw new NotSupportedException();
        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) => throw new NotSupportedException();
        public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => throw new NotSupportedException();
        public IIsolatedStorageFile GetUserStoreForApplication() => throw new NotSupportedException();
        public void OpenUriAction(Uri uri) => throw new NotSupportedException();
        public void StartTimer(TimeSpan interval, Func<bool> callback) => throw new NotSupportedException();
        public void QuitApplication() => throw new NotSupportedException();
    }
}
