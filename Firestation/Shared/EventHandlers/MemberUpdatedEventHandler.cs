/*
 * Applies a remote member update to the members store as an upsert keyed on entity id. It then
 * reports the event on the remote-event-handled observable.
 */
using System;
using Firestation.Shared.Events;
using Firestation.Shared.Interfaces;
using Firestation.Shared.Models;
using Firestation.Shared.Observables;
using LorneVex.Core.Mobile.Implementations;

namespace Firestation.Shared.EventHandlers
{
    public class MemberUpdatedEventHandler : BaseEventHandler<MemberUpdated>
    {
        private readonly IFsMembersStore _store;
        private readonly RemoteEventHandledObservable _obs;

        public MemberUpdatedEventHandler(IFsMembersStore store, RemoteEventHandledObservable obs)
        {
            _store = store;
            _obs = obs;
        }

        public override bool Handle(MemberUpdated @event)
        {
            if (@event == null)
            {
                throw new ArgumentNullException(nameof(@event));
            }

            // With no match on the entity id a new member is made, so an update that arrives
            // before its member-added event still yields a record.
            var member = _store.GetByEntityId(@event.EntityId);
            if (member == null)
            {
                member = new FsMember();
                // A member first known from an update is unconfirmed; a stored one keeps its state.
                member.IsConfirmed = false;
            }
            // Entity id, station id, name, phone and role are overwritten from the event, with
            // UserProfileId going into UserId. IsConfirmed is not touched here.
            member.EntityId = @event.EntityId;
            member.FirestationProfileId = @event.FirestationId;
            member.Name = @event.Name;
            member.Phone = @event.Phone;
            member.Role = @event.Role;
            member.UserId = @event.UserProfileId;
            _store.Set(member);
            _obs.Notify(@event);
            return true;
        }
    }
}
