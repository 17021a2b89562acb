// Stand-in for the phone's MAUI platform: the main thread, handlers that let navigation finish,
// secure storage, browser, dialer and the phone's identity. No rendering: Phone shows screens as text.
using System.Collections.Concurrent;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.Communication;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Handlers;
using Microsoft.Maui.Storage;

namespace PhoneStandIn;

/// <summary>
/// The phone's main thread: one loop that runs queued work, with a SynchronizationContext that
/// posts back to it, so awaits in the app resume on the main thread.
/// </summary>
public sealed class MainThreadLoop : IDispatcher, IDispatcherProvider
{
    public static readonly MainThreadLoop Instance = new();
    private readonly BlockingCollection<Action> _queue = new();
    private readonly Thread _thread;
    private LoopContext? _context;

    private MainThreadLoop()
    {
        _thread = new Thread(Run) { IsBackground = true, Name = "main" };
        _thread.Start();
    }

    /// <summary>
    /// Where an exception that escapes the app's code is reported; the loop keeps running.
    /// </summary>
    public Action<Exception> Unhandled { get; set; } = ex => Console.WriteLine($"EXCEPTION {ex}");

    public bool IsDispatchRequired => Thread.CurrentThread != _thread;

    public bool Dispatch(Action action)
    {
        _queue.Add(action);
        return true;
    }

    public bool DispatchDelayed(TimeSpan delay, Action action)
    {
        _ = Task.Delay(delay).ContinueWith(_ => Dispatch(action));
        return true;
    }

    public IDispatcherTimer CreateTimer() => new LoopTimer(this);

    public IDispatcher? GetForCurrentThread() => this;

    /// <summary>
    /// Runs work on the main thread and waits for its result.
    /// </summary>
    public T Invoke<T>(Func<T> work)
    {
        if (!IsDispatchRequired)
        {
            return work();
        }

        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        Dispatch(() =>
        {
            try { done.SetResult(work()); }
            catch (Exception ex) { done.SetException(ex); }
        });
        return done.Task.GetAwaiter().GetResult();
    }

    public void Invoke(Action work) => Invoke(() => { work(); return true; });

    /// <summary>
    /// Gives the main thread a fresh context for a new app. What an earlier app's awaits post to
    /// the old one is dropped, so a closed app cannot reach the new one through Application.Current.
    /// </summary>
    public void Renew() => Invoke(() => SynchronizationContext.SetSynchronizationContext(_context = new LoopContext(this)));

    private void Run()
    {
        SynchronizationContext.SetSynchronizationContext(_context = new LoopContext(this));
        foreach (var action in _queue.GetConsumingEnumerable())
        {
            try { action(); }
            catch (Exception ex) { Unhandled(ex); }
        }
    }

    private sealed class LoopContext(MainThreadLoop loop) : SynchronizationContext
    {
        public override void Post(SendOrPostCallback callback, object? state) => loop.Dispatch(() =>
        {
            if (loop._context == this) callback(state);
        });

        public override void Send(SendOrPostCallback callback, object? state) => loop.Invoke(() => callback(state));

        public override SynchronizationContext CreateCopy() => this;
    }

    private sealed class LoopTimer(MainThreadLoop loop) : IDispatcherTimer
    {
        private Timer? _timer;

        public TimeSpan Interval { get; set; }
        public bool IsRepeating { get; set; } = true;
        public bool IsRunning => _timer != null;
        public event EventHandler? Tick;

        public void Start()
        {
            Stop();
            _timer = new Timer(_ => loop.Dispatch(OnTick), null, Interval, IsRepeating ? Interval : Timeout.InfiniteTimeSpan);
        }

        public void Stop()
        {
            _timer?.Dispose();
            _timer = null;
        }

        private void OnTick()
        {
            if (!IsRepeating) Stop();
            Tick?.Invoke(this, EventArgs.Empty);
        }
    }
}

/// <summary>
/// A handler with no platform view, enough for the application and the window to have a
/// MauiContext.
/// </summary>
public sealed class PlainElementHandler() : ElementHandler<IElement, object>(new PropertyMapper<IElement, PlainElementHandler>())
{
    protected override object CreatePlatformElement() => new();
}

/// <summary>
/// A page's handler: answers a NavigationPage's navigation request at once, as a platform does
/// once its transition ends.
/// </summary>
public sealed class PageHandler() : ViewHandler<IView, object>(new PropertyMapper<IView, PageHandler>(), Commands)
{
    private static readonly CommandMapper<IView, PageHandler> Commands = new()
    {
        ["RequestNavigation"] = (_, view, request) => ((IStackNavigation)view).NavigationFinished(((NavigationRequest)request!).NavigationStack)
    };

    protected override object CreatePlatformView() => new();
}

public sealed class MemorySecureStorage : ISecureStorage
{
    private readonly ConcurrentDictionary<string, string> _values = new();

    public Task<string?> GetAsync(string key) => Task.FromResult(_values.TryGetValue(key, out var value) ? value : null);

    public Task SetAsync(string key, string value)
    {
        _values[key] = value;
        return Task.CompletedTask;
    }

    public bool Remove(string key) => _values.TryRemove(key, out _);

    public void RemoveAll() => _values.Clear();
}

/// <summary>
/// The browser and the dialer: they print what the phone would open.
/// </summary>
public sealed class PrintingLauncher(Action<string> print) : ILauncher, IPhoneDialer
{
    public bool IsSupported => true;

    public Task<bool> CanOpenAsync(Uri uri) => Task.FromResult(true);

    public Task<bool> OpenAsync(Uri uri)
    {
        print($"OPEN {uri}");
        return Task.FromResult(true);
    }

    public Task<bool> OpenAsync(OpenFileRequest request)
    {
        print($"OPEN {request.File?.FullPath}");
        return Task.FromResult(true);
    }

    public Task<bool> TryOpenAsync(Uri uri) => OpenAsync(uri);

    public void Open(string number) => print($"DIAL {number}");
}

public sealed class AndroidPhoneInfo : IDeviceInfo
{
    public string Model => "Pixel";
    public string Manufacturer => "Google";
    public string Name => "Phone";
    public string VersionString => "14";
    public Version Version => new(14, 0);
    public DevicePlatform Platform => DevicePlatform.Android;
    public DeviceIdiom Idiom => DeviceIdiom.Phone;
    public DeviceType DeviceType => DeviceType.Physical;
}
