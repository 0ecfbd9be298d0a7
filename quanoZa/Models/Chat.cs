namespace quanoZa.Models
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    using quanoZa.Helpers;

    [DataContract]
    public class Chat
    {
        #region Public Properties

        /// <summary>
        /// Derived, not stored: ThreadId for groups, UserId otherwise, so flipping IsGroup changes
        /// what goes out under "id".
        /// </summary>
        [DataMember(Name = "id")]
        public string Id
        {
            get
            {
                if (this.IsGroup)
                {
                    return this.ThreadId;
                }

                return this.UserId;
            }
        }

        /// <summary>
        /// ConnectionId, Token, Messages, Users, LastMessageTime and LastMessageText have no
        /// DataMember and stay out of the contract.
        /// </summary>
        public string ConnectionId { get; set; }

        #region For Group thread/unit

        [DataMember(Name = "threadId")]
        public string ThreadId { get; set; }

        #endregion

        #region For private thread

        [DataMember(Name = "userId")]
        public string UserId { get; set; }

        [DataMember(Name = "userLogin")]
        public string UserLogin { get; set; }

        [DataMember(Name = "userName")]
        public string UserName { get; set; }

        #endregion

        [DataMember(Name = "title")]
        public string Title { get; set; }

        [DataMember(Name = "pendingMsg")]
        public int PendingMsg { get; set; }

        public string Token { get; set; }

        public List<ChatMessage> Messages { get; set; }

        public List<Chat> Users { get; set; }

        [DataMember(Name = "isGroup")]
        public bool IsGroup { get; set; }

        [DataMember(Name = "isOnline")]
        public bool IsOnline { get; set; }

        [DataMember(Name = "isBroadcast")]
        public bool IsBroadcast { get; set; }

        [DataMember(Name = "isBot")]
        public bool IsBot { get; set; }

        [DataMember(Name = "lastMessageID")]
        public int LastMessageID { get; set; }

        public DateTime LastMessageTime { get; set; }

        public string LastMessageText { get; set; }

        /// <summary>
        /// Checked in order: a group without ThreadId is GroupUnit, then broadcast or plain thread;
        /// non-groups split on IsBot alone. Example: IsGroup true, ThreadId "t1", IsBroadcast false
        /// gives GroupThread.
        /// </summary>
        [DataMember(Name = "contactKind")]
        public ContactKind Kind
        {
            get
            {
                if (this.IsGroup)
                {
                    if (string.IsNullOrEmpty(this.ThreadId))
                    {
                        return ContactKind.GroupUnit;
                    }

                    if (!this.IsBroadcast)
                    {
                        return ContactKind.GroupThread;
                    }

                    return ContactKind.GroupBroadcastThread;
                }
                if (!this.IsBot)
                {
                    return ContactKind.PrivateThread;
                }

                return ContactKind.PrivateBotThread;
            }
        }

        #endregion
    }
}
