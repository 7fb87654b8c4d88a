/*
 * Marks the stored member named by a remote confirmation event as confirmed. It then reports the
 * event on the remote-event-handled observable.
 */
using System;
using Firestation.Shared.Events;
using Firestation.Shared.Interfaces;
using Firestation.Shared.Observables;
using LorneVex.Core.Mobile.Implementations;

namespace Firestation.Shared.EventHandlers
{
    public class MemberConfirmedEventHandler : BaseEventHandler<MemberConfirmed>
    {
        private readonly IFsMembersStore _store;
        private readonly RemoteEventHandledObservable _obs;

        public MemberConfirmedEventHandler(IFsMembersStore store, RemoteEventHandledObservable obs)
        {
            _store = store;
            _obs = obs;
        }

        public override bool Handle(MemberConfirmed @event)
        {
            if(@event == null)
            {
                throw new ArgumentNullException(nameof(@event));
            }

            // The event's IsConfirmed value is not read, so any MemberConfirmed event marks the
            // member confirmed. An unknown entity id changes and notifies nothing, yet Handle
            // returns true.
            var member = _store.GetByEntityId(@event.EntityId);
            if (member != null)
            {
                member.IsConfirmed = true;
                _store.Set(member);
                _obs.Notify(@event);
            }
            return true;
        }
    }
}
