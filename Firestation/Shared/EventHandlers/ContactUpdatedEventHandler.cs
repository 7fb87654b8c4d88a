/*
 * Applies a remote contact-updated event the same way a creation is applied. The contact is
 * upserted in the phone numbers store, keyed on phone number, and the event is then reported on
 * the remote-event-handled observable.
 */
using System;
using Firestation.Shared.Events;
using Firestation.Shared.Interfaces;
using Firestation.Shared.Models;
using LorneVex.Core.Mobile.Implementations;
using Firestation.Shared.Observables;

namespace Firestation.Shared.EventHandlers
{
    public class ContactUpdatedEventHandler : BaseEventHandler<ContactUpdated>
    {
        private readonly IPhoneNumbersStore _contactStore;
        private readonly RemoteEventHandledObservable _obs;

        public ContactUpdatedEventHandler(IPhoneNumbersStore contactStore, RemoteEventHandledObservable obs)
        {
            _contactStore = contactStore;
            _obs = obs;
        }

        public override bool Handle(ContactUpdated @event)
        {
            if (@event == null)
            {
                throw new ArgumentNullException(nameof(@event));
            }

            // A contact missing locally is created from the event, so an update that arrives
            // before its creation still leaves a record. A found record keeps its Id and takes
            // name, phone and station id from the event.
            var contact = _contactStore.GetByPhone(@event.Phone)?? new PhoneNumber();
            contact.Name = @event.Name;
            contact.Phone = @event.Phone;
            contact.FirestationProfileId = @event.FirestationId;
            _contactStore.Set(contact);
            _obs.Notify(@event);
            return true;
        }
    }
}
