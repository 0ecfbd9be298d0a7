/*
 * Shows the chat list with a toolbar built per platform, and can also act as a picker that sends a
 * pending file to whichever chat is tapped. One ChatsListViewModel is the binding context: its
 * Chats fill the list, and its commands or methods back the toolbar and menu. The file constructor
 * puts the file and name on the view model before the page is built. The first tap sends the file
 * and clears both, so later taps only select.
 */
using System;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using quanoZa.ViewModels;
using FormsPlugin.Iconize;
using quanoZa.Helpers;
using Acr.UserDialogs;

namespace quanoZa
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class ChatsListPage : ContentPage
	{
        /// <summary>
        /// Created with the page, so the file constructor can set its fields before InitPage makes
        /// it the binding context.
        /// </summary>
        public ChatsListViewModel ViewModel = new ChatsListViewModel();
		public ChatsListPage ()
		{
            InitPage();
		}
        /// <summary>
        /// A non-empty saveAsName is what later makes a tap send the file instead of only selecting
        /// a chat.
        /// </summary>
        public ChatsListPage(FileAttachment fileInfo, string saveAsName)
        {
            Title = "Select chat to send";
            ViewModel.inboundFile = fileInfo;
            ViewModel.fileName = saveAsName;
            InitPage();
        }

        private void InitPage()
        {
            InitializeComponent();
            ViewModel.Navigation = Navigation;
            BindingContext = ViewModel;

            var searchItem = new IconToolbarItem
            {
                Icon = "fa-search",
                Command = ViewModel.SearchCommand
            };

            // The search item is added first, so every branch below can reach it as
            // ToolbarItems[0] to set its colour.
            ToolbarItems.Add(searchItem);
            switch (Device.RuntimePlatform)
            {
                case Device.iOS:
                    (ToolbarItems[0] as IconToolbarItem).IconColor = Color.FromRgb(0, 122, 255);
                    // On iOS the extra actions sit behind one ellipsis item that opens
                    // ActionSheet, instead of the secondary menu Android uses.
                    var optionsChat = new IconToolbarItem
                    {
                        Icon = "fa-ellipsis-v",
                        IconColor = Color.FromRgb(0, 122, 255),
                        Command = new Command(sender => ActionSheet(sender))
                    };
                    ToolbarItems.Add(optionsChat);
                    break;
                case Device.Android:
                    (ToolbarItems[0] as IconToolbarItem).IconColor = Color.White;
                    var newGroupChatItem = new ToolbarItem
                    {
                        Text = "New group chat",
                        Order = ToolbarItemOrder.Secondary
                    };
                    // Bound by name against the binding context, so this resolves to the view
                    // model's NewGroupThreadCommand, as the two items below do for theirs.
                    newGroupChatItem.SetBinding(MenuItem.CommandProperty, new Binding("NewGroupThreadCommand"));
                    ToolbarItems.Add(newGroupChatItem);

                    var viewProfile = new ToolbarItem
                    {
                        Text = "View profile",
                        Order = ToolbarItemOrder.Secondary
                    };
                    viewProfile.SetBinding(MenuItem.CommandProperty, new Binding("ProfileCommand"));
                    ToolbarItems.Add(viewProfile);

                    var signOut = new ToolbarItem
                    {
                        Text = "Sign out",
                        Order = ToolbarItemOrder.Secondary
                    };
                    signOut.SetBinding(MenuItem.CommandProperty, new Binding("LogoutCommand"));
                    ToolbarItems.Add(signOut);
                    break;
                case Device.WinPhone:
                    (ToolbarItems[0] as IconToolbarItem).IconColor = Color.White;
                    if (ToolbarItems.Count > 1 && ToolbarItems[1] is IconToolbarItem)
                        (ToolbarItems[1] as IconToolbarItem).IconColor = Color.White;
                    break;
                default:
                    (ToolbarItems[0] as IconToolbarItem).IconColor = Color.White;
                    if (ToolbarItems.Count > 1 && ToolbarItems[1] is IconToolbarItem)
                        (ToolbarItems[1] as IconToolbarItem).IconColor = Color.White;
                    break;
            }

            var listView = new Controls.ChatListView
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                RowHeight = 60,
                SeparatorVisibility = SeparatorVisibility.None
            };

            // ItemsSource follows the view model's Chats property, and each row is drawn by
            // ChatViewCell at a fixed height of 60.
            listView.SetBinding(ItemsView<Cell>.ItemsSourceProperty, "Chats");
            listView.ItemTapped += OnItemTapped;


            listView.ItemTemplate = new DataTemplate(typeof(Controls.ChatViewCell));


            var stack = new StackLayout();
        
            stack.Children.Add(listView);
            // Assigning Content here replaces whatever content the XAML set up with this list-only
            // layout.
            Content = stack;
        }

        async void Handle_Clicked(object sender, EventArgs e)
        {
            await this.Navigation.PopModalAsync(true);
        }
        

        protected override void OnAppearing()
        {
            // Each time the page comes back into view the stored selection is reset, so an earlier
            // tap does not linger in the view model.
            if (ViewModel.SelectedChat != null)
            {
                ViewModel.SelectedChat = null;
            }
        }

        private void OnItemTapped(object sender, ItemTappedEventArgs e)
        {
            if (e.Item == null)
            {
                return;
            }

            ViewModel.SelectedChat = e.Item as ChatViewModel;
            if (!String.IsNullOrEmpty(ViewModel.fileName))
            {
                Title = string.Empty;
                // The pending file goes to the tapped chat, then name and file are cleared so only
                // this first tap sends it.
                ViewModel.SelectedChat.SendFile(ViewModel.inboundFile, ViewModel.fileName);
                ViewModel.fileName = string.Empty;
                ViewModel.inboundFile = null;
            }
        }

        async void OnLogoutButtonClicked(object sender, EventArgs e)
        {
            // Putting a LoginPage below this page and then popping leaves the login page in this
            // page's place on the stack.
            Navigation.InsertPageBefore(new LoginPage(), this);
            await Navigation.PopAsync();
        }


        protected override void OnDisappearing()
        {
            base.OnDisappearing();
        }

        private void ActionSheet(object sender)
        {
            // Same three actions as the Android secondary menu, but calling view model methods
            // directly instead of bound commands; SetCancel adds a cancel entry.
            var options = new ActionSheetConfig()
    .Add("New group chat", () => { ViewModel.CreateGroupThread(); })
    .Add("View profile", () => { ViewModel.ViewProfile(); })
    .Add("Sign out", () => { ViewModel.Signout(); })
    .SetCancel();

            UserDialogs.Instance.ActionSheet(options);
        }
    }
}
