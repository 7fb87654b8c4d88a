/*
 * Adds a member announced by a remote member-added event to the members store as a new,
 * unconfirmed record. It then reports the event on the remote-event-handled observable.
 */
using System;
using Firestation.Shared.Events;
using Firestation.Shared.Interfaces;
using Firestation.Shared.Models;
using Firestation.Shared.Observables;
using LorneVex.Core.Mobile.Implementations;

namespace Firestation.Shared.EventHandlers
{
    public class MemberAddedEventHandler : BaseEventHandler<MemberAdded>
    {
        private readonly IFsMembersStore _store;
        private readonly RemoteEventHandledObservable _obs;

        public MemberAddedEventHandler(IFsMembersStore store, RemoteEventHandledObservable obs)
        {
            _store = store;
            _obs = obs;
        }

        public override bool Handle(MemberAdded @event)
        {
            if (@event == null)
            {
                throw new ArgumentNullException(nameof(@event));
            }

            // A fresh FsMember is built every time, with no lookup by entity id; confirmation
            // comes later through a member-confirmed event. The event's UserProfileId fills
            // UserId.
            var member = new FsMember();
            member.EntityId = @event.EntityId;
            member.FirestationProfileId = @event.FirestationId;
            member.IsConfirmed = false;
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
