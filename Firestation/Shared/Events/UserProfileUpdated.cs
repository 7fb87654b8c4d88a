/*
 * User profile updated event with a fresh NewId GUID as EventId and userProfile as its entity
 * type. Its payload is the profile's first name, last name, email and phone.
 */
using MassTransit;

namespace Firestation.Shared.Events
{
    public class UserProfileUpdated : Event
    {
        public UserProfileUpdated(string entityId, long accountId)
        {
            EventId = NewId.NextGuid().ToString();
            EntityId = entityId;
            EntityType = "userProfile";
            EventType = "UserProfileUpdated";
            AccountId = accountId;
        }

        public string FirstName { get; set; }

        public string LastName { get; set; }

        public string Email { get; set; }

        public string Phone { get; set; }
    }
}
