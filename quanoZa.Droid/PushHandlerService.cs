/*
 * Handles GCM callbacks as an Android service. On registration it stores the device token in app
 * settings, clears the hub registrations for that token and registers it again, tagged with the
 * current user's id when someone is logged in. Incoming messages become local notifications, and a
 * 'newmsg' event first pulls new chat messages through ChatServices. Unregistration and errors are
 * logged.
 */
using System.Text;
using Android.App;
using Android.Content;
using Android.Util;

using Gcm.Client;

using WindowsAzure.Messaging;
using quanoZa.Services;
using quanoZa.Helpers;
using quanoZa.Droid;
using System.Collections.Generic;

namespace quanoZa.Droid
{
    [Service]
    public class PushHandlerService 
        : GcmServiceBase
    {        
        /// <summary>
        /// Assigned by MainActivity just before it starts GCM registration.
        /// </summary>
        public static Context Context;
        /// <summary>
        /// Latest GCM registration id, written only in OnRegistered.
        /// </summary>
        public static string RegistrationID { get; private set; }
        NotificationHub Hub { get; set; }

        public PushHandlerService()
            : base(new string[] { "YOUR_GCM_SENDER_ID" })
        {
            Log.Info("AzureNotificationHub-LOG", "PushHandlerService() constructor");
        }

        protected override void OnRegistered(Context context, string registrationId)
        {
            Log.Verbose("AzureNotificationHub-LOG", "GCM Registered: " + registrationId);
            RegistrationID = registrationId;

            // Expects Get to return a non-null string for this key; the token is saved again only
            // when it differs.
            string savedToken = App.Settings.Get("PushDeviceToken");
            if (!savedToken.Equals(registrationId))
            {
                App.Settings.Save("PushDeviceToken", registrationId);
            }

            Hub = new NotificationHub("chathub", "Endpoint=sb://chathub.example/;SharedAccessKeyName=DefaultListenSharedAccessSignature;SharedAccessKey=YOUR_LISTEN_SHARED_ACCESS_KEY", context);

            // A failed purge is only logged, and registration still goes ahead.
            try
            {
                //Make sure old registrations are purged before adding the new one several devices are
                //only allowed 10 active registrations
                Hub.UnregisterAll(registrationId);
            }
            catch (System.Exception ex)
            {
                Log.Error("AzureNotificationHub-LOG", ex.Message);
            }

            // With no logged-in user the device registers with an empty tag list, so it carries no
            // user-id tag until it registers again.
            List<string> tags = new List<string>();
            if (App.IsUserLoggedIn)
            {
                tags.Add(App.CurrentUser.Id);
            }

            try
            {
                Hub.Register(registrationId, tags.ToArray());
            }
            catch (System.Exception ex)
            {
                Log.Error("AzureNotificationHub-LOG", ex.Message);
            }
        }

        protected override void OnMessage(Context context, Intent intent)
        {
            StringBuilder messageText = new StringBuilder();

            // Every extra is collected as a 'key=value' line; that text is used only as the body
            // of the fallback notification.
            if (intent != null && intent.Extras != null)
            {
                foreach (string key in intent.Extras.KeySet())
                {
                    messageText.AppendLine(key + "=" + intent.Extras.Get(key));
                }

                string message = intent.Extras.GetString("message");
                if (!string.IsNullOrEmpty(message))
                {
                    // A non-empty 'message' extra is shown at once under the app title.
                    createNotification(App.Title, message);
                }

                string chatDispatchId = intent.Extras.GetString("dispatchid");
                string mnotifyEvent = intent.Extras.GetString("event");
                // For event 'newmsg', new messages for the 'dispatchid' chat are fetched with the
                // personal-folder path, then a notification with id 10 is shown, or on failure one
                // with id 2 carrying the exception text. The return keeps the fallback below from
                // running for this event.
                if (!string.IsNullOrEmpty(mnotifyEvent) && mnotifyEvent.Equals("newmsg"))
                {
                    try
                    {
                        // Changes the shared notification icon to the app icon, and it stays
                        // changed for later notifications.
                        Plugin.LocalNotifications.LocalNotificationsImplementation.NotificationIconId = Resource.Drawable.icon;
                        List<ChatMessagesDTO> messages = ChatServices.GetNewMessages(ClientPlatform.Android, System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal), chatDispatchId);
                        Plugin.LocalNotifications.CrossLocalNotifications.Current.Show(App.Title, "You have new messages", 10);
                    }
                    catch (System.Exception ex)
                    {
                        Plugin.LocalNotifications.CrossLocalNotifications.Current.Show(App.Title + ": Error sync messages", ex.Message, 2);
                    }
                    return;
                }

                // Reached only when there is neither a message nor a newmsg event, e.g. extras
                // {a=1} give 'Unknown message details' with body 'a=1'.
                if (string.IsNullOrEmpty(message)) createNotification("Unknown message details", messageText.ToString());
            }
        }

        private void createNotification(string title, string desc)
        {
            Plugin.LocalNotifications.CrossLocalNotifications.Current.Show(title, desc);
        }

        protected override void OnUnRegistered(Context context, string registrationId)
        {
            Log.Verbose("AzureNotificationHub-LOG", "GCM Unregistered: " + registrationId);
        }

        protected override bool OnRecoverableError(Context context, string errorId)
        {
            Log.Warn("AzureNotificationHub-LOG", "Recoverable Error: " + errorId);
            // Logged first, then the base result decides whether the error is treated as
            // recoverable.
            return base.OnRecoverableError(context, errorId);
        }

        protected override void OnError(Context context, string errorId)
        {
            Log.Error("AzureNotificationHub-LOG", "GCM Error: " + errorId);
        }
    }
}
