/*
 * Name/value row in the Settings table; the repository looks rows up by the indexed Name.
 */
using SQLite;

namespace quanoZa.DB
{
    [Table("Settings")]
    public class Settings
    {
        [Column("_id"), PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        [Indexed]
        public string Name { get; set; }

        public string Value { get; set; }
    }
}
