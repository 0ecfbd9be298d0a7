/*
 * Runs the sign-in screen: a picker of chat domains, a login path and a two-step signup path. On
 * appearing, the page fills the picker from the REST service. Choosing a domain stores it on
 * App.CurrentUser and turns the buttons on. Login and signup both wipe App.Settings and the local
 * database, write the typed credentials into App.CurrentUser and call the service. On success they
 * save the server's user fields to settings, register push notifications and replace this page
 * with ChatsListPage, so back does not return here.
 */
namespace quanoZa {
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;

    using Plugin.LocalNotifications;

    using quanoZa.Helpers;
    using quanoZa.Models;
    using quanoZa.Services;

    using Xamarin.Forms;
    using Xamarin.Forms.Xaml;


    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LoginPage : ContentPage {
        // Constructor
        public LoginPage() {
            InitializeComponent();
        }

        // Defaults
        List<ChatDomain> domains;


        protected override async void OnAppearing() {
            BusyActivityIndicator.IsRunning = true;
            // Unsubscribing first keeps repeated appearances from stacking duplicate focus
            // handlers.
            DomainsPicker.Focused -= this.DomainsPicker_Focused;
            DomainsPicker.Focused += this.DomainsPicker_Focused;

            // Loading runs only while the picker is empty, so returning to the page keeps the list
            // and the current selection.
            if (DomainsPicker.Items.Count == 0) {
                // The picker stays disabled until the items and the selection handler are in
                // place.
                DomainsPicker.IsEnabled = false;
                domains = await DependencyService.Get<IRestServices>().GetDomains();
                if (domains != null) {
                    foreach (var domain in domains) {
                        DomainsPicker.Items.Add(domain.DomainTitle);
                    }
                }

                DomainsPicker.SelectedIndexChanged += (sender, args) => {
                    if (DomainsPicker.SelectedIndex != -1) {
                        string selectedValue = DomainsPicker.Items[DomainsPicker.SelectedIndex];

                        // The match is by title, so if two domains share a title the first one
                        // wins.
                        App.CurrentUser.Domain = domains.Where(d => d.DomainTitle == selectedValue).FirstOrDefault();

                        loginButton.IsEnabled = true;
                        // Signup is offered only for public domains; login is allowed for any
                        // domain.
                        signupButton.IsEnabled = App.CurrentUser.Domain.IsPublic;
                        // Changing domain takes signup back to its first step, so the next press
                        // reveals the fields again.
                        if (signupEntry.IsVisible) {
                            signupEntry.IsVisible = false;
                        }
                    }
                };

                DomainsPicker.IsEnabled = true;
            }

            BusyActivityIndicator.IsRunning = false;
        }


        /// <summary>
        /// A retry for when the picker is still empty on focus, for example after OnAppearing got a
        /// null list.
        /// </summary>
        async void DomainsPicker_Focused(object sender, FocusEventArgs e) {
            if (DomainsPicker.Items.Count == 0) {
                domains = await DependencyService.Get<IRestServices>().GetDomains();
                if (domains != null) {
                    foreach (var domain in domains) {
                        DomainsPicker.Items.Add(domain.DomainTitle);
                    }
                }
            }
        }



        // Signup logic
        void OnSignUpButtonClicked(object sender, EventArgs e) {
            // The first press only reveals the name and email inputs with 250 ms scale animations;
            // a second press submits.
            if (!signupEntry.IsVisible) {
                signupEntry.IsVisible = true;

                nameLabel.IsVisible = true;
                nameLabel.ScaleTo(1, 250);

                nameEntry.IsVisible = true;
                nameEntry.ScaleTo(1, 250);

                emailLabel.IsVisible = true;
                emailLabel.ScaleTo(1, 250);

                emailEntry.IsVisible = true;
                emailEntry.ScaleTo(1, 250);
            }
            else {
                SignupUser();
            }
        }

        async void SignupUser() {
            BusyActivityIndicator.IsRunning = true;

            // Username, password and name must be non-blank after trimming; email is only checked
            // for being non-empty.
            if (!string.IsNullOrEmpty(usernameEntry.Text?.Trim()) && !string.IsNullOrEmpty(passwordEntry.Text?.Trim())
                && !string.IsNullOrEmpty(nameEntry.Text?.Trim()) && !string.IsNullOrEmpty(emailEntry.Text)) {
                // Stored data is wiped before the request, so a failed signup leaves no earlier
                // user saved.
                App.Settings.Clear();
                App.Database.DeleteAll();
                // The password is kept as typed, without trimming.
                App.CurrentUser.Login = usernameEntry.Text.TrimEnd().TrimStart();
                App.CurrentUser.Password = passwordEntry.Text;
                App.CurrentUser.Username = nameEntry.Text.Trim();
                App.CurrentUser.Email = emailEntry.Text.Trim();
            }
            else {
                messageLabel.Text = "Fill in all fields";
                BusyActivityIndicator.IsRunning = false;
                return;
            }

            bool success = await ProcessSignup();

            BusyActivityIndicator.IsRunning = false;

            if (success) {
                DependencyService.Get<IPushNotifications>().Register();
                // Putting ChatsListPage beneath this page and then popping leaves the chats list
                // as the navigation root.
                await Task.Yield();
                this.Navigation.InsertPageBefore(new ChatsListPage(), this);
                await Navigation.PopAsync();
            }
            else {
                messageLabel.Text = "Signup is failed. Try other login";
            }
        }

        async Task<bool> ProcessSignup() {
            var newUser = await DependencyService.Get<IRestServices>().Signup();

            if (newUser != null) {
                App.CurrentUser.Id = newUser.Id;
                // The server's Password value is the token; it is saved below as UserToken.
                App.CurrentUser.Password = newUser.Password;
                App.CurrentUser.Username = newUser.Username;
                App.CurrentUser.Email = newUser.Email;

                App.Settings.Save("UserID", newUser.Id);
                App.Settings.Save("UserLogin", App.CurrentUser.Login);
                App.Settings.Save("UserName", App.CurrentUser.Username);
                App.Settings.Save("UserEmail", App.CurrentUser.Email);
                App.Settings.Save("UserToken", newUser.Password);
                // Needs a selected domain, which holds because the signup button is enabled only
                // after a selection.
                App.Settings.Save("UserDomain", App.CurrentUser.Domain.DomainID.ToString());

                // A push device is registered only when a device token is present in settings.
                if (!string.IsNullOrEmpty(App.Settings.Get("PushDeviceToken"))) { // add push device
                    await DependencyService.Get<IChatServices>().RegisterDevice4Push(App.Settings.Get("PushDeviceToken"));

                }


                return true;
            }
            return false;
        }


        // Login logic
        async void OnLoginButtonClicked(object sender, EventArgs e) {
            BusyActivityIndicator.IsRunning = true;

            // Wiping happens before the check, so a failed login also leaves the app signed out.
            App.Settings.Clear();
            App.Database.DeleteAll();


            // With an empty username, Login becomes empty and the password is left unchanged;
            // AreCredentialsCorrect then fails without a network call.
            if (!string.IsNullOrEmpty(usernameEntry.Text)) {
                App.CurrentUser.Login = usernameEntry.Text.TrimEnd().TrimStart();
                App.CurrentUser.Password = passwordEntry.Text;
            }
            else {
                App.CurrentUser.Login = string.Empty;
            }

            bool success = await AreCredentialsCorrect(App.CurrentUser);

            BusyActivityIndicator.IsRunning = false;
            if (success) {
                // notifications
                DependencyService.Get<IPushNotifications>().Register();
                await Task.Yield();
                this.Navigation.InsertPageBefore(new ChatsListPage(), this);
                await Navigation.PopAsync();
            }
            else {
                messageLabel.Text = "Login failed";
                passwordEntry.Text = string.Empty;
                // The reset-password link is shown only for public domains.
                if (App.CurrentUser.Domain.IsPublic){
                    resetPswdLabel.IsVisible = true;
                }
            }
        }

        async Task<bool> AreCredentialsCorrect(User user) {
            // For example, Login "" returns false at once and never calls Login on the chat
            // service.
            if (string.IsNullOrEmpty(user.Login)) {
                return false;
            }

            var _chatServices = DependencyService.Get<IChatServices>();
            var resultState = await _chatServices.Login(user);

            if (resultState != null && resultState.State == AuthState.Success) {
                App.CurrentUser.Id = resultState.Guid;
                App.CurrentUser.Username = resultState.Name;
                App.CurrentUser.Password = resultState.Token;
                App.CurrentUser.Email = resultState.Email;

                App.Settings.Save("UserID", resultState.Guid);
                App.Settings.Save("UserLogin", user.Login);
                // The user passed in is App.CurrentUser, so Username here is resultState.Name,
                // assigned just above.
                App.Settings.Save("UserName", user.Username);
                App.Settings.Save("UserEmail", resultState.Email);
                App.Settings.Save("UserToken", resultState.Token);
                App.Settings.Save("UserDomain", user.Domain.DomainID.ToString());

                if (!string.IsNullOrEmpty(App.Settings.Get("PushDeviceToken"))) { // add push device
                    await _chatServices.RegisterDevice4Push(App.Settings.Get("PushDeviceToken"));
                }

                return true;
            }

            return false;
        }


        /// <summary>
        /// Hiding the label first stops it from being tapped again while the request runs.
        /// </summary>
        async void ResetPassword(object sender, EventArgs e) {
            (sender as Label).IsVisible = false;

            bool resultState = await DependencyService.Get<IRestServices>().ResetPswd();

            if (resultState){
                messageLabel.Text = "New password was sent to your email.\nChange it after Login";
            }
            else {
                messageLabel.Text = "Error while resetting password";
            }
        }
    }
}
