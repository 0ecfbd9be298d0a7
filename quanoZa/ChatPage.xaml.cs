/*
 * Builds the chat screen in code around a ChatViewModel: a toolbar menu that depends on platform
 * and on group versus one-to-one chat, a message list, and an input row. The list, entry and
 * buttons bind by name to view model properties and commands. Scrolling to the newest message is
 * deferred: ScrollToLastMessage only sets a flag, and OnAppearing scrolls when the flag is set.
 * Taps on messages either fetch or show images, or resolve a download URL for attached files and
 * open it outside the app.
 */
using quanoZa.Controls;
using quanoZa.Helpers;
using quanoZa.Models;
using quanoZa.Services;
using quanoZa.ViewModels;
using System;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Acr.UserDialogs;
using Splat;
using FormsPlugin.Iconize;
using Plugin.Iconize;

namespace quanoZa
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ChatPage : ContentPage
    {
        /// <summary>
        /// Kept as a field so the scroll methods can reach the list after construction.
        /// </summary>
        ListView messageList;
        /// <summary>
        /// Set by ScrollToLastMessage and cleared once the scroll has run.
        /// </summary>
        bool isScrollRequested =false;

       public ChatViewModel ViewModel { get; private set; }

        public ChatPage(ChatViewModel vm)
        {
            InitializeComponent();


            ViewModel = vm;
            // Gives the view model this page's navigation stack so its commands can push pages.
            ViewModel.Navigation = Navigation;
            BindingContext = ViewModel;

            // Only one-to-one chats get a toolbar item, and its text follows the view model's
            // UserStatus.
            if (!ViewModel.IsGroupChat)
            {
                var UserStatusMenu = new ToolbarItem { Priority = 1, Order = ToolbarItemOrder.Primary };
                UserStatusMenu.SetBinding(MenuItem.TextProperty, new Binding("UserStatus"));
                ToolbarItems.Add(UserStatusMenu);
            }
            this.Title = vm.Title;

            // iOS gets a single icon that opens an action sheet calling view model methods
            // directly. Android adds secondary menu items bound to view model commands.
            switch(Device.RuntimePlatform)
            {
                case Device.iOS:
                    var RightMenu = new IconToolbarItem { Icon ="fa-ellipsis-v", IconColor = Color.FromRgb(0,122,255) };

                    // The broadcast/discussion label is chosen once from IsBroadcast while the
                    // page is built, so it keeps that text after the toggle runs.
                    if (ViewModel.IsGroupChat)
                        RightMenu.Command = new Command((sender) => {
                            var info = new ActionSheetConfig().Add("Leave chat", () =>
                            {
                                ViewModel.LeaveGroup();
                            })
                            .Add("Chat info", () =>
                            {
                                ViewModel.ShowGroupInfo();
                            })
                            .Add("Invite user", () =>
                            {
                                ViewModel.AddUserToThread();
                            })
                            .Add(ViewModel.IsBroadcast ? "Chat for discussion" : "Chat for broadcast", () =>
                            {
                                ViewModel.ToggleToAssignedThread();
                            }).SetCancel();
                            UserDialogs.Instance.ActionSheet(info);
                        });
                    else
                        RightMenu.Command = new Command((sender) => {
                            var info = new ActionSheetConfig().Add("Info", () =>
                            {
                                ViewModel.ShowUserInfo();
                            })
                            .SetCancel();
                            UserDialogs.Instance.ActionSheet(info);
                        });


                    ToolbarItems.Add(RightMenu);

                    break;

                case Device.Android:
                    if (ViewModel.IsGroupChat)
                    {
                        var LeaveMenu = new ToolbarItem { Text = "Leave chat", Order = ToolbarItemOrder.Secondary };
                        LeaveMenu.SetBinding(MenuItem.CommandProperty, new Binding("LeaveGroupCommand"));
                        ToolbarItems.Add(LeaveMenu);

                        var ChatInfo = new ToolbarItem { Text = "Chat info", Order = ToolbarItemOrder.Secondary };
                        ChatInfo.SetBinding(MenuItem.CommandProperty, new Binding("GroupInfoCommand"));
                        ToolbarItems.Add(ChatInfo);

                        var UserInvitation = new ToolbarItem { Text = "Invite user", Order = ToolbarItemOrder.Secondary };
                        UserInvitation.SetBinding(MenuItem.CommandProperty, new Binding("AddUserToGroupCommand"));
                        ToolbarItems.Add(UserInvitation);

                        // As on iOS, this text is fixed from IsBroadcast at construction rather
                        // than bound.
                        var ChatIsAssignedToThread = new ToolbarItem { Text = ViewModel.IsBroadcast ? "Chat for discussion" : "Chat for broadcast",
                            Order = ToolbarItemOrder.Secondary };
                        ChatIsAssignedToThread.SetBinding(MenuItem.CommandProperty, new Binding("ToggleToAssignedThreadCommand"));
                        ToolbarItems.Add(ChatIsAssignedToThread);
                    }
                    else
                    {
                        var UserInfo = new ToolbarItem { Text = "Info", Order = ToolbarItemOrder.Secondary };
                        UserInfo.SetBinding(MenuItem.CommandProperty, new Binding("UserInfoCommand"));
                        ToolbarItems.Add(UserInfo);

                    }

                   break;
                // Recolors the first three toolbar items white by index, as the default branch
                // does.
                case Device.WinPhone:
                    (ToolbarItems[0] as IconToolbarItem).IconColor = Color.White;
                    (ToolbarItems[1] as IconToolbarItem).IconColor = Color.White;
                    (ToolbarItems[2] as IconToolbarItem).IconColor = Color.White;
                   break;

                default:
                    (ToolbarItems[0] as IconToolbarItem).IconColor = Color.White;
                    (ToolbarItems[1] as IconToolbarItem).IconColor = Color.White;
                    (ToolbarItems[2] as IconToolbarItem).IconColor = Color.White;
                   break;
            }

            messageList = new MessageListView()
            {
                BackgroundColor = Color.LightGray
            };

            messageList.VerticalOptions = LayoutOptions.FillAndExpand;
                // Clears the selection after each tap so the row does not stay highlighted and can
                // be tapped again; OnItemTapped is attached as a second handler and also runs.
                messageList.ItemTapped += (sender, e) => {
                    if (e.Item == null)
                        return;
                    ((ListView)sender).SelectedItem = null;
                };

            // Lets each message cell take the height of its content instead of a fixed row height.
            messageList.HasUnevenRows = true;
            messageList.SeparatorVisibility = SeparatorVisibility.None;



            // Pull-to-refresh runs RefreshCommand, and the spinner follows the view model's
            // IsRefreshing.
            messageList.IsPullToRefreshEnabled = true;
            messageList.SetBinding(ItemsView<Cell>.ItemsSourceProperty, "Messages");
            messageList.SetBinding(ListView.RefreshCommandProperty, "RefreshCommand");
            messageList.SetBinding(ListView.IsRefreshingProperty, "IsRefreshing");

            messageList.ItemTemplate = new DataTemplate(typeof(MessageViewCell));
            messageList.ItemTapped += OnItemTapped;
          

            var entry = new Entry
            {
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.FillAndExpand,

                Keyboard = Keyboard.Chat,
                Placeholder = "Type message"
            };

            // Two-way, so typed text reaches NewMessage and the entry empties when the view model
            // resets NewMessage.
            entry.SetBinding(Entry.TextProperty,"NewMessage", mode: BindingMode.TwoWay);


            entry.Margin = new Thickness(0,0,0,0);
            // The button label is the Iconize key text for the icon, drawn by the IconButton.
            var sendButton = new IconButton
            {
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.End,
                Text = Plugin.Iconize.Iconize.FindIconForKey("fa-paper-plane").Key,
                BackgroundColor = Color.White,
                TextColor = Color.LightBlue,
                FontSize = Device.GetNamedSize(NamedSize.Large, typeof(IconButton)),
                WidthRequest = 50
            };

            sendButton.SetBinding(IconButton.CommandProperty, new Binding("SendMessageCommand"));

            var attachButton = new IconButton
            {
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Start,
                Text = Plugin.Iconize.Iconize.FindIconForKey("fa-paperclip").Key,
                BackgroundColor = Color.White,
                TextColor = Color.LightBlue,
                FontSize = Device.GetNamedSize(NamedSize.Large, typeof(IconButton)),
                WidthRequest = 40
            };

            attachButton.SetBinding(IconButton.CommandProperty, new Binding("AttachFileCommand"));
            attachButton.Margin = new Thickness(0, 0, 0, 0);


            // Input row, left to right: attach button, the entry filling the remaining width, then
            // the send button.
            StackLayout inputLayout = new StackLayout() {
                Orientation= StackOrientation.Horizontal,
                VerticalOptions = LayoutOptions.End,
                BackgroundColor = Color.White,
                Spacing = 0,
                Padding = 0
            };

            inputLayout.Children.Add(attachButton);
            inputLayout.Children.Add(entry);
            inputLayout.Children.Add(sendButton);


            // The list expands to take free space and pushes the input row to the bottom.
            StackLayout stackLayout = new StackLayout();
            stackLayout.VerticalOptions = LayoutOptions.FillAndExpand;

            stackLayout.Children.Add(messageList);
            stackLayout.Children.Add(inputLayout);

            Content = stackLayout;
              
        }

        protected override void OnAppearing()
        {
            // Requires at least one message because ScrollToLastMessageInvoke uses Last(), which
            // throws on an empty collection.
            if (isScrollRequested && ViewModel.Messages.Count >0)
            {
                ScrollToLastMessageInvoke();
            }
        }

        public void ScrollToLastMessage()
        {
            isScrollRequested = true;
        }

        public void ScrollToLastMessageInvoke()
        {
            // Runs on the UI thread; the flag is reset only after the scroll call, so a request
            // persists until it is carried out.
            Device.BeginInvokeOnMainThread(() =>
            {
                this.messageList.ScrollTo(ViewModel.Messages.Last(), ScrollToPosition.End, true);
                this.isScrollRequested = false;
            });
        }

        async void OnItemTapped(object sender, ItemTappedEventArgs e)
        {
            if (e.Item != null)
            {
                var message = e.Item as ChatMessage;

                // Time separator entries are not real messages and ignore taps.
                if (message.IsServiceMsg_Time) return;

                // On the first tap an image not yet in local storage is downloaded and marked
                // downloaded. A later tap, once the file exists, opens it in DisplayPhotoPage.
                if (message.Message.Contains(ChatMessageData.ImgKey))
                {

                    string photoName = message.ParseMessageData.name;

                    if (!DependencyService.Get<IStorage>().Exists(photoName))
                    {
                        await DependencyService.Get<IRestServices>().GetUrlAndDownload(photoName, message);
                        message.IsImageDownloaded = true;
                    }
                    else
                    {
                        Navigation.PushAsync(new DisplayPhotoPage(photoName));
                    }
                }

                // Checked separately from the image case, so a message containing both keys runs
                // both branches.
                if (message.Message.Contains(ChatMessageData.BinaryKey))
                {
                    var messageData = (ChatMessageDataBinary)message.ParseMessageData;
                    string downloadUrl;

                    // A group chat passes its own Id as the first id. A one-to-one chat passes the
                    // current user's Id and the other party's Id instead.
                    if (ViewModel.IsGroupChat)
                    {
                        downloadUrl = await DependencyService.Get<IRestServices>().GetDownloadUrl(messageData.name, ViewModel.Id, null, null);
                    }
                    else
                    {
                        downloadUrl = await DependencyService.Get<IRestServices>().GetDownloadUrl(messageData.name, null, App.CurrentUser.Id, ViewModel.Id);
                    }

                    // When no URL comes back, nothing happens; otherwise the platform opens the
                    // link outside the app.
                    if (!string.IsNullOrEmpty(downloadUrl))
                        Device.OpenUri(new Uri(downloadUrl));
                }

            }
        }
    }
}
