/*
 * Contact-created event with a generated EventId and an empty EntityId; the contact is identified
 * by Phone.
 */
namespace Firestation.Shared.Events
{
    public class ContactCreated : Event
    {
        public ContactCreated(long accountId) : base("ContactCreated", "contact", string.Empty, accountId)
        {
        }

        public string Phone { get; set; }
        public string Name { get; set; }
        public long FirestationId { get; set; }
    }
}
