// Stand-in for the Xamarin.Forms platform that the Android head would give: the main thread (a
// single-threaded loop), the platform services, the device's screen and the system resources.
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace FormsHost;

/// <summary>
/// The app's main thread: work posted to it runs on whichever thread pumps it. Pumping ends once
/// nothing is queued and no HTTP request is under way for a short while.
/// </summary>
sealed class MainLoop : SynchronizationContext, IObserver<DiagnosticListener>, IObserver<KeyValuePair<string, object>>
{
    readonly BlockingCollection<(SendOrPostCallback callback, object state)> queue = new();
    readonly Action<string> print;
    int requestsUnderWay;

    public MainLoop(Action<string> print)
    {
        this.print = print;
        DiagnosticListener.AllListeners.Subscribe(this);
    }

    public override void Post(SendOrPostCallback d, object state) => queue.Add((d, state));

    public override void Send(SendOrPostCallback d, object state) => d(state);

    public void Pump(Action first, int quietMilliseconds = 200)
    {
        var previous = Current;
        SetSynchronizationContext(this);
        try
        {
            if (first != null)
                Post(_ => first(), null);
            var quiet = Stopwatch.StartNew();
            var limit = Stopwatch.StartNew();
            while (limit.Elapsed < TimeSpan.FromSeconds(60))
            {
                if (queue.TryTake(out var work, 10))
                {
                    try { work.callback(work.state); }
                    catch (Exception ex) { print("unhandled: " + ex.GetBaseException().Message); }
                    quiet.Restart();
                }
                else if (Volatile.Read(ref requestsUnderWay) > 0)
                    quiet.Restart();
                else if (quiet.ElapsedMilliseconds >= quietMilliseconds)
                    return;
            }
        }
        finally
        {
            SetSynchronizationContext(previous);
        }
    }

    void IObserver<DiagnosticListener>.OnNext(DiagnosticListener listener)
    {
        if (listener.Name == "HttpHandlerDiagnosticListener")
            listener.Subscribe(this, name => name.StartsWith("System.Net.Http.HttpRequestOut"));
    }

    void IObserver<KeyValuePair<string, object>>.OnNext(KeyValuePair<string, object> e)
    {
        if (e.Key.EndsWith(".Start"))
            Interlocked.Increment(ref requestsUnderWay);
        else if (e.Key.EndsWith(".Stop"))
            Interlocked.Decrement(ref requestsUnderWay);
    }

    void IObserver<DiagnosticListener>.OnCompleted() { }
    void IObserver<DiagnosticListener>.OnError(Exception error) { }
    void IObserver<KeyValuePair<string, object>>.OnCompleted() { }
    void IObserver<KeyValuePair<string, object>>.OnError(Exception error) { }
}

sealed class PlatformServices : IPlatformServices
{
    readonly MainLoop loop;
    public PlatformServices(MainLoop loop) => this.loop = loop;

    public bool IsInvokeRequired => SynchronizationContext.Current != loop;
    /// <summary>
    /// Always Light in this stub, whereas Xamarin.Forms on Android reports the device's light or
    /// dark setting.
    /// </summary>
    public OSAppTheme RequestedTheme => OSAppTheme.Light;
    public string RuntimePlatform => Device.Android;

    public void BeginInvokeOnMainThread(Action action) => loop.Post(_ => action(), null);
    public Ticker CreateTicker() => new StillTicker();
    public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();
    public string GetHash(string input) => GetMD5Hash(input);
    public string GetMD5Hash(string input) => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(input)));
    public Color GetNamedColor(string name) => Color.Default;

    public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => size switch
    {
        NamedSize.Micro => 10,
        NamedSize.Small => 14,
        NamedSize.Large => 22,
        _ => 17,
    };

    /// <summary>
    /// Every view measures 0 by 0 here; on Android Xamarin.Forms measures the view's native
    /// control.
    /// </summary>
    public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) => new(new Size(0, 0));
    public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => new HttpClient().GetStreamAsync(uri, cancellationToken);
    public IIsolatedStorageFile GetUserStoreForApplication() => new AppStore();
    public void OpenUriAction(Uri uri) => Xamarin.Essentials.Launcher.OpenAsync(uri.ToString());
    public void QuitApplication() => Environment.Exit(0);

    public void StartTimer(TimeSpan interval, Func<bool> callback)
    {
        Timer timer = null;
        timer = new Timer(_ => loop.Post(__ => { if (!callback()) timer.Dispose(); }, null), null, interval, interval);
    }

    /// <summary>Nothing is drawn, so animations never tick.</summary>
    sealed class StillTicker : Ticker
    {
        protected override void EnableTimer() { }
        protected override void DisableTimer() { }
    }
}

/// <summary>The app's own storage (Forms keeps its image cache there): a folder of the host.</summary>
sealed class AppStore : IIsolatedStorageFile
{
    static readonly string root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "forms-app-store")).FullName;
    static string Full(string path) => Path.Combine(root, path);

    public Task CreateDirectoryAsync(string path) => Task.FromResult(Directory.CreateDirectory(Full(path)));
    public Task<bool> GetDirectoryExistsAsync(string path) => Task.FromResult(Directory.Exists(Full(path)));
    public Task<bool> GetFileExistsAsync(string path) => Task.FromResult(File.Exists(Full(path)));
    public Task<DateTimeOffset> GetLastWriteTimeAsync(string path) => Task.FromResult(new DateTimeOffset(File.GetLastWriteTimeUtc(Full(path))));
    public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access) => Task.FromResult<Stream>(File.Open(Full(path), mode, access));
    public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access, FileShare share) => Task.FromResult<Stream>(File.Open(Full(path), mode, access, share));
}

sealed class PhoneScreen : DeviceInfo
{
    /// <summary>
    /// Fixed for one phone here, while Xamarin.Forms on Android reads these from the display; 1080
    /// / 2.625 ≈ 411 and 2340 / 2.625 ≈ 891.
    /// </summary>
    public override Size PixelScreenSize => new(1080, 2340);
    public override Size ScaledScreenSize => new(411, 891);
    public override double ScalingFactor => 2.625;
}

sealed class SystemResources : ISystemResourcesProvider
{
    public IResourceDictionary GetSystemResources() => new ResourceDictionary();
}
