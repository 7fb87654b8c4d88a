/*
 * Holds one stored event: the IEvent fields plus a store row Id, payload data, device metadata and
 * two sync flags.
 */
namespace LorneVex.Core.Mobile.Models
{
    public class EventDbModel
    {
        public long Id { get; set; }
        public string EventType { get; set; }
        public long AccountId { get; set; }
        public string EventId { get; set; }
        public string EntityId { get; set; }
        public string EntityType { get; set; }
        public long Timestamp { get; set; }
        public object Data { get; set; }
        public Metadata Metadata { get; set; }
        /// <summary>
        /// Both flags start false, so a new record is marked as synced neither locally nor on the
        /// server.
        /// </summary>
        public bool IsSyncLocaly { get; set; } = false;
        public bool IsSyncOnServer { get; set; } = false;
    }
}
