/*
 * Response pairing a hash tag with the chats of the contact list.
 */
namespace quanoZa.Helpers
{
    using System.Collections.Generic;

    using quanoZa.Models;

    public class ContactsInfoResponseDTO
    {
        public string HashTag { get; set; }

        public List<Chat> Contacts { get; set; }
    }
}
