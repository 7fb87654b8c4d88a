/*
 * Member-deleted event with a generated EventId; its handler uses only EntityId to find the
 * member.
 */
namespace Firestation.Shared.Events
{
    public class MemberDeleted : Event
    {
        public MemberDeleted(string entityId, long accountId) : base("MemberDeleted", "member", entityId, accountId)
        {
        }

        public long UserProfileId { get; set; }
        public long FirestationId { get; set; }

    }
}
