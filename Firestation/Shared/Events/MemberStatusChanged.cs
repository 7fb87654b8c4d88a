/*
 * Member status change event with a fresh NewId GUID as EventId and an account id that defaults to
 * 0. It carries a latitude and longitude, a MemberResponseStatus value and a Hash string.
 */
using Firestation.Shared.Enums;
using MassTransit;
using Newtonsoft.Json;

namespace Firestation.Shared.Events
{
    public class MemberStatusChanged : Event
    {
        public MemberStatusChanged(string entityId, long accountId = 0)
        {
            EventId = NewId.NextGuid().ToString();
            EntityId = entityId;
            EntityType = "member";
            EventType = "MemberStatusChanged";
            AccountId = accountId;
        }

        public double GpsLat { get; set; }
        public double GpsLng { get; set; }
        public MemberResponseStatus Status { get; set; }

        public string Hash { get; set; }
    }
}
