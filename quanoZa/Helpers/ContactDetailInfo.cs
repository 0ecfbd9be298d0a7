/*
 * Details of one contact as read from JSON: user id, login, display name and chat domain. The
 * DataMember names fix the camel-case keys.
 */
namespace quanoZa.Helpers
{
    using System.Runtime.Serialization;

    using quanoZa.Models;

    [DataContract]
    public class ContactDetailInfo
    {
        #region Public Properties

        [DataMember(Name = "userId")]
        public string UserId { get; set; }

        [DataMember(Name = "userLogin")]
        public string UserLogin { get; set; }

        [DataMember(Name = "userName")]
        public string UserName { get; set; }

        [DataMember(Name = "chatDomain")]
        public ChatDomain ChatDomain { get; set; }

        #endregion
    }
}
