using Gcm.Client;

using quanoZa.Droid;
using quanoZa.Services;

[assembly: Xamarin.Forms.Dependency(typeof(PushNotificationsImplementation))]

namespace quanoZa.Droid
{
    /// <summary>
    /// Registers with GCM again (after login or signup), so that PushHandlerService.OnRegistered tags the
    /// registration with the signed-in user.
    /// </summary>
    public class PushNotificationsImplementation
        : IPushNotifications
    {
        #region IPushNotifications

        public void Register()
        {
            // Context is only set once MainActivity has registered. Before that, the running
            // activity serves as the context.
            GcmClient.Register(PushHandlerService.Context ?? MainActivity.instance, new string[] { "YOUR_GCM_SENDER_ID" });
        }

        #endregion
    }
}
