/*
 * Builds a profile screen for the given user, with rows that each pair a label and an entry for
 * login, name, email and a new password, plus a Save button. Login, name and email are shown
 * read-only. The save handler sends a non-empty new password through the IRestServices service and
 * writes the outcome to a status label at the bottom. On success it stores the returned token as
 * the current user's password and in settings.
 */
using System;

using Xamarin.Forms;
using quanoZa.Models;
using quanoZa.Services;

namespace quanoZa
{
    public class ProfilePage : ContentPage
    {
        public ProfilePage(User user)
        {
            // Created first so the Save handler below can write status text into it, though it is
            // placed last on the page.
            var lblInfo = new Label { WidthRequest = 90, HorizontalOptions = LayoutOptions.FillAndExpand, VerticalOptions = LayoutOptions.Center };
            // row 1
            var stackRow1 = new StackLayout { Orientation = StackOrientation.Horizontal, HorizontalOptions = LayoutOptions.FillAndExpand, VerticalOptions = LayoutOptions.Center};
            // The login and name rows show neither label nor value when the value is empty, while
            // the email row always shows its label.
            var lblLogin = new Label { WidthRequest = 100, HorizontalOptions = LayoutOptions.Fill, VerticalOptions = LayoutOptions.Center, FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)), Text = String.IsNullOrEmpty(user.Login) ? "" : "Login" };
            var entryLogin = new Entry { HorizontalOptions = LayoutOptions.FillAndExpand, IsEnabled = false, Text = String.IsNullOrEmpty(user.Login) ? "" : user.Login };
            stackRow1.Children.Add(lblLogin);
            stackRow1.Children.Add(entryLogin);
            // row 2
            var stackRow2 = new StackLayout { Orientation = StackOrientation.Horizontal, HorizontalOptions = LayoutOptions.FillAndExpand, VerticalOptions = LayoutOptions.Center };
            var lblName = new Label { WidthRequest = 100, HorizontalOptions = LayoutOptions.Fill, VerticalOptions = LayoutOptions.Center, FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)), Text = String.IsNullOrEmpty(user.Username) ? "" : "Name" };
            var entryName = new Entry { HorizontalOptions = LayoutOptions.FillAndExpand, IsEnabled = false, Text = String.IsNullOrEmpty(user.Username) ? "" : user.Username };
            stackRow2.Children.Add(lblName);
            stackRow2.Children.Add(entryName);
            // row 3
            var stackRow3 = new StackLayout { Orientation = StackOrientation.Horizontal, HorizontalOptions = LayoutOptions.FillAndExpand, VerticalOptions = LayoutOptions.Center };
            var lblEmail = new Label { WidthRequest = 100, HorizontalOptions = LayoutOptions.Fill, VerticalOptions = LayoutOptions.Center, FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)), Text = "Email" };
            var entryEmail = new Entry { HorizontalOptions = LayoutOptions.FillAndExpand, IsEnabled = false, Text = String.IsNullOrEmpty(user.Email) ? "" : user.Email };
            stackRow3.Children.Add(lblEmail);
            stackRow3.Children.Add(entryEmail);
            // row 4
            var stackRow4 = new StackLayout { Orientation = StackOrientation.Horizontal, HorizontalOptions = LayoutOptions.FillAndExpand, VerticalOptions = LayoutOptions.Center };
            var lblPswd = new Label { WidthRequest = 100, HorizontalOptions = LayoutOptions.Fill, VerticalOptions = LayoutOptions.Center, FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)), Text = "Password" };
            // The password can be changed only for a user with an email, and the Save button
            // follows the same rule.
            var entryPswd = new Entry { HorizontalOptions = LayoutOptions.FillAndExpand, IsPassword = true, Placeholder = "new password", IsEnabled = !String.IsNullOrEmpty(user.Email) };
            stackRow4.Children.Add(lblPswd);
            stackRow4.Children.Add(entryPswd);

            // buttons

            var btnSave = new Button { Text = "Save", HorizontalOptions = LayoutOptions.FillAndExpand, IsEnabled = !String.IsNullOrEmpty(user.Email) };
            btnSave.Clicked += async (sender, e) =>
            {
                // An empty password field makes Save do nothing, and no status is shown.
                if (!String.IsNullOrEmpty(entryPswd.Text))
                {
                    var newToken = await DependencyService.Get<IRestServices>().UpdatePswd(entryPswd.Text);
                    // The service answers with a token, and a null or empty one counts as failure.
                    if (String.IsNullOrEmpty(newToken))
                        lblInfo.Text = "Error updating password";
                    else
                    {
                        lblInfo.Text = "Password is updated";
                        // On success the new token replaces the in-memory password and is saved in
                        // settings under the key UserToken.
                        App.CurrentUser.Password = newToken;
                        App.Settings.Save("UserToken", newToken);
                    }
                }
            };

            // The rows stack top to bottom in order, with Save and then the status label last.
            var stackMain = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Spacing = 10,
                Padding = 10
            };
            stackMain.Children.Add(stackRow1);
            stackMain.Children.Add(stackRow2);
            stackMain.Children.Add(stackRow3);
            stackMain.Children.Add(stackRow4);
            stackMain.Children.Add(btnSave);
            stackMain.Children.Add(lblInfo);
            Content = stackMain;
        }
    }
}
