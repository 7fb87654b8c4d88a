/*
 * Builds a new fire station profile from a create command, gives it a fresh entity id and stores
 * it. It announces the profile on the profile-created observable once the store has returned a
 * positive Id.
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
    public class CreateFirestationProfileCommandHandler : BaseCommandHandler<CreateFirestationProfileCommand>
    {
        private readonly IFirestationProfileStore _store;
        private readonly FirestationProfileCreatedObservable _obs;

        public CreateFirestationProfileCommandHandler(IFirestationProfileStore store, FirestationProfileCreatedObservable obs)
        {
            _store = store;
            _obs = obs;
        }

        public override bool Handle(CreateFirestationProfileCommand command)
        {
            // The command carries no entity id, so EntityId is a new MassTransit NewId GUID string
            // made here; AccountId is left at its default.
            var profile = new FirestationProfile
            {
                Name = command.Name,
                Address = command.Address,
                GpsLat = command.GpsLat,
                GpsLng = command.GpsLng,
                NewCallMessage = command.NewCallMessage,
                SendToRejected = command.SendToRejected,
                SendToUnaviable = command.SendToUnaviable,
                UseNewMessage = command.UseNewMessage,
                EntityId = MassTransit.NewId.NextGuid().ToString(),
                SurveyRadius = command.SurveyRadius
            };
            // Set's return value becomes the profile's Id before notification, so subscribers
            // receive the stored Id. With an Id of zero or less nothing is notified, yet Handle
            // still returns true.
            profile.Id = _store.Set(profile);
            if (profile.Id > 0)
            {
                _obs.Notify(profile);
            }
            return true;
        }
    }
}
