// Stands in for the phone's platform under Xamarin.Forms: one UI thread with its message queue and
// timers (the Android looper), the platform services, the screen metrics and system resources.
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

namespace LordeTor.Stubs.Phone
{
    /// <summary>
    /// The UI thread: runs posted work in order, then due timers, then the idle hook (the screen's
    /// lifecycle step) once the queue is empty. One per process, reused by every Phone.
    /// </summary>
    public static class Ui
    {
        sealed class Timer
        {
            public long Due;
            public TimeSpan Interval;
            public Func<bool> Callback;
            public int Generation;
        }

        static readonly object Gate = new object();
        static readonly Queue<Action> Queue = new Queue<Action>();
        static readonly List<Timer> Timers = new List<Timer>();
        static readonly Stopwatch Clock = Stopwatch.StartNew();
        static Thread thread;
        static bool busy, dirty;
        static int generation;
        static long lastActivity;
        static int devicesBusy;

        /// <summary>Runs on the UI thread whenever the queue has emptied after some work.</summary>
        public static Action Idle { get; set; }

        /// <summary>Called with each exception that escaped work on the UI thread.</summary>
        public static Action<Exception> Crashed { get; set; }

        public static bool IsUiThread => Thread.CurrentThread == thread;

        public static void EnsureStarted()
        {
            lock (Gate)
            {
                if (thread != null)
                {
                    return;
                }
                thread = new Thread(Loop) { IsBackground = true, Name = "UI thread" };
                thread.Start();
            }
            HttpWatch.Start();
        }

        public static void Post(Action action)
        {
            lock (Gate)
            {
                Queue.Enqueue(action);
                lastActivity = Clock.ElapsedMilliseconds;
                Monitor.PulseAll(Gate);
            }
        }

        public static void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            lock (Gate)
            {
                Timers.Add(new Timer { Due = Clock.ElapsedMilliseconds + (long)interval.TotalMilliseconds, Interval = interval, Callback = callback, Generation = generation });
                Monitor.PulseAll(Gate);
            }
        }

        /// <summary>Drops every timer started so far (a new app starts with none).</summary>
        public static void ClearTimers()
        {
            lock (Gate)
            {
                generation++;
                Timers.Clear();
            }
        }

        /// <summary>Marks background work (a device's thread, an HTTP call) as running or done.</summary>
        public static void DeviceBusy(bool start)
        {
            lock (Gate)
            {
                devicesBusy += start ? 1 : -1;
                lastActivity = Clock.ElapsedMilliseconds;
            }
        }

        public static void Touch()
        {
            lock (Gate)
            {
                lastActivity = Clock.ElapsedMilliseconds;
            }
        }

        /// <summary>Runs the function on the UI thread and returns its result (or rethrows).</summary>
        public static T Invoke<T>(Func<T> function, int timeoutSeconds = 30)
        {
            if (IsUiThread)
            {
                return function();
            }
            T result = default;
            ExceptionDispatchInfo error = null;
            using var done = new ManualResetEventSlim();
            Post(() =>
            {
                try
                {
                    result = function();
                }
                catch (Exception ex)
                {
                    error = ExceptionDispatchInfo.Capture(ex);
                }
                finally
                {
                    done.Set();
                }
            });
            if (!done.Wait(TimeSpan.FromSeconds(timeoutSeconds)))
            {
                throw new TimeoutException("The UI thread did not answer within " + timeoutSeconds + " s (blocked?)");
            }
            error?.Throw();
            return result;
        }

        public static void Invoke(Action action) => Invoke(() =>
        {
            action();
            return 0;
        });

        /// <summary>
        /// Waits until the UI queue is empty, no timer is due, no device or HTTP call is busy and
        /// nothing was posted for quietMs; gives up after maxMs. True when it settled.
        /// </summary>
        public static bool Settle(int quietMs = 150, int maxMs = 5000)
        {
            var start = Clock.ElapsedMilliseconds;
            while (Clock.ElapsedMilliseconds - start < maxMs)
            {
                lock (Gate)
                {
                    var now = Clock.ElapsedMilliseconds;
                    if (Queue.Count == 0 && !busy && !dirty && devicesBusy == 0 && HttpWatch.InFlight == 0
                        && now - lastActivity >= quietMs && !Timers.Any(t => t.Due <= now))
                    {
                        return true;
                    }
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
                Action next = null;
                var idle = false;
                lock (Gate)
                {
                    var now = Clock.ElapsedMilliseconds;
                    if (Queue.Count > 0)
                    {
                        next = Queue.Dequeue();
                    }
                    else if (Timers.FirstOrDefault(t => t.Due <= now) is Timer timer)
                    {
                        Timers.Remove(timer);
                        next = () => RunTimer(timer);
                    }
                    else if (dirty)
                    {
                        dirty = false;
                        idle = true;
                        next = Idle ?? (() => { });
                    }
                    else
                    {
                        var wait = Timers.Count == 0 ? 100 : Math.Clamp(Timers.Min(t => t.Due) - now, 1, 100);
                        Monitor.Wait(Gate, (int)wait);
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
                finally
                {
                    lock (Gate)
                    {
                        busy = false;
                        if (!idle)
                        {
                            dirty = true;
                        }
                    }
                }
            }
        }

        static void RunTimer(Timer timer)
        {
            if (timer.Generation != generation || !timer.Callback())
            {
                return;
            }
            lock (Gate)
            {
                if (timer.Generation == generation)
                {
                    timer.Due = Clock.ElapsedMilliseconds + (long)timer.Interval.TotalMilliseconds;
                    Timers.Add(timer);
                }
            }
        }

        sealed class UiContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object state) => Ui.Post(() => d(state));

            public override void Send(SendOrPostCallback d, object state) => Invoke(() => d(state));

            public override SynchronizationContext CreateCopy() => this;
        }
    }

    /// <summary>Counts HTTP requests in flight (the app's calls to the server), so Settle waits for them.</summary>
    sealed class HttpWatch : IObserver<DiagnosticListener>, IObserver<KeyValuePair<string, object>>
    {
        static int started;
        static int inFlight;

        public static int InFlight => Volatile.Read(ref inFlight);

        public static void Start()
        {
            if (Interlocked.Exchange(ref started, 1) == 0)
            {
                DiagnosticListener.AllListeners.Subscribe(new HttpWatch());
            }
        }

        public void OnNext(DiagnosticListener listener)
        {
            if (listener.Name == "HttpHandlerDiagnosticListener")
            {
                listener.Subscribe(this);
            }
        }

        public void OnNext(KeyValuePair<string, object> e)
        {
            if (e.Key == "System.Net.Http.HttpRequestOut.Start")
            {
                Interlocked.Increment(ref inFlight);
                Ui.Touch();
            }
            else if (e.Key == "System.Net.Http.HttpRequestOut.Stop")
            {
                Interlocked.Decrement(ref inFlight);
                Ui.Touch();
            }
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
        public bool IsInvokeRequired => !Ui.IsUiThread;

        public string RuntimePlatform => Device.Android;

        public OSAppTheme RequestedTheme => OSAppTheme.Light;

        public void BeginInvokeOnMainThread(Action action) => Ui.Post(action);

        public void StartTimer(TimeSpan interval, Func<bool> callback) => Ui.StartTimer(interval, callback);

        public Ticker CreateTicker() => new UiTicker();

        public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();

        public string GetHash(string input) => GetMD5Hash(input);

        public string GetMD5Hash(string input)
        {
            using var md5 = MD5.Create();
            return string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(input)).Select(b => b.ToString("x2")));
        }

        // Android's sizes in sp.
        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => size switch
        {
            NamedSize.Micro => 10,
            NamedSize.Small => 14,
            NamedSize.Medium => 17,
            NamedSize.Large => 22,
            NamedSize.Body => 16,
            NamedSize.Header => 96,
            NamedSize.Title => 24,
            NamedSize.Subtitle => 16,
            NamedSize.Caption => 12,
            _ => 14
        };

        public Color GetNamedColor(string name) => Color.Default;

        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) => new SizeRequest(new Size(100, 40));

        public async Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken)
        {
            using var client = new HttpClient();
            var response = await client.GetAsync(uri, cancellationToken).ConfigureAwait(false);
            return await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
        }

        public IIsolatedStorageFile GetUserStoreForApplication() => throw new NotSupportedException("No isolated storage on the phone stand-in");

        public void OpenUriAction(Uri uri) => Console.Error.WriteLine("phone: open " + uri);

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
                if (run != mine)
                {
                    return false;
                }
                SendSignals();
                return run == mine;
            });
        }

        protected override void DisableTimer() => run++;
    }

    /// <summary>A 360x640 dp phone at 3x, upright.</summary>
    sealed class PhoneInfo : DeviceInfo
    {
        public PhoneInfo()
        {
            CurrentOrientation = DeviceOrientation.Portrait;
        }

        public override Size PixelScreenSize => new Size(1080, 1920);

        public override Size ScaledScreenSize => new Size(360, 640);

        public override double ScalingFactor => 3;
    }

    sealed class SystemResources : ISystemResourcesProvider
    {
        public IResourceDictionary GetSystemResources() => new ResourceDictionary();
    }
}
