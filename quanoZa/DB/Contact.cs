/*
 * Row type for the SQLite "Contacts" table. Each row is one chat, keyed by an auto-incremented
 * "_id" column, and keeps a copy of that chat's latest message id, time and text.
 */
namespace quanoZa.DB
{
    using System;

    using SQLite;

    [Table("Contacts")]
    public class Contact
    {
        #region Public Properties

        [PrimaryKey, AutoIncrement, Column("_id")]
        public int Id { get; set; }

        public string ChatId { get; set; }

        public string Title { get; set; }

        public bool IsGroup { get; set; }

        public bool IsBroadcast { get; set; }

        public bool IsBot { get; set; }

        public int LastMsgID { get; set; }

        public DateTime LastMsgTime { get; set; }

        public string LastMsgText { get; set; }

        #endregion
    }
}
