/*
 * Chat domain record: numeric id, title and whether the domain is public.
 */
namespace quanoZa.Models
{
    public class ChatDomain
    {
        #region Public Properties

        /// <summary>
        /// id
        /// </summary>
        public int DomainID { get; set; }

        public string DomainTitle { get; set; }

        public bool IsPublic { get; set; }

        #endregion
    }
}
