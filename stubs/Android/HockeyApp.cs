// Stand-in for HockeySDK.Xamarin (HockeyApp.Android, HockeyApp.Android.Metrics): crash reports, updates, usage
// tracking and metrics. There is no HockeyApp service here, so each call does nothing.
using System.Collections.Generic;

namespace HockeyApp.Android
{
    public abstract class CrashManagerListener
    {
        public virtual bool ShouldAutoUploadCrashes() => false;
    }

    public static class CrashManager
    {
        /// <summary>
        /// Unlike HockeySDK, which checks here for stored crash reports and may send them, this
        /// stub never calls the listener.
        /// </summary>
        public static void Register(global::Android.Content.Context context, string appIdentifier, CrashManagerListener listener)
        {
        }
    }

    public static class UpdateManager
    {
        public static void Register(global::Android.App.Activity activity, string appIdentifier)
        {
        }

        public static void Unregister()
        {
        }
    }

    public static class Tracking
    {
        public static void StartUsage(global::Android.App.Activity activity)
        {
        }

        public static void StopUsage(global::Android.App.Activity activity)
        {
        }
    }
}

namespace HockeyApp.Android.Metrics
{
    public static class MetricsManager
    {
        public static void Register(global::Android.App.Application application, string appIdentifier)
        {
        }

        public static void TrackEvent(string eventName, IDictionary<string, string> properties, IDictionary<string, Java.Lang.Double> measurements)
        {
        }
    }
}
