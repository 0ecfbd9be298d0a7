// Stand-in for the GCM client component (Gcm.Client) and the Azure Messaging binding (WindowsAzure.Messaging):
// there is no Google Cloud Messaging or Notification Hub here. Register gives this device a registration id and
// calls the app's GcmServiceBase subclass back; the device delivers pushes to it; the hub keeps its registrations
// in memory. The service's callbacks run one at a time on a worker thread, as an IntentService's do.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using Android.Content;
using Android.Util;

namespace Gcm.Client
{
    public static class GcmClient
    {
        static string _registrationId;

        /// <summary>This device's registration id: made once a process, from the device's own data folder.</summary>
        internal static string RegistrationId
        {
            get
            {
                if (_registrationId == null)
                {
                    string folder = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                    byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(folder));
                    _registrationId = "APA91b" + Convert.ToHexString(hash, 0, 16).ToLowerInvariant();
                }
                return _registrationId;
            }
        }

        public static void CheckDevice(Context context)
        {
        }

        public static void CheckManifest(Context context)
        {
        }

        public static void Register(Context context, params string[] senderIds)
        {
            Log.Info("GCMClient", "Register: " + string.Join(",", senderIds));
            GcmServiceBase.DeliverRegistration(RegistrationId);
        }
    }

    public abstract class GcmServiceBase : Context
    {
        static GcmServiceBase _instance;
        static Task _tail = Task.CompletedTask;
        static int _pending;

        protected GcmServiceBase(params string[] senderIds)
        {
        }

        protected virtual void OnRegistered(Context context, string registrationId)
        {
        }

        protected virtual void OnMessage(Context context, Intent intent)
        {
        }

        protected virtual void OnUnRegistered(Context context, string registrationId)
        {
        }

        protected virtual bool OnRecoverableError(Context context, string errorId) => true;

        protected virtual void OnError(Context context, string errorId)
        {
        }

        /// <summary>True when no service callback is queued or running.</summary>
        internal static bool IsIdle => Volatile.Read(ref _pending) == 0;

        internal static Task DeliverRegistration(string registrationId) => Post(service => service.OnRegistered(service, registrationId));

        /// <summary>A push from GCM: its data as the intent's extras.</summary>
        internal static Task DeliverMessage(Intent intent) => Post(service => service.OnMessage(service, intent));

        /// <summary>The app's one service instance: the GcmServiceBase subclass in the app's assemblies.</summary>
        static GcmServiceBase Instance
        {
            get
            {
                if (_instance == null)
                {
                    Type type = AppDomain.CurrentDomain.GetAssemblies()
                        .Where(a => a != typeof(GcmServiceBase).Assembly && !a.IsDynamic)
                        .SelectMany(a => { try { return a.GetTypes(); } catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); } })
                        .FirstOrDefault(t => t.IsSubclassOf(typeof(GcmServiceBase)) && !t.IsAbstract);
                    _instance = type == null ? null : (GcmServiceBase)Activator.CreateInstance(type);
                }
                return _instance;
            }
        }

        static Task Post(Action<GcmServiceBase> callback)
        {
            Interlocked.Increment(ref _pending);
            lock (typeof(GcmServiceBase))
            {
                return _tail = _tail.ContinueWith(_ =>
                {
                    try
                    {
                        var service = Instance;
                        if (service == null)
                            Log.Error("GCMClient", "No GcmServiceBase subclass in the app");
                        else
                            callback(service);
                    }
                    catch (Exception e)
                    {
                        Log.Error("GCMClient", e.ToString());
                    }
                    finally
                    {
                        Interlocked.Decrement(ref _pending);
                    }
                }, TaskScheduler.Default);
            }
        }
    }
}

namespace WindowsAzure.Messaging
{
    public class Registration
    {
        internal Registration(string pnsHandle, string[] tags)
        {
            PNSHandle = pnsHandle;
            Tags = tags;
        }

        public string PNSHandle { get; }

        public IReadOnlyList<string> Tags { get; }

        public override string ToString() => PNSHandle + " tags [" + string.Join(", ", Tags) + "]";
    }

    public class NotificationHub
    {
        static readonly List<Registration> _registrations = new List<Registration>();

        public NotificationHub(string notificationHubPath, string connectionString, Context context)
        {
        }

        internal static Registration[] Registrations
        {
            get { lock (_registrations) return _registrations.ToArray(); }
        }

        public void UnregisterAll(string pnsHandle)
        {
            lock (_registrations)
                _registrations.RemoveAll(r => r.PNSHandle == pnsHandle);
        }

        public Registration Register(string pnsHandle, params string[] tags)
        {
            var registration = new Registration(pnsHandle, tags ?? new string[0]);
            lock (_registrations)
                _registrations.Add(registration);
            return registration;
        }
    }
}
