/*
 * Navigation page that passes its root page unchanged to IconNavigationPage.
 */
using Xamarin.Forms;
using FormsPlugin.Iconize;

namespace quanoZa.Views
{
    public class BaseNavigationPage : IconNavigationPage
    {
        public BaseNavigationPage(Page root) : base(root)
        {
        }
    }
}
