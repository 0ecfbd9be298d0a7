// Stand-in for Xamarin.Android's Android.App namespace (Mono.Android): the activity life cycle, the manifest
// attributes, notifications, pending intents and the dialog types the head names. No real Android underneath.
using System;

using Android.Content;
using Android.Content.PM;
using Android.OS;

namespace Android.App
{
    public class Activity : Context
    {
        public Intent Intent { get; set; }

        /// <summary>
        /// Each activity gets its own new Application here, unlike Android, where every activity of
        /// a process returns the same Application object.
        /// </summary>
        public Application Application { get; } = new Application();

        public FragmentManager FragmentManager { get; } = new FragmentManager();

        protected virtual void OnCreate(Bundle savedInstanceState)
        {
        }

        protected virtual void OnResume()
        {
        }

        protected virtual void OnPause()
        {
        }

        protected virtual void OnNewIntent(Intent intent)
        {
        }

        #region Driven by the device, as Android's activity manager would

        internal void PerformCreate(Bundle bundle) => OnCreate(bundle);

        internal void PerformResume() => OnResume();

        internal void PerformPause() => OnPause();

        internal void PerformNewIntent(Intent intent) => OnNewIntent(intent);

        #endregion
    }

    public class Application : Context
    {
    }

    public class FragmentManager
    {
    }

    public class Dialog
    {
    }

    public class ErrorDialogFragment
    {
        public static ErrorDialogFragment NewInstance(Dialog dialog)
        {
            return new ErrorDialogFragment();
        }

        public void Show(FragmentManager manager, string tag)
        {
        }
    }

    public class Notification
    {
        public class BigPictureStyle
        {
            public BigPictureStyle BigPicture(Android.Graphics.Bitmap bitmap)
            {
                return this;
            }
        }
    }

    [Flags]
    public enum PendingIntentFlags
    {
        OneShot = 0x40000000
    }

    public class PendingIntent
    {
        public Intent Intent { get; private set; }

        /// <summary>
        /// Context, request code and flags are ignored, so OneShot has no effect here, unlike
        /// Android, where a one-shot PendingIntent can be sent only once.
        /// </summary>
        public static PendingIntent GetActivity(Context context, int requestCode, Intent intent, PendingIntentFlags flags)
        {
            return new PendingIntent { Intent = intent };
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public string Icon { get; set; }
        public string Theme { get; set; }
        public bool MainLauncher { get; set; }
        public LaunchMode LaunchMode { get; set; }
        public ConfigChanges ConfigurationChanges { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ServiceAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class IntentFilterAttribute : Attribute
    {
        public IntentFilterAttribute(string[] actions)
        {
            Actions = actions;
        }

        public string[] Actions { get; }
        public string[] Categories { get; set; }
        public string DataMimeType { get; set; }
        public string DataPathPattern { get; set; }
    }
}
