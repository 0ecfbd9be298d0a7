/*
 * User account data sent to the server, where Username and Password travel under the names "Name"
 * and "Pswd".
 */
namespace quanoZa.Models
{
    using System.Runtime.Serialization;

    [DataContract]
    public class User
    {
        #region Public Properties

        [DataMember]
        public string Id { get; set; }

        [DataMember]
        public string Login { get; set; }

        [DataMember(Name = "Name")]
        public string Username { get; set; }

        [DataMember(Name = "Pswd")]
        public string Password { get; set; }

        // For Signup only
        public ChatDomain Domain { get; set; }

        [DataMember]
        public int DomainId
        {
            // Domain has no DataMember, so only this id is serialized, and it is 0 when no domain
            // is set.
            get
            {
                if (this.Domain == null)
                {
                    return 0;
                }

                return this.Domain.DomainID;
            }
        }

        [DataMember]
        public string Email { get; set; }

        public bool IsAuth { get; set; }

        #endregion
    }
}
