// Stands in for the phone's platform under Xamarin.Forms: one UI thread with its queue and timers
// (the Android looper), the platform services, the screen metrics and the system resources.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace LordeTor.Stubs.Phone;

/// <summary>
/// The UI thread, one per process: runs posted work in order, then due timers, then Idle (the
/// renderer's lifecycle step) once the queue has emptied.
/// </summary>
public static class Ui
{
    sealed record Timer(long Due, TimeSpan Every, Func<bool> Tick, int Generation);

    static readonly object Gate = new object();
    static readonly Queue<Action> Queue = new Queue<Action>();
    static readonly List<Timer> Timers = new List<Timer>();
    static readonly Stopwatch Clock = Stopwatch.StartNew();
    static Thread thread;
    static bool busy, dirty;
    static int generation, background;
    static long lastActivity;

    public static Action Idle { get; set; }

    /// <summary>Told of each exception that escaped the app's work.</summary>
    public static Action<Exception> Crashed { get; set; }

    public static bool IsUiThread => Thread.CurrentThread == thread;

    static long Now => Clock.ElapsedMilliseconds;

    public static void EnsureStarted()
    {
        lock (Gate)
        {
            if (thread != null)
                return;
            thread = new Thread(Loop) { IsBackground = true, Name = "UI thread" };
            thread.Start();
            DiagnosticListener.AllListeners.Subscribe(new HttpWatch());
        }
    }

    static void Change(Action change, bool activity = true)
    {
        lock (Gate)
        {
            change();
            if (activity)
                lastActivity = Now;
            Monitor.PulseAll(Gate);
        }
    }

    public static void Post(Action action) => Change(() => Queue.Enqueue(action));

    public static void StartTimer(TimeSpan every, Func<bool> tick) => Change(() => Timers.Add(new Timer(Now + (long)every.TotalMilliseconds, every, tick, generation)));

    /// <summary>Drops every timer started so far (a new app starts with none).</summary>
    public static void ClearTimers() => Change(() =>
    {
        generation++;
        Timers.Clear();
    });

    /// <summary>Background work (a device's thread, an HTTP call) starts (+1) or ends (-1).</summary>
    public static void Background(int change) => Change(() => background += change);

    /// <summary>Runs the function on the UI thread and returns its result, or rethrows its exception.</summary>
    public static T Invoke<T>(Func<T> function)
    {
        if (IsUiThread)
            return function();
        T result = default;
        Exception error = null;
        using var done = new ManualResetEventSlim();
        Post(() =>
        {
            try
            {
                result = function();
            }
            catch (Exception ex)
            {
                error = ex;
            }
            done.Set();
        });
        if (!done.Wait(TimeSpan.FromSeconds(30)))
            throw new TimeoutException("The UI thread did not answer within 30 s (blocked?)");
        if (error != null)
            ExceptionDispatchInfo.Capture(error).Throw();
        return result;
    }

    public static void Invoke(Action action) => Invoke(() =>
    {
        action();
        return 0;
    });

    /// <summary>
    /// Waits until the UI queue is empty, no timer is due, no background work or HTTP call runs
    /// and nothing was posted nor ran on the thread pool for quietMs; false after maxMs.
    /// </summary>
    public static bool Settle(int quietMs, int maxMs)
    {
        var start = Now;
        while (Now - start < maxMs)
        {
            if (ThreadPool.PendingWorkItemCount > 0)
                Change(() => { });
            lock (Gate)
            {
                if (Queue.Count == 0 && !busy && !dirty && background == 0 && HttpWatch.InFlight == 0
                    && Now - lastActivity >= quietMs && !Timers.Any(t => t.Due <= Now))
                    return true;
            }
            Thread.Sleep(10);
        }
        return false;
    }

    static void Loop()
    {
        SynchronizationContext.SetSynchronizationContext(new UiContext());
        while (true)
        {
            Action next;
            var idle = false;
            lock (Gate)
            {
                var timer = Timers.FirstOrDefault(t => t.Due <= Now);
                if (Queue.Count > 0)
                    next = Queue.Dequeue();
                else if (timer != null)
                {
                    Timers.Remove(timer);
                    next = () => RunTimer(timer);
                }
                else if (dirty)
                {
                    idle = true;
                    dirty = false;
                    next = Idle ?? (() => { });
                }
                else
                {
                    Monitor.Wait(Gate, (int)Math.Clamp(Timers.Count == 0 ? 100 : Timers.Min(t => t.Due) - Now, 1, 100));
                    continue;
                }
                busy = true;
            }
            try
            {
                next();
            }
            catch (Exception ex)
            {
                Crashed?.Invoke(ex);
            }
            lock (Gate)
            {
                busy = false;
                dirty |= !idle;
            }
        }
    }

    static void RunTimer(Timer timer)
    {
        if (timer.Generation == generation && timer.Tick())
            Change(() => Timers.Add(timer with { Due = Now + (long)timer.Every.TotalMilliseconds }), false);
    }

    sealed class UiContext : SynchronizationContext
    {
        public override void Post(SendOrPostCallback d, object state) => Ui.Post(() => d(state));

        public override void Send(SendOrPostCallback d, object state) => Invoke(() => d(state));

        public override SynchronizationContext CreateCopy() => this;
    }
}

/// <summary>Counts the HTTP requests in flight (the app's calls to the server).</summary>
sealed class HttpWatch : IObserver<DiagnosticListener>, IObserver<KeyValuePair<string, object>>
{
    static int inFlight;

    public static int InFlight => Volatile.Read(ref inFlight);

    public void OnNext(DiagnosticListener listener)
    {
        if (listener.Name == "HttpHandlerDiagnosticListener")
            listener.Subscribe(this);
    }

    public void OnNext(KeyValuePair<string, object> e)
    {
        if (e.Key == "System.Net.Http.HttpRequestOut.Start")
            Interlocked.Increment(ref inFlight);
        else if (e.Key == "System.Net.Http.HttpRequestOut.Stop")
            Interlocked.Decrement(ref inFlight);
        Ui.Background(0);
    }

    public void OnCompleted()
    {
    }

    public void OnError(Exception error)
    {
    }
}

/// <summary>The platform services an Android head gives Xamarin.Forms.</summary>
sealed class PlatformServices : IPlatformServices
{
    static readonly HttpClient Client = new HttpClient();

    public bool IsInvokeRequired => !Ui.IsUiThread;

    public string RuntimePlatform => Device.Android;

    public OSAppTheme RequestedTheme => OSAppTheme.Light;

    public void BeginInvokeOnMainThread(Action action) => Ui.Post(action);

    public void StartTimer(TimeSpan interval, Func<bool> callback) => Ui.StartTimer(interval, callback);

    public Ticker CreateTicker() => new UiTicker();

    public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();

    public string GetHash(string input) => GetMD5Hash(input);

    public string GetMD5Hash(string input) => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(input))).ToLowerInvariant();

    // Android's sizes in sp, in NamedSize order: Default, Micro, Small, Medium, Large, Body, Header, Title, Subtitle, Caption.
    public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => new double[] { 14, 10, 14, 17, 22, 16, 96, 24, 16, 12 }[(int)size];

    public Color GetNamedColor(string name) => Color.Default;

    public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) => new SizeRequest(new Size(100, 40));

    public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => Client.GetStreamAsync(uri, cancellationToken);

    public IIsolatedStorageFile GetUserStoreForApplication() => throw new NotSupportedException("The phone stand-in has no isolated storage");

    public void OpenUriAction(Uri uri) => Console.Error.WriteLine("phone: opens " + uri);

    public void QuitApplication() => Console.Error.WriteLine("phone: the app asked to quit");
}

/// <summary>Animation ticks every 16 ms on the UI thread while Forms animates.</summary>
sealed class UiTicker : Ticker
{
    int run;

    protected override void EnableTimer()
    {
        var mine = ++run;
        Ui.StartTimer(TimeSpan.FromMilliseconds(16), () =>
        {
            if (run == mine)
                SendSignals();
            return run == mine;
        });
    }

    protected override void DisableTimer() => run++;
}

/// <summary>A 360x640 dp phone at 3x, upright.</summary>
sealed class PhoneInfo : DeviceInfo
{
    public PhoneInfo() => CurrentOrientation = DeviceOrientation.Portrait;

    public override Size PixelScreenSize => new Size(1080, 1920);

    public override Size ScaledScreenSize => new Size(360, 640);

    public override double ScalingFactor => 3;
}

sealed class SystemResources : ISystemResourcesProvider
{
    public IResourceDictionary GetSystemResources() => new ResourceDictionary();
}
