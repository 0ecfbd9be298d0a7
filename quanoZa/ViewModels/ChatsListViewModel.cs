/*
 * Keeps the main screen's list of chats. The list is first filled from contacts in the local
 * database, then kept current by chat service events: connection, incoming messages, history,
 * presence and new threads. Those events arrive off the UI thread, so every change to the list is
 * posted with Device.BeginInvokeOnMainThread. AddChat is the single point that finds a chat by Id
 * or inserts and stores a new contact. Assigning SelectedChat opens a chat: it loads stored
 * messages, asks the service for newer history, clears the unread count and pushes a ChatPage.
 * Received messages and history are written to the database before the UI is touched.
 */
using Acr.UserDialogs;
using quanoZa.Helpers;
using quanoZa.Models;
using quanoZa.Services;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Forms;

namespace quanoZa.ViewModels
{
    public class ChatsListViewModel : INotifyPropertyChanged
    {
        private IChatServices _chatServices;

        private ChatViewModel _selectedChat;

        public event PropertyChangedEventHandler PropertyChanged;

        public INavigation Navigation { get; set; }

        public ObservableCollection<ChatViewModel> Chats { get; set; }

        public FileAttachment inboundFile;

        public string fileName;

        public ICommand SearchCommand { get; protected set; }

        public ICommand NewGroupThreadCommand { get; protected set; }

        public ICommand ProfileCommand { get; protected set; }

        public ICommand LogoutCommand { get; protected set; }

        /// <summary>
        /// For a group contact, ChatId becomes the ThreadId; otherwise it becomes the UserId. Title
        /// fills both Title and UserName.
        /// </summary>
        public ChatsListViewModel()
        {
            Chats = new ObservableCollection<ChatViewModel>();
            foreach (var contact in App.Database.GetContacts())
            {
                Chats.Add(new ChatViewModel(new Chat
                {
                    ThreadId = contact.IsGroup ? contact.ChatId : null,
                    UserId = contact.IsGroup ? null : contact.ChatId,
                    Title = contact.Title,
                    UserName = contact.Title,
                    IsGroup = contact.IsGroup,
                    IsBroadcast = contact.IsBroadcast,
                    IsBot = contact.IsBot,
                    LastMessageID = contact.LastMsgID,
                    LastMessageTime = contact.LastMsgTime,
                    LastMessageText = contact.LastMsgText
                }) { ListViewModel = this });
            }

            // Navigation is read only when a command runs, so it can be assigned after
            // construction.
            SearchCommand = new Command(() => Navigation.PushAsync(new SearchPage(this, null)));
            NewGroupThreadCommand = new Command(CreateGroupThread);
            ProfileCommand = new Command(ViewProfile);
            LogoutCommand = new Command(Signout);

            _chatServices = DependencyService.Get<IChatServices>();
            _chatServices.OnConnected += _chatServices_OnConnected;
            _chatServices.OnMessageReceived += _chatServices_OnMessageReceived;
            _chatServices.OnGetThreadHistoryResponse += _chatServices_OnGetThreadHistoryResponse;
            // Appended history goes to the same handler, which tells the cases apart by
            // IsHistoryRequested and by whether the chat already has messages.
            _chatServices.OnGetThreadHistoryAppendResponse += _chatServices_OnGetThreadHistoryResponse;
            _chatServices.OnNewUserConnected += (sender, user) => SetOnline(user.UserId, true);
            _chatServices.OnUserDisconnected += (sender, id) => SetOnline(id, false);
            // A thread started elsewhere is added to the list but not opened, unlike
            // OnNewThreadCreated, which selects it.
            _chatServices.OnNewThreadStarted += (sender, thread) => Device.BeginInvokeOnMainThread(() => AddChat(thread));
            _chatServices.OnNewThreadCreated += _chatServices_OnNewThreadCreated;
            _chatServices.OnError += _chatServices_OnError;

            // The subscriber is always Application.Current, so unsubscribing first means a newly
            // built list replaces the earlier one's handler instead of adding a second one that
            // would react to the same message.
            MessagingCenter.Unsubscribe<ViewCell, List<string>>(Application.Current, "ShowChooseUrlList");
            MessagingCenter.Subscribe<ViewCell, List<string>>(Application.Current, "ShowChooseUrlList", ChooseUrl);
            MessagingCenter.Unsubscribe<ViewCell, string[]>(Application.Current, "ShowThread");
            MessagingCenter.Subscribe<ViewCell, string[]>(Application.Current, "ShowThread", (sender, user) =>
            {
                // The payload holds the user id at index 0 and the user name at index 1.
                FoundChatExisting(new Chat { UserId = user[0], UserName = user[1] });
            });

            if (App.IsUserLoggedIn)
            {
                // Connect runs on the thread pool, and its exceptions are logged rather than lost.
                // The contact list it returns arrives through OnConnected.
                TaskHelpers.LogExceptions(Task.Run(async () => { await _chatServices.Connect(); }));
            }
        }

        protected void OnPropertyChanged(string propName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propName));
            }
        }

        public bool IsConnected
        {
            // Read straight from App each time; no change notification is raised for it here.
            get { return App.IsConnected; }
        }

        public ChatViewModel SelectedChat
        {
            get
            {
                return _selectedChat;
            }
            // Any non-null value opens the chat, so assigning the same chat again pushes another
            // page. Null only clears the selection.
            set
            {
                _selectedChat = value;
                OnPropertyChanged("SelectedChat");
                if (value != null)
                {
                    OpenChat(value);
                }
            }
        }

        private void OpenChat(ChatViewModel chat)
        {
            chat.ListViewModel = this;
            // Stored messages are loaded only the first time a chat is opened; IsInit prevents
            // loading them again.
            if (!chat.IsInit)
            {
                var messages = App.Database.GetMessages(chat.Id);
                if (messages.Count() > 0)
                {
                    chat.AppendMessages(messages);
                }
                chat.IsInit = true;
            }

            // Clearing the flag makes the history reply be appended as newer messages, not
            // inserted as older ones. The request passes 0 and the ID of the last loaded message,
            // or 0 when there are none.
            chat.IsHistoryRequested = false;
            var lastId = chat.Messages.Count > 0 ? chat.Messages.Last().ID : 0;
            TaskHelpers.LogExceptions(_chatServices.RequestHistory(chat.Id, 0, lastId));

            // Opening the chat counts its pending messages as read, and the service is told they
            // were delivered.
            if (chat.PendingMsg > 0)
            {
                chat.PendingMsg = 0;
                TaskHelpers.LogExceptions(_chatServices.MessageDelivered(chat.Id));
            }

            var chatPage = new ChatPage(chat);
            chatPage.ScrollToLastMessage();
            Navigation.PushAsync(chatPage);
        }

        public void SendMessage(string text)
        {
            // Blocks until the send task finishes; a failure surfaces as an AggregateException
            // thrown by Wait.
            _chatServices.SendMessage(SelectedChat.Id, text).Wait();
        }

        public void FoundChatExisting(ChatViewModel chat)
        {
            FoundChatExisting(chat.Chat);
        }

        public void FoundChatExisting(Chat chat)
        {
            // Posted to the main thread because AddChat changes Chats. Assigning the result opens
            // it, reusing an existing entry with the same Id.
            Device.BeginInvokeOnMainThread(() => { SelectedChat = AddChat(chat); });
        }

        public void FindAndOpenThread(Chat thread)
        {
            FoundChatExisting(thread);
        }

        /// <summary>
        /// A chat already in the list is returned as is, and the passed chat's fields are not
        /// copied onto it. A new chat goes to the top and is stored as a contact. Every shown
        /// caller runs this on the main thread.
        /// </summary>
        private ChatViewModel AddChat(Chat chat)
        {
            var existing = Chats.FirstOrDefault(c => c.Id == chat.Id);
            if (existing != null)
            {
                return existing;
            }

            var vm = new ChatViewModel(chat) { ListViewModel = this };
            Chats.Insert(0, vm);
            App.Database.SaveContact(new DB.Contact { ChatId = chat.Id, Title = vm.Title, IsGroup = chat.IsGroup, IsBroadcast = chat.IsBroadcast, IsBot = chat.IsBot });
            return vm;
        }

        private void SetOnline(string id, bool isOnline)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                // Presence applies only to private chats with that user id; group chats are
                // skipped.
                foreach (var chat in Chats.Where(c => c.IsPrivateChat && c.UserId == id))
                {
                    chat.IsOnline = isOnline;
                }
            });
        }

        /// <summary>
        /// Cancel, or a blank or whitespace-only name, does nothing. The created group is opened
        /// later through OnNewThreadCreated.
        /// </summary>
        public async void CreateGroupThread()
        {
            var result = await UserDialogs.Instance.PromptAsync("Group chat name", "New group chat", "Create", "Cancel");
            if (result.Ok && !string.IsNullOrWhiteSpace(result.Text))
            {
                await _chatServices.CreateGroupChat(result.Text.Trim());
            }
        }

        public void ViewProfile()
        {
            Navigation.PushAsync(new ProfilePage(App.CurrentUser));
        }

        public void Signout()
        {
            ((App)Application.Current).Logout();
        }

        private async void ChooseUrl(ViewCell sender, List<string> urls)
        {
            var url = await Navigation.NavigationStack.Last().DisplayActionSheet("Open link", "Cancel", null, urls.ToArray());
            if (urls.Contains(url))
            {
                Device.OpenUri(new Uri(url.StartsWith("www.") ? "http://" + url : url));
            }
        }

        #region Chat service events

        private void _chatServices_OnConnected(object sender, ContactsInfoResponseDTO e)
        {
            // Contacts may be null. Each one is found or added, then updated with the server's
            // online state, unread count and names. The record saved afterwards sets only ChatId
            // and Title.
            App.ContactsHashTag = e.HashTag;
            Device.BeginInvokeOnMainThread(() =>
            {
                foreach (var contact in e.Contacts ?? new List<Chat>())
                {
                    var chat = AddChat(contact);
                    chat.IsOnline = contact.IsOnline;
                    chat.PendingMsg = contact.PendingMsg;
                    chat.Title = contact.Title;
                    chat.UserName = contact.UserName;
                    App.Database.SaveContact(new DB.Contact { ChatId = chat.Id, Title = chat.Title });
                }
            });
        }

        private void _chatServices_OnMessageReceived(object sender, ChatMessage msg)
        {
            // The message is stored before the UI update. Its ThreadId keys the chat: as ThreadId
            // for a group message and as UserId for a private one.
            SaveMessages(new[] { msg });
            Device.BeginInvokeOnMainThread(() =>
            {
                var chat = AddChat(new Chat
                {
                    ThreadId = msg.IsGroupThreadMsg ? msg.ThreadId : null,
                    UserId = msg.IsGroupThreadMsg ? null : msg.ThreadId,
                    UserName = msg.FromUserName,
                    IsGroup = msg.IsGroupThreadMsg
                });
                chat.LastMessageText = msg.Message;
                chat.LastMessageTime = msg.Time;

                if (chat == SelectedChat)
                {
                    // The server echoes the user's own message back. It is matched to the local
                    // unsent copy (ID 0, same text), which is given the server ID instead of being
                    // shown twice.
                    var sent = chat.Messages.FirstOrDefault(m => msg.SelfMsg && m.SelfMsg && m.ID == 0 && m.Message == msg.Message);
                    if (sent != null)
                    {
                        sent.ID = msg.ID;
                    }
                    else
                    {
                        chat.AddMessage(msg);
                        TaskHelpers.LogExceptions(_chatServices.MessageDelivered(chat.Id));
                    }
                }
                else if (!msg.SelfMsg)
                {
                    chat.PendingMsg++;
                }
            });
        }

        private void _chatServices_OnGetThreadHistoryResponse(object sender, ChatMessage[] messages)
        {
            if (messages == null || messages.Length == 0)
            {
                return;
            }

            // Every message is saved first. The chat is then chosen by the first message's
            // ThreadId, so a reply for a chat not in the list is dropped from the UI but still
            // kept in the database.
            SaveMessages(messages);
            Device.BeginInvokeOnMainThread(() =>
            {
                var chat = Chats.FirstOrDefault(c => c.Id == messages[0].ThreadId);
                if (chat == null)
                {
                    return;
                }

                // A requested page of older history is inserted ordered by descending ID. An empty
                // chat takes the messages one by one. Any other chat appends them. In each case
                // the preview then shows the chat's last message.
                if (chat.IsHistoryRequested)
                {
                    chat.InsertMessages(messages.OrderByDescending(m => m.ID));
                    chat.IsHistoryRequested = false;
                }
                else if (chat.Messages.Count == 0)
                {
                    foreach (var msg in messages)
                    {
                        chat.AddMessage(msg);
                    }
                }
                else
                {
                    chat.AppendMessages(messages);
                }

                chat.LastMessageText = chat.Messages.Last().Message;
                chat.LastMessageTime = chat.Messages.Last().Time;
            });
        }

        private void _chatServices_OnNewThreadCreated(object sender, Chat thread)
        {
            // A thread created by this user is marked as a group and opened at once.
            thread.IsGroup = true;
            FoundChatExisting(thread);
        }

        private void _chatServices_OnError(object sender, ChatError e)
        {
            // An authentication error logs the user out through Logout(true). Any other error is
            // shown as an alert with its class and name.
            if (e.Class == "AuthenticationError")
            {
                ((App)Application.Current).Logout(true);
            }
            else
            {
                UserDialogs.Instance.Alert(e.Class + ": " + e.Name);
            }
        }

        private void SaveMessages(IEnumerable<ChatMessage> messages)
        {
            foreach (var msg in messages)
            {
                // Each message is written on its own record, keyed by its ID and thread.
                App.Database.CreateOrRewriteMessage(new DB.Message
                {
                    MsgId = msg.ID,
                    ChatId = msg.ThreadId,
                    FromUser = msg.FromUserName,
                    IsSelfMsg = msg.SelfMsg,
                    Text = msg.Message,
                    MsgTime = msg.Time
                });
            }
        }

        #endregion
    }
}
