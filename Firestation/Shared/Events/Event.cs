/*
 * Base event carrying the type, entity and account identifiers shared by every event class in this
 * namespace.
 */
using MassTransit;
using Newtonsoft.Json;
using LorneVex.Core.Mobile.Interfaces;

namespace Firestation.Shared.Events
{
    public class Event : IEvent
    {

		public Event(string eventType, string entityType, string entityId, long accountId, string eventId = null)
        {
            // A null or empty eventId is replaced by a new MassTransit NewId GUID string. Neither
            // constructor sets Timestamp, so it stays 0 until assigned.
            EventId = string.IsNullOrEmpty(eventId) ? NewId.NextGuid().ToString() : eventId;
            EventType = eventType;
            EntityType = entityType;
            EntityId = entityId;
            AccountId = accountId;
        }

        public Event() { }

        public string EventType { get; set; }
        public string EventId { get; set; }
        public string EntityId { get; set; }
        public string EntityType { get; set; }
        public long Timestamp { get; set; }
        public long AccountId { get; set; }

    }
}
