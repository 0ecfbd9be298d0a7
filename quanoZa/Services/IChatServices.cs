/*
 * Declares the chat client contract: login, connecting and disconnecting, history requests,
 * messaging, contact search, group chat management and push token registration. The connection
 * state uses the SignalR client's ConnectionState type. Requests such as RequestHistory and
 * SendMessage return a bare Task, and ChatMessage arrays appear only as event payloads, so callers
 * subscribe to the events to receive history data.
 */
using Microsoft.AspNet.SignalR.Client;
using quanoZa.Helpers;
using quanoZa.Models;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace quanoZa.Services {
    // авторизация, подключение: логин
    public interface IChatServices {
        /// <summary>
        /// IsInit and State are read-only in this contract, so only an implementation can change
        /// them.
        /// </summary>
        bool IsInit { get; }
        Task<AuthDTO> Login(User usr);
        Task Connect();
        /// <summary>
        /// The interface sets no range for loadBeforeIndex or loadAfterIndex, so their valid values
        /// depend on the implementation.
        /// </summary>
        Task RequestHistory(string id, int loadBeforeIndex, int loadAfterIndex);
        Task SendMessage(string recepient, string message);
        Task MessageDelivered(string recepient);
        Task SearchConact(string query);
        Task CreateGroupChat(string name);
        Task SearchConactToJoinGroup(string query, string group);
        Task AddUserToGroupChat(string threadId, string userId);
        Task<List<Chat>> GetUsersInGroupThread(string threadId);
        Task<SearchResultDTO> GetUsersInGroupUnit(string groupId);
        Task RemoveUserFromGroupThread(string threadId);
        Task<Chat> FindAssignedThread(string id);
        Task<ContactDetailInfo> GetContactDetailInfo(string id);
        void Disconnect();
        event EventHandler<ChatMessage> OnMessageReceived;
        event EventHandler<ContactsInfoResponseDTO> OnConnected;
        event EventHandler<ChatMessage[]> OnGetThreadHistoryResponse;
        event EventHandler<Chat> OnNewUserConnected;
        event EventHandler<string> OnUserDisconnected;
        event EventHandler<Chat> OnNewThreadStarted;
        event EventHandler<SearchResultDTO> OnSearchResponse;
        event EventHandler<Chat> OnNewThreadCreated;
        event EventHandler<Chat[]> OnGetUsersInGroupThreadResponse;
        event EventHandler<ChatMessage[]> OnGetThreadHistoryAppendResponse;
        event EventHandler<ChatError> OnError;
        void ResetSubscriptions();
        void RestoreConnection();
        Task<string> RegisterDevice4Push(string pushNotificationToken);
        Task<string> UnregisterDevice4Push(string pushNotificationToken);
        ConnectionState State { get; }
    }
}
