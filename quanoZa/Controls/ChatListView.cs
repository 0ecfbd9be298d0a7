/*
 * Chat list control that is a plain ListView with no added behavior.
 */
using Xamarin.Forms;
using FFImageLoading.Forms;
using FormsPlugin.Iconize;
using Plugin.Iconize;

namespace quanoZa.Controls
{
    public class ChatListView : ListView
    {
        public ChatListView()
        {
        }
    }
}
