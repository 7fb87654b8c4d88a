/*
 * Carries a sync reply: a success flag, the count of processed events, and errors, each with a
 * type and message.
 */
using System.Collections.Generic;

namespace LorneVex.Core.Mobile.Models
{
    public class EventsSyncResponse
    {
        public bool Ok { get; set; }
        public int Processed { get; set; }
        public IEnumerable<EventSyncError> Errors { get; set; }
    }

    public class EventSyncError
    {
        public string Type { get; set; }
        public string Message { get; set; }
    }
}
