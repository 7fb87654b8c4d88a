/*
 * Maps a row of the alarm_files table through sqlite-net attributes. The database assigns Id on
 * insert, and AccountId links the file to a user.
 */
using SQLite;

namespace Firestation.Shared.Models
{
    [Table("alarm_files")]
    public class AlarmFile
    {
        [Column("id")]
        [PrimaryKey, AutoIncrement, NotNull]
        public int Id { get; set; }
        [Column("name")]
        [NotNull]
        public string Name { get; set; }
        [Column("file_path")]
        [NotNull]
        public string FilePath { get; set; }
        [Column("account_id")]
        public long AccountId { get; set; }
    }
}
