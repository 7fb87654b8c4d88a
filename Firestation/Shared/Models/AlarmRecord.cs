using SQLite;
using System;
using Java.Lang;

namespace Firestation.Shared.Models
{
    /// <summary>
    /// AlarmsStore reads and writes this through raw queries on the "alarms" table, not through
    /// this attribute.
    /// </summary>
    [Table("alarm_record")]
    public class AlarmRecord : Java.Lang.Object
    {
        // Note about Stying: it's not a good approach in this
        // project to use this attribute: [Column]. 
        //@SeeAlso: PhoneNumber
        [NotNull]
        [PrimaryKey, AutoIncrement]
        public long Id { get; set; } = -1;

        // Note that it's not a good approach in this
        // project to use DateTime type, because there are
        // in the list couple issues
        public DateTimeOffset Date { get; set; }

        public string Contact { get; set; }

        public string ContactName { get; set; }

        public string Message { get; set; }

        public long FirestationProfileId { get; set; }

        public override string ToString()
        {
            return $"id: {Id} date: {Date.ToString()} contact: {Contact} message: {Message}";
        }
    }
}
