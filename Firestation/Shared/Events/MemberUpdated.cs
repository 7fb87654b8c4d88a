/*
 * Member-updated event with a fresh NewId GUID as EventId for each instance.
 * MemberUpdatedEventHandler finds or creates the member by EntityId and copies every payload field
 * onto it.
 */
using MassTransit;
using Newtonsoft.Json;

namespace Firestation.Shared.Events
{
    public class MemberUpdated : Event
    {
        public MemberUpdated(string entityId, long accountId)
        {
            EventId = NewId.NextGuid().ToString();
            EntityId = entityId;
            EntityType = "member";
            EventType = "MemberUpdated";
            AccountId = accountId;
        }

        public long UserProfileId { get; set; }
        public long FirestationId { get; set; }
        public string Name { get; set; }
        public string Role { get; set; }
        public string Phone { get; set; }

    }
}
