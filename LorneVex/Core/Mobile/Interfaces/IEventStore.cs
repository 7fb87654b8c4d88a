/*
 * Declares saving and looking up event records and listing those not yet synced locally or on the
 * server.
 */
using LorneVex.Core.Mobile.Models;
using System.Collections.Generic;

namespace LorneVex.Core.Mobile.Interfaces
{
    public interface IEventStore
    {
        void Save(EventDbModel @event);
        EventDbModel Get(string eventId);
        IEnumerable<EventDbModel> GetServerUnsync();
        IEnumerable<EventDbModel> GetLocalUnsync();
        void MarkAsServerSync(string eventId);
        /// <summary>
        /// Local sync is marked by the numeric row Id, while server sync is marked by the string
        /// event id.
        /// </summary>
        void MarkAsLocalSync(long id);
        EventDbModel GetLastSyncedEvent();
        System.Type GetEventType(string strType);
    }
}
