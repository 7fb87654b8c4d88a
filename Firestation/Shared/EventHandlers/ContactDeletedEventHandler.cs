/*
 * Deletes the local contact named by a remote contact-deleted event. It reports the event on the
 * remote-event-handled observable only when a contact was found.
 */
using System;
using Firestation.Shared.Events;
using Firestation.Shared.Interfaces;
using Firestation.Shared.Models;
using LorneVex.Core.Mobile.Implementations;
using Firestation.Shared.Observables;

namespace Firestation.Shared.EventHandlers
{
    public class ContactDeletedEventHandler : BaseEventHandler<ContactDeleted>
    {
        private readonly IPhoneNumbersStore _contactStore;
        private readonly RemoteEventHandledObservable _obs;

        public ContactDeletedEventHandler(IPhoneNumbersStore contactStore, RemoteEventHandledObservable obs)
        {
            _contactStore = contactStore;
            _obs = obs;
        }

        public override bool Handle(ContactDeleted @event)
        {
            if (@event == null)
            {
                throw new ArgumentNullException(nameof(@event));
            }

            // The lookup uses the phone alone, and the event's FirestationId is not consulted. An
            // unknown phone is treated as already handled, so Handle returns true.
            var contact = _contactStore.GetByPhone(@event.Phone);
            if (contact != null)
            {
                _contactStore.Delete(contact);
                _obs.Notify(@event);
            }
            return true;
        }
    }
}
