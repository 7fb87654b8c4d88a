/*
 * Built like the created event, with a new NewId GUID as EventId for each instance.
 * FirestationProfileUpdatedHandler uses EntityId to find the stored profile, and the payload
 * overwrites that profile's fields.
 */
using MassTransit;
using Newtonsoft.Json;

namespace Firestation.Shared.Events
{
    public class FirestationUpdated : Event
    {
        public FirestationUpdated(string entityId, long accountId)
        {
            EventId = NewId.NextGuid().ToString();
            EntityId = entityId;
            EntityType = "firestation";
            EventType = "FirestationUpdated";
            AccountId = accountId;
        }

        public string Name { get; set; }
        public string Address { get; set; }
        public double GpsLat { get; set; }
        public double GpsLng { get; set; }
        public bool SendToRejected { get; set; }
        public bool SendToUnaviable { get; set; }
        public bool UseNewMessage { get; set; }
        public string NewCallMessage { get; set; }
        public int SurveyRadius { get; set; }
    }
}
