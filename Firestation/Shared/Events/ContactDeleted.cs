/*
 * Contact-deleted event with a generated EventId and an empty EntityId; Phone names the contact to
 * remove.
 */
namespace Firestation.Shared.Events
{
    public class ContactDeleted : Event
    {
        public ContactDeleted(long accountId) : base("ContactDeleted", "contact", string.Empty, accountId)
        {
        }

        public string Phone { get; set; }
        public  long FirestationId { get; set; }
    }
}
