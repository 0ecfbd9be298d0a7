/*
 * Message list control, a ListView subclass adding no behavior.
 */
using Xamarin.Forms;
using quanoZa;
using quanoZa.ViewModels;

namespace quanoZa.Controls
{
    public class MessageListView : ListView
    {

        public MessageListView()
        {
        }
    }
}
