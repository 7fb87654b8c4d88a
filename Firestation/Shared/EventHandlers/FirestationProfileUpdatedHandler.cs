/*
 * Applies a remote fire station update to the stored profile with the same entity id. It then
 * publishes the changed profile on the profile-updated observable.
 */
using Firestation.Shared.Events;
using Firestation.Shared.Interfaces;
using Firestation.Shared.Models;
using Firestation.Shared.Observables;
using LorneVex.Core.Mobile.Implementations;

namespace Firestation.Shared.EventHandlers
{
    public class FirestationProfileUpdatedHandler : BaseEventHandler<FirestationUpdated>
    {
        
        private readonly IFirestationProfileStore _store;
        private readonly FirestationProfileUpdatedObservable _obs;
        private readonly Identity _identity;

        public FirestationProfileUpdatedHandler(IFirestationProfileStore store, FirestationProfileUpdatedObservable obs, Identity identity)
        {
            _store = store;
            _obs = obs;
            _identity = identity;
        }

        public override bool Handle(FirestationUpdated @event)
        {
            if (@event == null)
            {
                throw new System.ArgumentNullException(nameof(@event));
            }

            // The lookup uses the entity id shared with remote events, not the local numeric Id.
            var profile = _store.GetByEntityId(@event.EntityId);
            // A station not stored yet leaves the event unhandled, to be applied on a later pass.
            if (profile == null)
            {
                return false;
            }

            // The loaded object is changed in place, so its local Id and any field not listed here
            // survive. AccountId is reset to the current user, and each event field overwrites its
            // counterpart.
            profile.AccountId = _identity.GetUserId();
            profile.Address = @event.Address;
            profile.EntityId = @event.EntityId;
            profile.GpsLat = @event.GpsLat;
            profile.GpsLng = @event.GpsLng;
            profile.Name = @event.Name;
            profile.NewCallMessage = @event.NewCallMessage;
            profile.SendToRejected = @event.SendToRejected;
            profile.SendToUnaviable = @event.SendToUnaviable;
            profile.UseNewMessage = @event.UseNewMessage;
            profile.SurveyRadius = @event.SurveyRadius;

            // The store's result is ignored; a notification always follows once a profile has been
            // found.
            _store.Set(profile);
            _obs.Notify(profile);
            return true;
        }
    }
}
