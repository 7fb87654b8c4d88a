/*
 * Member-confirmed event built through the base constructor, which generates its EventId; EntityId
 * names the member.
 */
namespace Firestation.Shared.Events
{
    public class MemberConfirmed : Event
    {
        public MemberConfirmed(string entityId, long accountId) : base("MemberConfirmed", "member", entityId, accountId)
        {
        }

        public bool IsConfirmed { get; set; }
    }
}
