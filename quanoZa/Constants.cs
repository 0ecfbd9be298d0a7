/*
 * Holds app-wide static values: a preset username and password, and a chat domain with DomainID 3.
 */
using quanoZa.Models;

namespace quanoZa
{
    public static class Constants
    {
        public static string Username = "0000000000";
        public static string Password = "<password>";

        public static ChatDomain Domain = new ChatDomain
        {
            DomainID = 3,
        };

    }
}
