using SQLite;
using System;

namespace Firestation.Shared.Models
{
    /// <summary>
    /// Contacts kept per firestation profile through FirestationProfileId.
    /// </summary>
    [Table("phone_numbers")]
    public class PhoneNumber : Java.Lang.Object
    {
        // Note about Stying: it's not a good approach in this
        // project to use this attribute: [Column]. 
        //@SeeAlso: AlarmRecord
        [Column("id")]
        [PrimaryKey, AutoIncrement, NotNull]
        public long Id { get; set; } = -1;

        [Column("name")]
        [NotNull]
        public string Name { get; set; }

        [Column("phone")]
        [NotNull]
        public string Phone { get; set; }

        [Column("firestation_profile_id")]
        public long FirestationProfileId { get; set; }

        public override string ToString()
        {
            return $"{Id}: {Phone}";
        }
    }
}
