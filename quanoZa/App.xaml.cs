/*
 * Holds the app's process-wide static state and lazily created shared objects (settings store,
 * chat database, current user), and chooses the first page from whether a user token is stored.
 * The constructor subscribes to connect and disconnect messages from IChatServices to track
 * IsConnected. It also hooks device connectivity changes to resume or drop the chat connection.
 * Lifecycle overrides and Logout all reach the chat service through DependencyService. Logout
 * wipes settings, database and UI state, then returns to the login page on the main thread.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using quanoZa.Models;
using ModernHttpClient;
using quanoZa.DB;
using System.Net.Http;
using quanoZa.Services;
using quanoZa.Helpers;
using FormsPlugin.Iconize;
using quanoZa.Views;

namespace quanoZa
{
    public partial class App : Application
    {
        #region Graphics & text

        #region Text
        public static string Title { get; } = "UIS chat";
        #endregion

        #region Colors

        #endregion

        #endregion


        #region API
        public static string BackendURL
        {
           // Read on every access, so a change to the environment variable takes effect without
           // restarting; the fixed URL is used only when the variable is unset.
           get { return Environment.GetEnvironmentVariable("QUANOZA_BACKEND_URL") ?? "https://chatbackend.example"; }
        }

        public static string BackendIP
        {
            get { return "https://203.0.113.10/"; }
        }

        public static string BackendToken
        {
            get { return "YOUR_BACKEND_TOKEN"; }
        }

        public static int Version { get; } = 2;
        public static string Bundle { get; } = "com.example.uischat";
        public static string ApiClientToken = "YOUR_API_CLIENT_TOKEN";
        public static bool LogsSentFlag { get; set; } = false;
        #endregion

        #region Database
        public const string DATABASE_NAME = "chats.db";
        /// <summary>
        /// Public backing field for Database, which creates the repository on first access while
        /// this is still null.
        /// </summary>
        public static ChatRepository database;

        public static string DBPath { get; set; }
        #endregion

        #region Helpers
        private static SettingsMngr _settings;
        /// <summary>
        /// Created on first read and then shared by every static member here that reads or saves a
        /// settings key.
        /// </summary>
        public static SettingsMngr Settings
        {
            get
            {
                if (_settings == null)
                    _settings = new SettingsMngr();
                return _settings;
            }
        }

        public static ClientPlatform DevicePlatform
        {
            get
            {
                // Any runtime platform other than iOS is reported as Android.
                if (Xamarin.Forms.Device.RuntimePlatform == Device.iOS)
                    return ClientPlatform.iOS;
                return ClientPlatform.Android;
            }
        }

        /// <summary>
        /// Logged-in state comes only from a non-empty stored UserToken. The setter acts only on
        /// false, saving an empty token; assigning true changes nothing.
        /// </summary>
        public static bool IsUserLoggedIn { get { return !string.IsNullOrEmpty(Settings.Get("UserToken")); }
            set { if (!value) { Settings.Save("UserToken", string.Empty); } } }
        public static bool IsSleeping = false;
        public static bool IsConnected { get; set; } = false;
        public static double FileSizeLimit { get { return 2048; } }

        private static User _currentUser;
        /// <summary>
        /// Built once from settings and cached, so later settings changes are not reflected; Logout
        /// therefore clears Password on this object directly.
        /// </summary>
        public static User CurrentUser {
            get
            {
                if (_currentUser == null)
                {
                    // Domain stays null when UserDomain is empty; otherwise the stored text goes
                    // through int.Parse, which throws if it is not a number.
                    _currentUser = new User()
                    {
                        Id = Settings.Get("UserID"),
                        Login = Settings.Get("UserLogin"),
                        Username = Settings.Get("UserName"),
                        Email = Settings.Get("UserEmail"),
                        Password = Settings.Get("UserToken"),
                        Domain = string.IsNullOrEmpty(Settings.Get("UserDomain")) ? null : new ChatDomain { DomainID = int.Parse(Settings.Get("UserDomain")) }
                    };
                }
                return _currentUser;
            }
        }
        #endregion


        public static string ContactsHashTag { get { return Settings.Get("ContactsHashTag"); } set { Settings.Save("ContactsHashTag",value); } }
        #region Init

        public static ChatRepository Database
        {
            get
            {
                if (database == null)
                    database = new ChatRepository(DATABASE_NAME);
                return database;
            }
        }
        #endregion

        public App()
        {

            InitializeComponent();


            
            // IsConnected mirrors the chat service's own connect and disconnect messages rather
            // than device connectivity.
            MessagingCenter.Subscribe<IChatServices>(this, "OnConnected", (sender) =>
            {
                IsConnected = true;
            });

            MessagingCenter.Subscribe<IChatServices>(this, "OnDisconnected", (sender) =>
            {
                IsConnected = false;
            });

            // When the network returns, OnResume is reused, so IsSleeping is also cleared and the
            // connection restored; when it drops, the chat service is disconnected.
            Plugin.Connectivity.CrossConnectivity.Current.ConnectivityChanged += (sender, args) =>
            {
                if (args.IsConnected)
                    this.OnResume();
                else
                   this.Disconnect();
            };
            


            if (IsUserLoggedIn)
            {
                // When the stored password is empty, Login is used in its place before the chats
                // list opens.
                if (string.IsNullOrEmpty(CurrentUser.Password))
                    CurrentUser.Password = CurrentUser.Login;
                MainPage = new BaseNavigationPage(new ChatsListPage());
            }else
                MainPage = new BaseNavigationPage(new LoginPage());
        }


        protected override void OnStart()
        {
        }

        protected override void OnSleep()
        {

            IsSleeping = true;
            // Only iOS drops the connection on sleep; other platforms keep it open and just set
            // IsSleeping.
            switch (Device.RuntimePlatform)
            {
                case Device.iOS:
                    Disconnect();
                    break;

            }
        }

        public void Reconnect()
        {
            DependencyService.Get<IChatServices>().RestoreConnection();
        }

        public void Disconnect()
        {
            DependencyService.Get<IChatServices>().Disconnect();
        }

        protected override void OnResume()
        {
            // Handle when your app resumes
            IsSleeping = false;
            DependencyService.Get<IChatServices>().RestoreConnection();
        }


        /// <summary>
        /// Settings and the local database are cleared at once. Alerts, service calls and page
        /// replacement are marshalled to the main thread because they touch the UI.
        /// </summary>
        public void Logout(bool authFailed)
        {
            CurrentUser.Password = string.Empty;

            Settings.Clear();
            Database.DeleteAll();
            Device.BeginInvokeOnMainThread(() =>
            {
                // A failed login shows an alert and keeps stored files; a normal logout deletes
                // them through IStorage.
                if (authFailed)
                    MainPage.DisplayAlert("Error", "Login error", "OK");
                else
                   DependencyService.Get<IStorage>().DeleteAll();

                IChatServices chatServices = DependencyService.Get<IChatServices>();
                chatServices.UnregisterDevice4Push(Settings.Get("PushDeviceToken"));
                chatServices.Disconnect();
                chatServices.ResetSubscriptions();

                // Saves an empty UserToken, so the next launch also starts at the login page.
                IsUserLoggedIn = false;
                MainPage = new BaseNavigationPage(new LoginPage());
            });
        }

        public void Logout()
        {
            Logout(false);
        }

        /// <summary>
        /// Opens the chats list in its mode that carries a file and a save-as name. It is shown
        /// modally over the current page, or becomes the root page if none exists yet.
        /// </summary>
        public async void ChooseChat( FileAttachment fileInfo, string saveAsName)
        {
            var chooseChatPage = new BaseNavigationPage(new ChatsListPage(fileInfo,saveAsName));
            if (MainPage != null)
            {
                await MainPage.Navigation.PushModalAsync(chooseChatPage);
            }
            else
            {
                MainPage = chooseChatPage;
            }
        }


    }
}
