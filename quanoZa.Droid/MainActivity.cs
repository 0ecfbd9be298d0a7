/*
 * Hosts the Xamarin.Forms app as the launcher activity. OnCreate sets up icon fonts, crash,
 * metrics and update reporting, dialogs and the local-notification icon, and builds a one-shot
 * pending intent that reopens this activity, then loads App. After loading, it checks whether it
 * was started by a Send share, reads the shared file's name, MIME type, size and bytes, and hands
 * them to App.ChooseChat. It then registers with GCM for push messages, but only when Google Play
 * Services is available. OnResume and OnPause start and stop usage tracking.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Gms.Common;
using Android.OS;
using Android.Net;

using Gcm.Client;

using quanoZa.Droid;
using quanoZa.Helpers;
using quanoZa.Services;

using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Acr.UserDialogs;
using Android.Database;
using Android.Graphics;
using Android.Webkit;
using Android.Support.V4.App;
using Android.Provider;
using Android.Util;
using System.Net;
using System.Linq;

using HockeyApp.Android;
using HockeyApp.Android.Metrics;
using Java.Lang;
using Java.IO;
using System.Text;
using Plugin.Iconize;

namespace quanoZa.Droid
{
    #region Hockey app code

    /// <summary>
    /// Crash listener that tells the crash manager to upload stored crash reports without asking
    /// the user.
    /// </summary>
    public class HockeyCrashManagerSettings
        : CrashManagerListener
    {
        public override bool ShouldAutoUploadCrashes()
        {
            return true;
        }
    }

    #endregion

    /// <summary>
    /// SingleTop reuses an instance already on top, and handling ScreenSize and Orientation changes
    /// keeps rotation from recreating the activity and reloading the Forms app; the filter accepts
    /// Send of any MIME type whose path matches the pattern.
    /// </summary>
    [Activity(Label = "quanoZa", Icon = "@drawable/icon", Theme = "@style/MainTheme", MainLauncher = true, 
              LaunchMode = LaunchMode.SingleTop, ConfigurationChanges = ConfigChanges.ScreenSize 
              | ConfigChanges.Orientation)]
    [IntentFilter(new[] { Intent.ActionSend }, Categories = new[] { Intent.CategoryDefault }, DataMimeType = "*/*", DataPathPattern = "*.IE3")]
    public class MainActivity 
        : FormsAppCompatActivity
    {
        #region Fields

        // Request code for the Play Services error dialog, so its result can be told apart from
        // other activity results.
        public static readonly int InstallGooglePlayServicesId = 1000;
        // Created in OnCreate; a pending intent that brings this activity back.
        public static PendingIntent NewMessageNotificationIntent;

        // IntentFilterCheck passes a shared file to this instance, so it must be set before that
        // call.
        App _mainForms;

        #endregion

        #region Activity life cycle

        // Set first in OnCreate, so it always points at the most recently created activity.
        public static MainActivity instance;

        protected override void OnCreate(Bundle bundle)
        {
            instance = this;

            // Layout resources must be set before base.OnCreate, which inflates the tab bar and
            // toolbar from them.
            TabLayoutResource = Resource.Layout.tabs;
            ToolbarResource = Resource.Layout.toolbar;

            base.OnCreate(bundle);

            Iconize.With(new Plugin.Iconize.Fonts.FontAwesomeModule());

            CrashManager.Register(this, "YOUR_HOCKEYAPP_APP_ID", new HockeyCrashManagerSettings() );
            MetricsManager.Register(Application, "YOUR_HOCKEYAPP_APP_ID");
            UpdateManager.Register(this, "YOUR_HOCKEYAPP_APP_ID");

            Dictionary<string, string> properties = new Dictionary<string, string>();
            properties.Add("property", "value");

            Dictionary<string, Java.Lang.Double> measurements = new Dictionary<string, Java.Lang.Double>();
            measurements.Add("time", new Java.Lang.Double(1));

            // Sends one custom metrics event at each activity creation, with a fixed property and
            // a time measurement of 1.
            MetricsManager.TrackEvent("Custom Event", properties, measurements);

            Xamarin.Forms.Forms.Init(this, bundle);
            FormsPlugin.Iconize.Droid.IconControls.Init(Resource.Styleable.Toolbar_iconTint, Resource.Styleable.Org_assist_view_iconTextView_iconSize);

            UserDialogs.Init(this);

            // The bell drawable becomes the local-notification icon; PushHandlerService swaps in
            // the app icon on new chat messages, so whichever ran last decides the icon.
            Plugin.LocalNotifications.LocalNotificationsImplementation.NotificationIconId = Resource.Drawable.purplebell;
            
            int requestCode = 0;
            var bigIcon = new Notification.BigPictureStyle();
            bigIcon.BigPicture(BitmapFactory.DecodeResource(this.Resources, Plugin.LocalNotifications.LocalNotificationsImplementation.NotificationIconId));
            
            var openPageIntent = new Intent(this, typeof(MainActivity));
            openPageIntent.AddFlags(ActivityFlags.SingleTop);
            
            // SingleTop on the wrapped intent reuses the activity when it is already on top, and
            // OneShot lets the pending intent fire only once.
            NewMessageNotificationIntent = PendingIntent.GetActivity(this, requestCode, openPageIntent, PendingIntentFlags.OneShot);

            // A refresh timeout of 0 ms makes ServicePointManager treat cached DNS results as out
            // of date at once.
            ServicePointManager.DnsRefreshTimeout = 0;

            _mainForms = new App();
            LoadApplication(_mainForms);

            // Must run after LoadApplication, because a shared file goes to _mainForms.ChooseChat.
            IntentFilterCheck();

            if (TestIfGooglePlayServicesIsInstalled())
            {
                RegisterWithGCM();
            }
        }

        protected override void OnResume()
        {
            base.OnResume();
            Tracking.StartUsage(this);
        }

        protected override void OnPause()
        {
            Tracking.StopUsage(this);
            UpdateManager.Unregister();
            base.OnPause();
        }

        #endregion

        // Acts only on a Send intent, and treats the first clip item as the shared file.
        private void IntentFilterCheck()
        {
            if (Intent.Action == Intent.ActionSend)
            {
                FileAttachment fileAttachment = new FileAttachment();

                //received file from explorer
                string extension = string.Empty;

                Android.Content.ClipData.Item item = Intent.ClipData.GetItemAt(0);
                
                // For file URIs the name is the last path segment and the MIME type is looked up
                // from the lower-cased extension without its dot, e.g. 'Photo.JPG' gives '.jpg'
                // and a lookup on 'jpg'.
                if (item.Uri.Scheme.Equals("file"))
                {
                    fileAttachment.Name = item.Uri.LastPathSegment;
                    extension = System.IO.Path.GetExtension(fileAttachment.Name).ToLower();
                    fileAttachment.MimeType = Android.Webkit.MimeTypeMap.Singleton.GetMimeTypeFromExtension(extension.TrimStart('.'));

                    Java.IO.File file = new Java.IO.File(item.Uri.Path);
                    if (file.IsFile)
                    {
                        // Size is kept in whole kilobytes, truncated: a 2,500-byte file gives 2.
                        fileAttachment.Size = file.Length() / 1024;
                    }
                }
                else
                {
                    // Other schemes are queried through the content resolver, and display name,
                    // MIME type and size are read from the first row.
                    ICursor cursor = ContentResolver.Query(item.Uri, null, null, null, null);
                    cursor.MoveToFirst();

                    fileAttachment.Name = cursor.GetString(cursor.GetColumnIndexOrThrow(MediaStore.MediaColumns.DisplayName));
                    extension = System.IO.Path.GetExtension(fileAttachment.Name).ToLower();
                    fileAttachment.MimeType = cursor.GetString(cursor.GetColumnIndexOrThrow("mime_type"));
                    fileAttachment.Size = cursor.GetLong(cursor.GetColumnIndexOrThrow(MediaStore.MediaColumns.Size)) / 1024;
                    cursor.Close();
                }

                // Both sizes are in KB; an oversized file only raises an alert, and nothing is
                // read or sent.
                if (fileAttachment.Size > App.FileSizeLimit)
                {
                    UserDialogs.Instance.AlertAsync("Can't send file.\nLimit size of file attachment is " + App.FileSizeLimit + " Kb", null, null);
                    return;
                }

                using System.IO.Stream stream = ContentResolver.OpenInputStream(item.Uri);
                // The whole file is copied into memory and rewound, so whoever receives it reads
                // from the start.
                System.IO.MemoryStream ms = new System.IO.MemoryStream();
                stream.CopyTo(ms);
                ms.Position = 0;

                fileAttachment.Content = ms;

                // The chat gets a random GUID name that keeps the original extension, e.g. a
                // shared report.PDF becomes '<guid>.pdf', while fileAttachment.Name keeps
                // 'report.PDF'.
                string fileName = System.Guid.NewGuid().ToString() + extension;
                _mainForms.ChooseChat(fileAttachment, fileName);
            }
        }

        // With SingleTop, a new intent for the instance on top arrives here instead of OnCreate;
        // only the base handling runs.
        protected override void OnNewIntent(Intent intent)
        {
            base.OnNewIntent(intent);
        }

        #region Azure Push notification

        // Stores this activity in PushHandlerService.Context, then registers with the sender ID;
        // the registration id arrives later in PushHandlerService.OnRegistered.
        void RegisterWithGCM()
        {
            // Check to ensure everything's setup right
            GcmClient.CheckDevice(this);
            GcmClient.CheckManifest(this);

            Log.Info("MainActivity", "Registering...");
            PushHandlerService.Context = this;
            GcmClient.Register(this, new string[] { "YOUR_GCM_SENDER_ID" });
        }

        // Returns true only for ConnectionResult.Success. For an error the user can resolve it
        // logs the code and shows the Play Services error dialog with request code 1000. Any other
        // error just returns false, and in both failure cases OnCreate skips GCM registration.
        bool TestIfGooglePlayServicesIsInstalled()
        {
            int queryResult = GoogleApiAvailability.Instance.IsGooglePlayServicesAvailable(this);
            if (queryResult == ConnectionResult.Success)
            {
                Log.Info("AzureNotificationHub-LOG", "Google Play Services is installed on this device.");
                return true;
            }

            if (GoogleApiAvailability.Instance.IsUserResolvableError(queryResult))
            {
                string errorString = GoogleApiAvailability.Instance.GetErrorString(queryResult);
                Log.Error("AzureNotificationHub-LOG", "There is a problem with Google Play Services on this device: {0} - {1}", queryResult, errorString);

                Dialog errorDialog = GoogleApiAvailability.Instance.GetErrorDialog(this, queryResult, InstallGooglePlayServicesId);
                var errorFragment = ErrorDialogFragment.NewInstance(errorDialog);
                errorFragment.Show(this.FragmentManager, "GooglePlayServicesDialog");
            }

            return false;
        }

        #endregion
    }
}
