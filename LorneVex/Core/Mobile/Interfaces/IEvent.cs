/*
 * Declares the identity, entity reference, timestamp and account fields that every event carries.
 */
namespace LorneVex.Core.Mobile.Interfaces
{
    public interface IEvent
    {
        string EventType { get; set; }
        string EventId { get; set; }
        string EntityId { get; set; }
        string EntityType { get; set; }
        long Timestamp { get; set; }
        long AccountId { get; set; }
    }
}
