// Stand-in for Plugin.LocalNotifications: CrossLocalNotifications.Current.Show puts a "notification" dialog on
// Stubs.Screen (one with the same id replaces it); LocalNotificationsImplementation.NotificationIconId is kept.
using System.Linq;
using Stubs;

namespace Plugin.LocalNotifications
{
    public static class CrossLocalNotifications
    {
        public static LocalNotificationsImplementation Current { get; } = new LocalNotificationsImplementation();
    }

    public class LocalNotificationsImplementation
    {
        internal LocalNotificationsImplementation()
        {
        }

        /// <summary>
        /// Only stored here; the Android plugin uses it as the notification's icon.
        /// </summary>
        public static int NotificationIconId { get; set; }

        public void Show(string title, string body, int id = 0)
        {
            foreach (var old in Screen.Dialogs.Where(d => d.Kind == "notification" && d.Id == id))
            {
                old.Dismiss();
            }
            Screen.Show("notification", title, body).Id = id;
        }
    }
}
