/*
 * Stores a fire station announced by a remote created event as a new local profile owned by the
 * current user. It then publishes the stored profile on the profile-created observable.
 */
using Firestation.Shared.Events;
using Firestation.Shared.Interfaces;
using Firestation.Shared.Models;
using Firestation.Shared.Observables;
using LorneVex.Core.Mobile.Implementations;

namespace Firestation.Shared.EventHandlers
{
    public class FirestationProfileCreatedHandler : BaseEventHandler<FirestationCreated>
    {
        
        private readonly IFirestationProfileStore _store;
        private readonly FirestationProfileCreatedObservable _obs;
        private readonly Identity _identity;

        public FirestationProfileCreatedHandler(IFirestationProfileStore store, FirestationProfileCreatedObservable obs, Identity identity)
        {
            _store = store;
            _obs = obs;
            _identity = identity;
        }

        public override bool Handle(FirestationCreated @event)
        {
            if (@event == null)
            {
                throw new System.ArgumentNullException(nameof(@event));
            }

            // AccountId comes from the signed-in identity rather than the event. EntityId is taken
            // from the event so that later updated events can find this profile by it.
            var profile = new FirestationProfile
            {
                AccountId = _identity.GetUserId(),
                Address = @event.Address,
                EntityId = @event.EntityId,
                GpsLat = @event.GpsLat,
                GpsLng = @event.GpsLng,
                Name = @event.Name,
                NewCallMessage = @event.NewCallMessage,
                SendToRejected = @event.SendToRejected,
                SendToUnaviable = @event.SendToUnaviable,
                UseNewMessage = @event.UseNewMessage,
                SurveyRadius = @event.SurveyRadius
            };

            // Set's return value becomes the profile Id. Unlike the create command handler, this
            // one sends the notification whatever that value is.
            profile.Id = _store.Set(profile);
            _obs.Notify(profile);
            return true;
        }
    }
}
