/*
 * Connection request data: domain, login or email, password token, hash tag, device details,
 * language and app version. It has no DataContract, so Json.NET writes each public property under
 * its own name.
 */
namespace quanoZa.Helpers
{
    public class ConnectDTO
    {
        #region Public Properties

        public int DomainId { get; set; }

        /// <summary>
        /// Login OR email
        /// </summary>
        public string Login { get; set; }

        public string PswdToken { get; set; }

        public string HashTag { get; set; }

        public ClientPlatform Device { get; set; }

        public string DeviceId { get; set; }

        public string Lang { get; set; }

        public int AppVersion { get; set; }

        #endregion
    }
}
