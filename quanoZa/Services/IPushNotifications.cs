/*
 * Declares a parameterless Register call for push notifications.
 */
namespace quanoZa.Services {
	public interface IPushNotifications {
		void Register();
	}
}
