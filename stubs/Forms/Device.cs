// Stand-in for Xamarin.Forms (platform services): Device (Android, one dedicated main thread, OpenUri shown as a
// "browser" dialog), MessagingCenter, DependencyService with [assembly: Dependency], ExportRendererAttribute.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Stubs;

namespace Xamarin.Forms
{
    public static class Device
    {
        public const string iOS = "iOS";
        public const string Android = "Android";
        public const string WinPhone = "WinPhone";

        static readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        static readonly object gate = new object();
        static Thread mainThread;
        static int pending;

        public static string RuntimePlatform
        {
            get { return Android; }
        }

        // True when nothing is queued for the main thread and nothing runs on it.
        public static bool IsMainThreadIdle
        {
            get { return Volatile.Read(ref pending) == 0; }
        }

        /// <summary>
        /// These sizes are fixed whatever the targetElementType or screen, and unlisted NamedSize
        /// members give 14. Xamarin.Forms asks the platform, so its values differ by device and
        /// element.
        /// </summary>
        public static double GetNamedSize(NamedSize size, Type targetElementType)
        {
            switch (size)
            {
                case NamedSize.Micro:
                    return 10;
                case NamedSize.Small:
                    return 14;
                case NamedSize.Medium:
                    return 17;
                case NamedSize.Large:
                    return 22;
                default:
                    return 14;
            }
        }

        public static void OpenUri(Uri uri)
        {
            Screen.Show("browser", null, uri.ToString());
        }

        // Queues the action to the main thread and returns at once.
        public static void BeginInvokeOnMainThread(Action action)
        {
            lock (gate)
            {
                if (mainThread == null)
                {
                    // No SynchronizationContext on it: awaits in the app continue on the thread pool.
                    mainThread = new Thread(RunMainLoop) { IsBackground = true, Name = "Main thread" };
                    mainThread.Start();
                }
            }
            Interlocked.Increment(ref pending);
            queue.Add(action);
        }

        public static Task InvokeOnMainThreadAsync(Action action)
        {
            return InvokeOnMainThreadAsync<object>(() =>
            {
                action();
                return null;
            });
        }

        public static Task<T> InvokeOnMainThreadAsync<T>(Func<T> func)
        {
            if (Thread.CurrentThread == mainThread)
            {
                try
                {
                    return Task.FromResult(func());
                }
                catch (Exception e)
                {
                    return Task.FromException<T>(e);
                }
            }
            var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            BeginInvokeOnMainThread(() =>
            {
                try
                {
                    done.SetResult(func());
                }
                catch (Exception e)
                {
                    done.SetException(e);
                }
            });
            return done.Task;
        }

        static void RunMainLoop()
        {
            foreach (var action in queue.GetConsumingEnumerable())
            {
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    // The error is only written out and the loop runs on; on a device, an
                    // unhandled exception on the main thread ends the app.
                    Console.Error.WriteLine("Unhandled exception on the main thread: " + e);
                }
                finally
                {
                    Interlocked.Decrement(ref pending);
                }
            }
        }
    }

    public static class MessagingCenter
    {
        sealed class Subscription
        {
            /// <summary>
            /// This is a strong reference, so the subscriber stays alive until Unsubscribe.
            /// Xamarin.Forms's MessagingCenter holds subscribers weakly and drops collected ones.
            /// </summary>
            public object Subscriber;
            public string Message;
            public Type SenderType;
            public Type ArgsType;
            public Action<object, object> Callback;
        }

        static readonly List<Subscription> subscriptions = new List<Subscription>();

        public static void Subscribe<TSender>(object subscriber, string message, Action<TSender> callback)
            where TSender : class
        {
            Add(subscriber, message, typeof(TSender), null, (sender, args) => callback((TSender)sender));
        }

        public static void Subscribe<TSender, TArgs>(object subscriber, string message, Action<TSender, TArgs> callback)
            where TSender : class
        {
            Add(subscriber, message, typeof(TSender), typeof(TArgs), (sender, args) => callback((TSender)sender, (TArgs)args));
        }

        public static void Send<TSender>(TSender sender, string message) where TSender : class
        {
            Deliver(sender, message, typeof(TSender), null, null);
        }

        public static void Send<TSender, TArgs>(TSender sender, string message, TArgs args) where TSender : class
        {
            Deliver(sender, message, typeof(TSender), typeof(TArgs), args);
        }

        public static void Unsubscribe<TSender, TArgs>(object subscriber, string message) where TSender : class
        {
            lock (subscriptions)
            {
                subscriptions.RemoveAll(s => ReferenceEquals(s.Subscriber, subscriber) && s.Message == message
                    && s.SenderType == typeof(TSender) && s.ArgsType == typeof(TArgs));
            }
        }

        static void Add(object subscriber, string message, Type senderType, Type argsType, Action<object, object> callback)
        {
            var subscription = new Subscription
            {
                Subscriber = subscriber,
                Message = message,
                SenderType = senderType,
                ArgsType = argsType,
                Callback = callback
            };
            lock (subscriptions) subscriptions.Add(subscription);
        }

        static void Deliver(object sender, string message, Type senderType, Type argsType, object args)
        {
            Subscription[] matching;
            lock (subscriptions)
            {
                matching = subscriptions.Where(s => s.Message == message && s.SenderType == senderType && s.ArgsType == argsType).ToArray();
            }
            foreach (var subscription in matching)
            {
                subscription.Callback(sender, args);
            }
        }
    }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public class DependencyAttribute : Attribute
    {
        public DependencyAttribute(Type implementorType)
        {
            Implementor = implementorType;
        }

        internal Type Implementor { get; }
    }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public class ExportRendererAttribute : Attribute
    {
        // Renderers draw nothing here: the pairing is only recorded in the assembly.
        public ExportRendererAttribute(Type handler, Type target)
        {
        }
    }

    // Implementations come from [assembly: Dependency(typeof(X))] in every loaded assembly (also ones loaded later)
    // and from Register; Get gives one instance per implementing type.
    public static class DependencyService
    {
        static readonly object gate = new object();
        static readonly List<Type> registered = new List<Type>();
        static readonly List<Type> discovered = new List<Type>();
        static readonly HashSet<Assembly> scanned = new HashSet<Assembly>();
        static readonly Dictionary<Type, object> instances = new Dictionary<Type, object>();

        /// <summary>
        /// There is no DependencyFetchTarget parameter here: every call shares one instance per
        /// type, as the library's default GlobalInstance does.
        /// </summary>
        public static T Get<T>() where T : class
        {
            lock (gate)
            {
                ScanAssemblies();
                var type = registered.Concat(discovered).FirstOrDefault(t => typeof(T).IsAssignableFrom(t));
                if (type == null)
                {
                    return null;
                }
                object instance;
                if (!instances.TryGetValue(type, out instance))
                {
                    instance = Activator.CreateInstance(type, true);
                    instances[type] = instance;
                }
                return (T)instance;
            }
        }

        public static void Register<T>() where T : class
        {
            Register(typeof(T));
        }

        public static void Register<T, TImpl>() where T : class where TImpl : class, T
        {
            Register(typeof(TImpl));
        }

        static void Register(Type type)
        {
            lock (gate)
            {
                if (!registered.Contains(type))
                {
                    registered.Add(type);
                }
            }
        }

        static void ScanAssemblies()
        {
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (assembly.IsDynamic || !scanned.Add(assembly))
                {
                    continue;
                }
                try
                {
                    foreach (var attribute in assembly.GetCustomAttributes<DependencyAttribute>())
                    {
                        if (!discovered.Contains(attribute.Implementor))
                        {
                            discovered.Add(attribute.Implementor);
                        }
                    }
                }
                catch (Exception)
                {
                    // An assembly whose attributes cannot be read registers nothing.
                }
            }
        }
    }
}
