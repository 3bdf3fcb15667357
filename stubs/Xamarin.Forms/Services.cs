// Stand-in for Xamarin.Forms: Device (platform, main thread, timers), DependencyService and MessagingCenter,
// with the main loop that plays the phone's UI thread.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace Xamarin.Forms
{
    public static class Device
    {
        public const string iOS = "iOS";
        public const string Android = "Android";
        public const string UWP = "UWP";

        public static string RuntimePlatform => Android;

        public static void BeginInvokeOnMainThread(Action action)
        {
            var loop = Internals.MainLoop.Current;
            if (loop == null)
            {
                action();
            }
            else
            {
                loop.Post(_ => action(), null);
            }
        }

        public static void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            var loop = Internals.MainLoop.Current;
            if (loop != null)
            {
                loop.AddTimer(interval, callback);
                return;
            }
            Timer timer = null;
            timer = new Timer(_ =>
            {
                if (!callback())
                {
                    timer.Dispose();
                }
            }, null, interval, interval);
        }

        public static double GetNamedSize(NamedSize size, Type targetElementType)
        {
            switch (size)
            {
                case NamedSize.Micro: return 10;
                case NamedSize.Small: return 14;
                case NamedSize.Medium: return 17;
                case NamedSize.Large: return 22;
                default: return 14;
            }
        }

        public static double GetNamedSize(NamedSize size, Element targetElement) => GetNamedSize(size, targetElement?.GetType());
    }

    public enum DependencyFetchTarget
    {
        GlobalInstance,
        NewInstance,
    }

    public static class DependencyService
    {
        static readonly List<Type> _types = new List<Type>();
        static readonly Dictionary<Type, object> _instances = new Dictionary<Type, object>();

        public static void Register<T>() where T : class => Register(typeof(T));

        public static void Register<T, TImpl>() where T : class where TImpl : class, T => Register(typeof(TImpl));

        static void Register(Type type)
        {
            lock (_types)
            {
                if (!_types.Contains(type))
                {
                    _types.Add(type);
                }
            }
        }

        public static T Get<T>(DependencyFetchTarget fetchTarget = DependencyFetchTarget.GlobalInstance) where T : class
        {
            lock (_types)
            {
                var type = _types.LastOrDefault(t => typeof(T).IsAssignableFrom(t));
                if (type == null)
                {
                    return null;
                }
                if (fetchTarget == DependencyFetchTarget.NewInstance)
                {
                    return (T)Activator.CreateInstance(type);
                }
                if (!_instances.TryGetValue(type, out var instance))
                {
                    _instances[type] = instance = Activator.CreateInstance(type);
                }
                return (T)instance;
            }
        }
    }

    public static class MessagingCenter
    {
        sealed class Subscription
        {
            public object Subscriber;
            public string Message;
            public Type SenderType;
            public Type ArgsType;
            public object Source;
            public Action<object, object> Callback;
        }

        static readonly List<Subscription> _subscriptions = new List<Subscription>();

        public static void Subscribe<TSender>(object subscriber, string message, Action<TSender> callback, TSender source = null) where TSender : class
        {
            Add(subscriber, message, typeof(TSender), null, source, (s, a) => callback((TSender)s));
        }

        public static void Subscribe<TSender, TArgs>(object subscriber, string message, Action<TSender, TArgs> callback, TSender source = null) where TSender : class
        {
            Add(subscriber, message, typeof(TSender), typeof(TArgs), source, (s, a) => callback((TSender)s, (TArgs)a));
        }

        static void Add(object subscriber, string message, Type senderType, Type argsType, object source, Action<object, object> callback)
        {
            lock (_subscriptions)
            {
                _subscriptions.Add(new Subscription { Subscriber = subscriber, Message = message, SenderType = senderType, ArgsType = argsType, Source = source, Callback = callback });
            }
        }

        public static void Send<TSender>(TSender sender, string message) where TSender : class => Deliver(sender, message, typeof(TSender), null, null);

        public static void Send<TSender, TArgs>(TSender sender, string message, TArgs args) where TSender : class => Deliver(sender, message, typeof(TSender), typeof(TArgs), args);

        static void Deliver(object sender, string message, Type senderType, Type argsType, object args)
        {
            List<Subscription> targets;
            lock (_subscriptions)
            {
                targets = _subscriptions.Where(s => s.Message == message && s.SenderType.IsAssignableFrom(senderType) && s.ArgsType == argsType
                    && (s.Source == null || s.Source == sender)).ToList();
            }
            foreach (var subscription in targets)
            {
                subscription.Callback(sender, args);
            }
        }

        public static void Unsubscribe<TSender>(object subscriber, string message) where TSender : class => Remove(subscriber, message, typeof(TSender), null);

        public static void Unsubscribe<TSender, TArgs>(object subscriber, string message) where TSender : class => Remove(subscriber, message, typeof(TSender), typeof(TArgs));

        static void Remove(object subscriber, string message, Type senderType, Type argsType)
        {
            lock (_subscriptions)
            {
                _subscriptions.RemoveAll(s => s.Subscriber == subscriber && s.Message == message && s.SenderType == senderType && s.ArgsType == argsType);
            }
        }
    }
}

namespace Xamarin.Forms.Internals
{
    // The phone's UI thread: runs what the app posts (awaits, BeginInvokeOnMainThread, timers) on the
    // thread that installed it, and tells when the app is idle, waiting for its user.
    public sealed class MainLoop : SynchronizationContext
    {
        readonly object _lock = new object();
        readonly Queue<(SendOrPostCallback Callback, object State)> _queue = new Queue<(SendOrPostCallback, object)>();
        readonly List<(DateTime Due, TimeSpan Interval, Func<bool> Callback)> _timers = new List<(DateTime, TimeSpan, Func<bool>)>();
        readonly AutoResetEvent _signal = new AutoResetEvent(false);
        // When each async void handler still running started, newest last (one that completes is taken as the newest).
        readonly List<DateTime> _operations = new List<DateTime>();
        Thread _thread;

        static MainLoop()
        {
            DiagnosticListener.AllListeners.Subscribe(new HttpActivity());
        }

        public static MainLoop Current { get; private set; }

        public static MainLoop Install()
        {
            var loop = new MainLoop { _thread = Thread.CurrentThread };
            SetSynchronizationContext(loop);
            Current = loop;
            return loop;
        }

        public override SynchronizationContext CreateCopy() => this;

        public override void Post(SendOrPostCallback d, object state)
        {
            lock (_lock)
            {
                _queue.Enqueue((d, state));
            }
            _signal.Set();
        }

        public override void Send(SendOrPostCallback d, object state)
        {
            if (Thread.CurrentThread == _thread)
            {
                d(state);
                return;
            }
            using (var done = new ManualResetEventSlim())
            {
                Post(s =>
                {
                    try
                    {
                        d(s);
                    }
                    finally
                    {
                        done.Set();
                    }
                }, state);
                done.Wait();
            }
        }

        public override void OperationStarted()
        {
            lock (_lock)
            {
                _operations.Add(DateTime.UtcNow);
            }
        }

        public override void OperationCompleted()
        {
            lock (_lock)
            {
                if (_operations.Count > 0)
                {
                    _operations.RemoveAt(_operations.Count - 1);
                }
            }
        }

        // A handler that runs past an alert it awaits, or one started in the last 10 s: the app may still be
        // working. Older ones wait for their user (a login page, say).
        bool Working(DateTime now)
        {
            lock (_lock)
            {
                return _operations.Count > Alerts.Waiting && _operations.Any(t => now - t < TimeSpan.FromSeconds(10));
            }
        }

        internal void AddTimer(TimeSpan interval, Func<bool> callback)
        {
            lock (_lock)
            {
                _timers.Add((DateTime.UtcNow + interval, interval, callback));
            }
            _signal.Set();
        }

        bool RunPending()
        {
            bool ran = false;
            while (true)
            {
                (SendOrPostCallback Callback, object State) item;
                lock (_lock)
                {
                    if (_queue.Count == 0)
                    {
                        break;
                    }
                    item = _queue.Dequeue();
                }
                item.Callback(item.State);
                ran = true;
            }
            List<(DateTime Due, TimeSpan Interval, Func<bool> Callback)> due;
            lock (_lock)
            {
                due = _timers.Where(t => t.Due <= DateTime.UtcNow).ToList();
                _timers.RemoveAll(t => due.Contains(t));
            }
            foreach (var timer in due)
            {
                ran = true;
                if (timer.Callback())
                {
                    AddTimer(timer.Interval, timer.Callback);
                }
            }
            return ran;
        }

        bool TimerDueWithin(TimeSpan span)
        {
            lock (_lock)
            {
                return _timers.Any(t => t.Due <= DateTime.UtcNow + span);
            }
        }

        // Runs posted work until the app waits for its user: nothing queued, no request on the wire, no timer
        // about to fire, and quiet for a moment (longer while an async handler is still running).
        public bool RunUntilIdle(TimeSpan timeout)
        {
            var deadline = DateTime.UtcNow + timeout;
            var quietSince = DateTime.UtcNow;
            while (true)
            {
                if (RunPending())
                {
                    quietSince = DateTime.UtcNow;
                    continue;
                }
                var now = DateTime.UtcNow;
                bool working = HttpActivity.InFlight > 0 || TimerDueWithin(TimeSpan.FromSeconds(3));
                var settle = Working(now) ? TimeSpan.FromMilliseconds(1000) : TimeSpan.FromMilliseconds(60);
                if (HttpActivity.LastEvent > quietSince)
                {
                    quietSince = HttpActivity.LastEvent;
                }
                if (!working && now - quietSince >= settle)
                {
                    return true;
                }
                if (now > deadline)
                {
                    return false;
                }
                _signal.WaitOne(10);
            }
        }

        // Counts the HTTP requests on the wire, from the HttpClient diagnostics.
        sealed class HttpActivity : IObserver<DiagnosticListener>, IObserver<KeyValuePair<string, object>>
        {
            static readonly HashSet<object> _requests = new HashSet<object>();

            public static DateTime LastEvent { get; private set; }

            public static int InFlight
            {
                get
                {
                    lock (_requests)
                    {
                        return _requests.Count;
                    }
                }
            }

            public void OnNext(DiagnosticListener listener)
            {
                if (listener.Name == "HttpHandlerDiagnosticListener")
                {
                    listener.Subscribe(this, (name, a, b) => true);
                }
            }

            public void OnNext(KeyValuePair<string, object> value)
            {
                var request = value.Value?.GetType().GetProperty("Request")?.GetValue(value.Value);
                lock (_requests)
                {
                    LastEvent = DateTime.UtcNow;
                    if (value.Key == "System.Net.Http.HttpRequestOut.Start")
                    {
                        _requests.Add(request);
                    }
                    else if (value.Key == "System.Net.Http.HttpRequestOut.Stop" || value.Key == "System.Net.Http.Exception")
                    {
                        _requests.Remove(request);
                    }
                }
            }

            public void OnCompleted()
            {
            }

            public void OnError(Exception error)
            {
            }
        }
    }
}
