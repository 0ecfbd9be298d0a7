/*
 * Serializable record of an authentication result: state, identifiers, name, token, domain number
 * and email. All seven members carry DataMember, so a DataContract serializer reads and writes
 * each one under its own member name.
 */
namespace quanoZa.Helpers
{
    using System.Runtime.Serialization;

    [DataContract]
    public class AuthDTO
    {
        #region Fields

        [DataMember]
        public AuthState State;

        #endregion

        #region Public Properties

        [DataMember]
        public string Guid { get; set; }

        [DataMember]
        public string Id { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string Token { get; set; }

        // Extended
        [DataMember]
        public int Domain { get; set; }
        
        [DataMember]
        public string Email { get; set; }

        #endregion
    }
}
