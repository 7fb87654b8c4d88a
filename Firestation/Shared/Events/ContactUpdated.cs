/*
 * Contact-updated event with a generated EventId and an empty EntityId. Phone identifies the
 * contact, and Name carries its new value.
 */
namespace Firestation.Shared.Events
{
    public class ContactUpdated : Event
    {
        public ContactUpdated(long accountId) : base("ContactUpdated", "contact", string.Empty, accountId)
        {
        }

        public string Phone { get; set; }
        public string Name { get; set; }
        public long FirestationId { get; set; }
    }
}
