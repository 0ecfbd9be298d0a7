/*
 * JSON shape of one chat thread as the server returns it: id, title, a pending count, thread kind
 * flags and its messages. The DataMember names fix the camel-case JSON keys, so renaming a
 * property leaves the wire format unchanged.
 */
namespace quanoZa.Helpers
{
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    using quanoZa.Models;

    [DataContract]
    public class ChatMessagesDTO
    {
        #region Public Properties

        [DataMember(Name = "id")]
        public string Id { get; set; }

        [DataMember(Name = "title")]
        public string Title { get; set; }

        [DataMember(Name = "pendingMsg")]
        public int PendingMsg { get; set; }
        
        [DataMember(Name = "isGroup")]
        public bool IsGroup { get; set; }

        [DataMember(Name = "isBroadcast")]
        public bool IsBroadcast { get; set; }

        [DataMember(Name = "isBot")]
        public bool IsBot { get; set; }

        /// <summary>
        /// True for regular item returned from search
        /// </summary>
        [DataMember(Name = "isNotLocalyCached")]
        public bool IsNotLocalyCached { get; set; }

        /// <summary>
        /// Each element is read through ChatMessage's own DataContract mapping, so only its
        /// DataMember properties are filled.
        /// </summary>
        [DataMember(Name = "messages")]
        public List<ChatMessage> Messages { get; set; }

        #endregion
    }
}
