/*
 * Row type for the Messages table: the autoincrement _id is the local key, while the indexed
 * ChatId and MsgId find messages by chat and by message number.
 */
using System;
using SQLite;

namespace quanoZa.DB
{
    [Table("Messages")]
    public class Message
    {
        [PrimaryKey, AutoIncrement, Column("_id")]
        public int Id { get; set; }

        [Indexed]
        public string ChatId { get; set; }

        [Indexed]
        public int MsgId { get; set; }

        public string FromUser { get; set; }

        public string Text { get; set; }

        public DateTime MsgTime { get; set; }

        public bool IsSelfMsg { get; set; }
    }
}
