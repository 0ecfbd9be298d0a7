/*
 * Search response with the query, its context and thread, and the matching chats. context and
 * thread are fields, not properties.
 */
namespace quanoZa.Helpers
{
    using System;

    using quanoZa.Models;

    public class SearchResultDTO
    {
        #region Public Properties

        public String query { get; set; }
        
        public String context;

        public String thread;

        public Chat[] users { get; set; }

        #endregion
    }

}
