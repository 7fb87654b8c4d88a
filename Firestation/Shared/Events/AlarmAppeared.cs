/*
 * Event for an incoming alarm whose id is supplied by the caller rather than generated. Date holds
 * Unix milliseconds, and accountId defaults to 0.
 */
namespace Firestation.Shared.Events
{
    public class AlarmAppeared : Event
    {
        public AlarmAppeared(string id, string entityId, long accountId = 0)
        {
            EventId = id;
            EventType = "AlarmAppeared";
            EntityType = "alarm";
            EntityId = entityId;
            AccountId = accountId;
        }

        public string Content { get; set; }
        public string Contact { get; set; }
        public long Date { get; set; }
        public long FirestationProfileId { get; set; }
    }
}
