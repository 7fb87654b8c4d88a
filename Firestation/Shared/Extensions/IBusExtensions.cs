/*
 * Publishes an event on the bus and then tries to push that same event to the server at once,
 * returning whether the push succeeded. It needs the event store to hold the published event under
 * its EventId, because the sync manager sends the stored row rather than the event object.
 */
using Firestation.Shared.Implementations;
using LorneVex.Core.Mobile.Implementations;
using LorneVex.Core.Mobile.Interfaces;
using System;
using System.Threading.Tasks;

namespace Firestation.Shared.Extensions
{
    public static class IBusExtensions
    {
        public static async Task<bool> PublishWithImmediateSync(this IBus bus, IEvent @event, SyncManager syncManager, IEventStore eventStore)
        {
            if (bus == null)
            {
                throw new ArgumentNullException(nameof(bus));
            }

            if (@event == null)
            {
                throw new ArgumentNullException(nameof(@event));
            }

            if (syncManager == null)
            {
                throw new ArgumentNullException(nameof(syncManager));
            }

            if (eventStore == null)
            {
                throw new ArgumentNullException(nameof(eventStore));
            }

            bus.Publish(@event);

            // The stored row is looked up only after Publish returns; if no row exists for that
            // id, the method returns false and never calls the sync manager.
            var eventDb = eventStore.Get(@event.EventId);
            return eventDb != null && await syncManager.TrySyncEventNow(eventDb);
        }
    }
}
