/*
 * Wraps a SignalR connection to the backend's "chatHub" as a chat service shared through
 * DependencyService. Calls to the server go out as hub method invocations. Server pushes
 * registered in Connect are raised again as this class's C# events. The StateChanged handler
 * shares the _disconnectRequested and _isConnectRequested flags with Disconnect and Connect. It
 * uses them to decide whether to notify, show a toast, schedule a reconnect after five seconds, or
 * run Connect again. A static GetNewMessages opens its own short-lived connection to pull new
 * messages into the local database.
 */
using Acr.UserDialogs;
using quanoZa.Helpers;
using quanoZa.Models;
using Microsoft.AspNet.SignalR.Client;
using Plugin.Connectivity;
using Plugin.DeviceInfo;
using Plugin.LocalNotifications;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Forms;

[assembly: Dependency(typeof(quanoZa.Services.ChatServices))]

namespace quanoZa.Services
{
    public class ChatServices : IChatServices
    {
        /// <summary>
        /// Built once in the constructor; every instance-level call goes through this one
        /// connection and its proxy, while the static GetNewMessages opens its own.
        /// </summary>
        readonly HubConnection _connection;
        readonly IHubProxy _proxy;
        /// <summary>
        /// Set to true once the push handlers are registered, so later Connect calls skip
        /// registering them again.
        /// </summary>
        private bool _init;
        /// <summary>
        /// True only while Disconnect is stopping the connection, so a drop seen during that time
        /// counts as intentional: no lost-connection toast and no scheduled reconnect.
        /// </summary>
        private bool _disconnectRequested;
        /// <summary>
        /// Set just before Connect starts the connection and cleared by the state handler on the
        /// next transition to Connected, so that transition does not launch a second Connect while
        /// the first is still sending connectMobile.
        /// </summary>
        private bool _isConnectRequested;

        public bool IsInit
        {
            get { return _init; }
        }

        public event EventHandler<ChatMessage> OnMessageReceived;

        public event EventHandler<ContactsInfoResponseDTO> OnConnected;

        public event EventHandler<ChatMessage[]> OnGetThreadHistoryResponse;

        public event EventHandler<ChatMessage[]> OnGetThreadHistoryAppendResponse;

        public event EventHandler<Chat> OnNewUserConnected;

        public event EventHandler<String> OnUserDisconnected;

        public event EventHandler<Chat> OnNewThreadStarted;

        public event EventHandler<SearchResultDTO> OnSearchResponse;

        public event EventHandler<Chat> OnNewThreadCreated;

        public event EventHandler<Chat[]> OnGetUsersInGroupThreadResponse;

        public event EventHandler<ChatError> OnError;

        public ChatServices()
        {
            _connection = new HubConnection(App.BackendURL);
            _connection.Headers.Add("Host", App.BackendURL.Replace("https://", string.Empty));
            _proxy = _connection.CreateHubProxy("chatHub");
            _connection.StateChanged += _connection_StateChanged;
        }

        /// <summary>
        /// Runs three independent checks on each state transition, so a single change can trigger
        /// more than one of them.
        /// </summary>
        void _connection_StateChanged(StateChange obj)
        {
            // A drop out of Connected, whether to Disconnected or Reconnecting, is broadcast
            // through MessagingCenter as "OnDisconnected"; the toast appears only when Disconnect
            // did not request the drop.
            if ((obj.NewState.Equals(ConnectionState.Disconnected) || obj.NewState.Equals(ConnectionState.Reconnecting)) && obj.OldState.Equals(ConnectionState.Connected))
            {
                MessagingCenter.Send<IChatServices>(this, "OnDisconnected");
                if (!_disconnectRequested)
                {
                    UserDialogs.Instance.Toast("Connection is lost");
                }

            }

            // Any unrequested move into Disconnected, from any previous state, schedules
            // RestoreConnection after 5000 ms; RestoreConnection checks the state again before it
            // reconnects.
            if (obj.NewState == ConnectionState.Disconnected && !_disconnectRequested)
            {
                TaskHelpers.LogExceptions(Task.Delay(5000).ContinueWith(t => RestoreConnection()));
            }

            if (obj.NewState == ConnectionState.Connected)
            {
                MessagingCenter.Send<IChatServices>(this, "OnConnected");
                // After a fresh start or an automatic reconnect, a logged-in user is announced to
                // the server again through Connect, unless Connect itself started this connection.
                if (obj.OldState == ConnectionState.Connecting || obj.OldState == ConnectionState.Reconnecting)
                {
                    if (App.IsUserLoggedIn)
                    {
                        if (_isConnectRequested) // Connect already started!
                        {
                            _isConnectRequested = false;
                            return;
                        }

                        // Runs on the thread pool so the state callback does not wait on the hub
                        // invocation; the task is handed to TaskHelpers.LogExceptions.
                        TaskHelpers.LogExceptions(Task.Run(async () => { await Connect(); }));
                    }
                }
            }
        }

        public void Disconnect()
        {
            // The flag brackets the Stop call so state callbacks raised while Stop runs see a
            // requested disconnect; it is cleared afterwards so later unexpected drops are handled
            // again.
            _disconnectRequested = true;
            _connection.Stop();
            _disconnectRequested = false;
        }

        /// <summary>
        /// Needs App.CurrentUser with a Domain whenever the connection ends up Connected, because
        /// the login details are read from it.
        /// </summary>
        public async Task Connect()
        {
            _disconnectRequested = false;
            if (!_init)
            {
                // Each server method name maps to one event, and several map to the same one:
                // "MessageReceived", "MessageReceivedObj" and "onMessage" all raise
                // OnMessageReceived.
                _proxy.On<string, string>("MessageReceived", (username, text) =>
                {
                    OnMessageReceived?.Invoke(this, new ChatMessage() { Name = username, Message = text });                    
                });

                _proxy.On<Models.ChatMessage>("MessageReceivedObj", (msg) =>
                {
                    OnMessageReceived?.Invoke(this, msg);
                });

                _proxy.On<Helpers.ContactsInfoResponseDTO>("onConnectedMobile", (contactsInfo) =>
                {
                    OnConnected?.Invoke(this, contactsInfo);
                });

                _proxy.On<Models.ChatMessage[]>("onGetHistory", (messages) =>
                {
                    OnGetThreadHistoryResponse?.Invoke(this, messages);
                });

                _proxy.On<Models.ChatMessage[]>("onGetNewMessages", (messages) =>
                {
                    OnGetThreadHistoryAppendResponse?.Invoke(this, messages);
                });

                // The thread id and index arguments are dropped, so subscribers get only the
                // messages, exactly as they do for "onGetHistory".
                _proxy.On<int, Models.ChatMessage[], int>("OnGetThreadHistoryResponse", (id, messages, index) =>
                {
                    OnGetThreadHistoryResponse?.Invoke(this, messages);
                });


                _proxy.On<Models.ChatMessage>("onMessage", (message) =>
                {
                    OnMessageReceived?.Invoke(this, message);
                });

                _proxy.On<Chat>("onNewUserConnected", (user) =>
                {
                    OnNewUserConnected?.Invoke(this, user);
                });

                // Only the id is forwarded; the name argument is discarded.
                _proxy.On<string, string>("onUserDisconnected", (id, name) =>
                {
                    OnUserDisconnected?.Invoke(this, id);
                });

                _proxy.On<Chat>("onNewThreadStarted", (thread) =>
                {
                    OnNewThreadStarted?.Invoke(this, thread);
                });

                _proxy.On<SearchResultDTO>("onSearchResult", (results) =>
                {
                    OnSearchResponse?.Invoke(this, results);
                });

                _proxy.On<string, string>("onNewThreadCreated", (id, title) =>
                {
                    OnNewThreadCreated?.Invoke(this, new Chat() { ThreadId = id, Title = title });
                });

                // The thread id is discarded; subscribers receive only the user array.
                _proxy.On<string, Chat[]>("onGetUsersInGroupThreadResponse", (threadId, users) =>
                {
                    OnGetUsersInGroupThreadResponse?.Invoke(this, users);
                });

                _proxy.On<string, string>("onError", (errorClass, errorName) =>
                {
                    OnError?.Invoke(this, new ChatError() { Class = errorClass, Name = errorName });
                });

                _init = true;
            }

            // When the device reports no network, nothing is started and the user sees a toast
            // instead.
            if (CrossConnectivity.Current.IsConnected)
            {
                if (_connection.State == ConnectionState.Disconnected)
                {
                    // The flag is set before Start, so the Connected transition this Start raises
                    // is recognised as coming from Connect.
                    _isConnectRequested = true;
                    await _connection.Start();
                }

                // The state is checked again after Start; if it did not reach Connected, no login
                // details are sent.
                if (_connection.State == ConnectionState.Connected)
                {
                    // Any runtime platform other than iOS is reported as Android.
                    ClientPlatform platform = ClientPlatform.Android;
                    if (Device.RuntimePlatform == Device.iOS)
                    {
                        platform = ClientPlatform.iOS;
                    }
                    var connectInfo = new ConnectDTO()
                    {
                        DomainId = App.CurrentUser.Domain.DomainID,
                        Login = App.CurrentUser.Login,
                        PswdToken = App.CurrentUser.Password,
                        HashTag = App.ContactsHashTag,
                        Device = platform,
                        DeviceId = CrossDeviceInfo.Current.Id,
                        Lang = "en",
                        AppVersion = App.Version
                    };

                    await _proxy.Invoke("connectMobile", connectInfo);

                }
            }
            else
            {
                UserDialogs.Instance.Toast("No connection with Internet");
            }
        }

        /// <summary>
        /// This getter can change state: when the connection is Disconnected and the device reports
        /// network, it blocks on Start and then reads itself again. Connecting and Reconnecting
        /// return false without waiting.
        /// </summary>
        public bool IsConnected
        {
            get
            {
                if (_connection.State == ConnectionState.Connected)
                {
                    return true;
                }

                if (_connection.State == ConnectionState.Disconnected)
                {
                    if (CrossConnectivity.Current.IsConnected)
                    {
                        // This Start does not set _isConnectRequested, so its
                        // Connecting-to-Connected transition makes the state handler run Connect
                        // for a logged-in user.
                        _connection.Start().Wait();
                        // The second read returns true once Start has reached Connected; if the
                        // connection is still Disconnected and the network is still present, it
                        // starts again.
                        return IsConnected;
                    }
                    return false;
                }


                return false;
            }
        }

        public ConnectionState State
        {
            get
            {

                return _connection.State;
            }
        }

        /// <summary>
        /// Called from the five-second timer in the state handler; it does nothing if the
        /// connection has left Disconnected in the meantime.
        /// </summary>
        public void RestoreConnection()
        {
            if (State.Equals(ConnectionState.Disconnected))
            {
                TaskHelpers.LogExceptions(Task.Run(async () => { await Connect(); }));
            }
        }

        /// <summary>
        /// Returns null when no connection can be made or when the "login" invocation throws; the
        /// exception is logged through IStorage and not rethrown.
        /// </summary>
        public async Task<AuthDTO> Login(User usr)
        {
            if (!IsConnected)
                return null;
            AuthDTO result = null;
            try
            {
                result = await _proxy.Invoke<AuthDTO>("login", usr.Login, usr.Password, usr.Domain.DomainID, App.DevicePlatform, "en");

            }
            catch (Exception e)
            {
                DependencyService.Get<IStorage>().Log("Error " + e.Message, e.StackTrace);
            }

            return result;
        }

        /// <summary>
        /// Like the other plain sends below, this silently does nothing when IsConnected is false,
        /// and any hub exception reaches the caller.
        /// </summary>
        public async Task SendMessage(string recepient, string message)
        {
            if (IsConnected)
            {
                await _proxy.Invoke("sendPrivateMessage", recepient, message);
            }

        }

        public async Task MessageDelivered(string recepient)
        {
            if (IsConnected)
            {
                await _proxy.Invoke("messageDelivered", recepient);
            }

        }

        /// <summary>
        /// Returns no data itself; hub errors are logged through IStorage instead of being thrown.
        /// </summary>
        public async Task RequestHistory(string id, int loadBeforeIndex, int loadAfterIndex)
        {
            if (IsConnected)
            {
                try
                {
                    await _proxy.Invoke("getThreadHistory", id, loadBeforeIndex, loadAfterIndex);
                }
                catch (Exception e)
                {
                    DependencyService.Get<IStorage>().Log("Error " + e.Message, e.StackTrace);
                }

            }

        }

        /// <summary>
        /// Passes null as the second searchContact argument, where SearchConactToJoinGroup passes a
        /// group id; SearchListViewModel reads the results from OnSearchResponse.
        /// </summary>
        public async Task SearchConact(string query)
        {
            if (IsConnected)
            {
                try
                {
                    await _proxy.Invoke("searchContact", query, null);
                }
                catch (Exception e)
                {
                    DependencyService.Get<IStorage>().Log("Error " + e.Message, e.StackTrace);
                }

            }

        }

        public async Task CreateGroupChat(string name)
        {
            if (IsConnected)
            {
                await _proxy.Invoke("createGroupChat", name);
            }

        }

        public async Task SearchConactToJoinGroup(string query, string group)
        {
            if (IsConnected)
            {
                await _proxy.Invoke("searchContact", query, group);
            }

        }

        public async Task AddUserToGroupChat(string threadId, string userId)
        {
            if (IsConnected)
            {
                await _proxy.Invoke("addUserToGroupThread", threadId, userId);
            }

        }

        /// <summary>
        /// When not connected, this returns an empty list rather than null.
        /// </summary>
        public async Task<List<Chat>> GetUsersInGroupThread(string threadId)
        {
            if (IsConnected)
            {
                return await _proxy.Invoke<List<Chat>>("getUsersInGroupThread", threadId);
            }

            return new List<Chat>();
        }

        /// <summary>
        /// When not connected, this returns an empty result; string.Empty is sent as the second
        /// argument.
        /// </summary>
        public async Task<SearchResultDTO> GetUsersInGroupUnit(string groupId)
        {
            if (IsConnected)
            {
                return await _proxy.Invoke<SearchResultDTO>("getGroupUnitMembers", groupId, string.Empty);
            }

            return new SearchResultDTO();
        }

        public async Task RemoveUserFromGroupThread(string threadId)
        {
            if (IsConnected)
            {
                await _proxy.Invoke("removeUserFromGroupThread", threadId);
            }

        }

        /// <summary>
        /// Returns null both when no connection can be made and when the invocation fails; a
        /// failure is logged.
        /// </summary>
        public async Task<ContactDetailInfo> GetContactDetailInfo(string id)
        {
            if (!IsConnected)
                return null;
            try
            {
                return await _proxy.Invoke<ContactDetailInfo>("getContactInfo", id);
            }
            catch (Exception e)
            {
                DependencyService.Get<IStorage>().Log("Error " + e.Message, e.StackTrace);
            }

            return null;
        }

        /// <summary>
        /// Returns null both when no connection can be made and when the invocation fails; a
        /// failure is logged.
        /// </summary>
        public async Task<Chat> FindAssignedThread(string id)
        {
            if (!IsConnected)
                return null;
            try
            {
                return await _proxy.Invoke<Chat>("findAssignedThread", id);
            }
            catch (Exception e)
            {
                DependencyService.Get<IStorage>().Log("Error " + e.Message, e.StackTrace);
            }

            return null;
        }

        /// <summary>
        /// Static and self-contained: sends the last message id of each locally stored chat with
        /// "getNewMessages", saves the returned contacts and messages to App.Database, then stops
        /// its connection. It blocks the calling thread throughout and returns null, after showing
        /// a local notification, on any failure inside the try.
        /// </summary>
        public static List<ChatMessagesDTO> GetNewMessages(ClientPlatform device, string dbPath = null, string callbackPushNotificationId = null)
        {
            HubConnection connection = new HubConnection(App.BackendURL);
            IHubProxy proxy = connection.CreateHubProxy("chatHub");
            // Start is waited on outside the try, so a failure to connect reaches the caller
            // instead of producing the notification.
            connection.Start().Wait();


            try
            {
                // dbPath is applied only when App.DBPath is still empty, so an existing path is
                // never overwritten.
                if (string.IsNullOrEmpty(App.DBPath) && !string.IsNullOrEmpty(dbPath))
                {
                    App.DBPath = dbPath;
                }

                var chatRepo = App.Database;
                var contacts = chatRepo.GetContacts();
                List<Chat> lastMessState = new List<Chat>();
                foreach (var item in contacts)
                {
                    var c = new Chat()
                    {
                        LastMessageID = item.LastMsgID
                    };
                    // A group chat is keyed by ThreadId and any other chat by UserId, each paired
                    // with its stored LastMsgID.
                    if (item.IsGroup)
                    {
                        c.ThreadId = item.ChatId;
                    }
                    else
                    {
                        c.UserId = item.ChatId;
                    }
                    lastMessState.Add(c);
                }


                // Unlike Connect, HashTag carries the push callback id here and DeviceId is left
                // unset.
                var connectInfo = new ConnectDTO()
                {
                    DomainId = App.CurrentUser.Domain.DomainID,
                    Login = App.CurrentUser.Login,
                    PswdToken = App.CurrentUser.Password,
                    HashTag = callbackPushNotificationId,
                    Device = device,
                    Lang = "en",
                    AppVersion = App.Version
                };

                var newMessages = proxy.Invoke<List<ChatMessagesDTO>>("getNewMessages", connectInfo, lastMessState).GetAwaiter().GetResult();

                foreach (var chatMessageDto in newMessages)
                {
                    // A contact the server flags as not cached locally is saved before its
                    // messages are written.
                    if (chatMessageDto.IsNotLocalyCached)
                    {
                        chatRepo.SaveContact(new DB.Contact()
                        {
                            ChatId = chatMessageDto.Id,
                            Title = chatMessageDto.Title,
                            IsGroup = chatMessageDto.IsGroup,
                            IsBroadcast = chatMessageDto.IsBroadcast,
                            IsBot = chatMessageDto.IsBot
                        });
                    }

                    foreach (var chatMessage in chatMessageDto.Messages)
                    {
                        chatRepo.CreateOrRewriteMessage(new DB.Message()
                        {
                            MsgId = chatMessage.ID,
                            ChatId = chatMessage.ThreadId,
                            FromUser = chatMessage.FromUserName,
                            IsSelfMsg = chatMessage.SelfMsg,
                            Text = chatMessage.Message,
                            MsgTime = chatMessage.Time
                        });
                    }
                }

                // The connection is stopped on the success path and also in the catch block.
                connection.Stop();

                return newMessages;
            }
            catch (Exception e)
            {
                connection.Stop();
                CrossLocalNotifications.Current.Show($"{App.Title}: Error in Chat service", e.Message, 1);
            }

            return null;

        }

        /// <summary>
        /// Returns an empty string when not connected.
        /// </summary>
        public async Task<string> RegisterDevice4Push(string pushNotificationToken)
        {
            if (IsConnected)
            {
                return await _proxy.Invoke<string>("registerDevice4Push", pushNotificationToken);
            }

            return string.Empty;
        }

        /// <summary>
        /// Returns an empty string when not connected.
        /// </summary>
        public async Task<string> UnregisterDevice4Push(string pushNotificationToken)
        {
            if (IsConnected)
            {
                return await _proxy.Invoke<string>("deleteDevice4Push", pushNotificationToken);
            }

            return string.Empty;
        }

        /// <summary>
        /// Clears the subscriber list of every event at once; the push handlers registered in
        /// Connect stay in place and raise nothing until new subscribers attach.
        /// </summary>
        public void ResetSubscriptions()
        {
            OnMessageReceived = null;
            OnConnected = null;
            OnGetThreadHistoryResponse = null;
            OnGetThreadHistoryAppendResponse = null;
            OnNewUserConnected = null;
            OnUserDisconnected = null;
            OnNewThreadStarted = null;
            OnSearchResponse = null;
            OnNewThreadCreated = null;
            OnGetUsersInGroupThreadResponse = null;
            OnError = null;
        }

    }
}
