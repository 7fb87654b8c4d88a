/*
 * Replaces a fire station profile with the values of an update command. It writes a freshly built
 * object through the profile store and always announces it on the profile-updated observable.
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
    public class UpdateFirestationProfileCommandHandler : BaseCommandHandler<UpdateFirestationProfileCommand>
    {
        private readonly IFirestationProfileStore _store;
        private readonly FirestationProfileUpdatedObservable _obs;

        public UpdateFirestationProfileCommandHandler(IFirestationProfileStore store, FirestationProfileUpdatedObservable obs)
        {
            _store = store;
            _obs = obs;
        }

        public override bool Handle(UpdateFirestationProfileCommand command)
        {
            // EntityId is the only field read back from the record stored under the command's Id,
            // and it becomes null if no record is found. Fields not set here, such as AccountId,
            // keep their defaults in the object handed to Set.
            var profile = new FirestationProfile
            {
                Id = command.Id,
                EntityId = _store.Get(command.Id)?.EntityId,
                Name = command.Name,
                Address = command.Address,
                GpsLat = command.GpsLat,
                GpsLng = command.GpsLng,
                NewCallMessage = command.NewCallMessage,
                SendToRejected = command.SendToRejected,
                SendToUnaviable = command.SendToUnaviable,
                UseNewMessage = command.UseNewMessage,
                SurveyRadius = command.SurveyRadius
            };
            // Set's result is not checked, so the notification and the true result follow any
            // write.
            _store.Set(profile);
            _obs.Notify(profile);
            return true;
        }
    }
}
