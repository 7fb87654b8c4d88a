using SQLite;

namespace Firestation.Shared.Models
{
    /// <summary>
    /// Zero or below means not yet saved; the store inserts it and the database gives it its Id.
    /// </summary>
    [Table("fs_members")]
    public class FsMember
    {
        [PrimaryKey, AutoIncrement]
        [Column("id")]
        public long Id { get; set; }

        [Column("user_id")]
        public long UserId { get; set; }

        [Column("firestation_profile_id")]
        public long FirestationProfileId { get; set; }

        [Column("name")]
        public string Name { get; set; }

        /// <summary>
        /// Read by MemberService.GetByRoles with a substring match, so it may hold more than one
        /// role name.
        /// </summary>
        [Column("role")]
        public string Role { get; set; }

        [Column("is_confirmed")]
        public bool IsConfirmed { get; set; }

        [Column("entity_id")]
        public string EntityId { get; set; }

        [Column("is_online")]
        public bool IsOnline { get; set; }

        [Column("phone")]
        public string Phone { get; set; }
    }
}
