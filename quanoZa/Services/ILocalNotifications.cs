/*
 * Declares one call that raises a local notification with an icon id.
 */
namespace quanoZa.Services
{
	public interface ILocalNotifications
	{
		void SendLocalNotification(string title, string description, int iconID);
	}
}
