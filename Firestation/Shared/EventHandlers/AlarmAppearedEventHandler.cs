/*
 * Records an incoming alarm event as an AlarmRecord, naming the sender from the contacts store
 * when its number is known. It then reports the event on the remote-event-handled observable.
 */
using System;
using Firestation.Shared.Events;
using Firestation.Shared.Interfaces;
using Firestation.Shared.Models;
using LorneVex.Core.Mobile.Implementations;
using Firestation.Shared.Observables;

namespace Firestation.Shared.EventHandlers
{
    public class AlarmAppearedEventHandler : BaseEventHandler<AlarmAppeared>
    {
        private readonly IAlarmsStore _store;
        private readonly IPhoneNumbersStore _contactStore;
        private readonly RemoteEventHandledObservable _obs;

        public AlarmAppearedEventHandler(IAlarmsStore store, IPhoneNumbersStore contactStore, RemoteEventHandledObservable obs)
        {
            _store = store;
            _contactStore = contactStore;
            _obs = obs;
        }

        public override bool Handle(AlarmAppeared @event)
        {
            if (@event == null)
            {
                throw new ArgumentNullException(nameof(@event));
            }

            // The contact is matched by phone. With no match, or a stored contact whose Name is
            // null, the raw contact string serves as the display name. Date is in Unix
            // milliseconds, so 0 becomes 1970-01-01 00:00 UTC, and values outside the
            // DateTimeOffset range throw.
            PhoneNumber contact = _contactStore.GetByPhone(@event.Contact);
            _store.Set(new AlarmRecord
            {
                Contact = @event.Contact,
                ContactName = contact?.Name ?? @event.Contact,
                Message = @event.Content,
                Date = DateTimeOffset.FromUnixTimeMilliseconds(@event.Date),
                FirestationProfileId = @event.FirestationProfileId
            });
            _obs.Notify(@event);
            return true;
        }
    }
}
