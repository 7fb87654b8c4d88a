/*
 * Turns an add-contact command into a new PhoneNumber record and writes it through the phone
 * numbers store. When the store's Set result is positive, it tells the edit-contact observable
 * which phone changed.
 */
using Firestation.Shared.Commands;
using Firestation.Shared.Interfaces;
using Firestation.Shared.Models;
using Firestation.Shared.Observables;
using Firestation.Shared.Services;
using LorneVex.Core.Mobile.Implementations;
using Plugin.InAppBilling;

namespace Firestation.Shared.CommandHandlers
{
    public class AddContactCommandHandler : BaseCommandHandler<AddContactCommand>
    {
        private readonly IPhoneNumbersStore _store;
        private readonly EditContactObservable _obs;

        public AddContactCommandHandler(IPhoneNumbersStore store, EditContactObservable obs)
        {
            _store = store;
            _obs = obs;
        }

        public override bool Handle(AddContactCommand command)
        {
            var contact = new PhoneNumber
            {
                Name = command.Name,
                Phone = command.Phone
            };
            // No Id is set, so the record reaches the store with its default Id. Handle returns
            // true even when Set yields zero or less and nothing is notified.
            var result = _store.Set(contact);
            if (result > 0)
            {
                _obs.Notify(command.Phone);
            }
            return true;
        }
    }
}
