/*
 * Removes the fire station member named by a delete command, first resolving the command's entity
 * id to the stored member.
 */
using Firestation.Shared.Commands;
using Firestation.Shared.Interfaces;
using Firestation.Shared.Observables;
using Firestation.Shared.Services;
using LorneVex.Core.Mobile.Implementations;

namespace Firestation.Shared.CommandHandlers
{
    public class DeleteMemberCommandHandler : BaseCommandHandler<DeleteMemberCommand>
    {
        private readonly IFsMembersStore _store;
        private readonly MemberDeletedObservable _obs;

        public DeleteMemberCommandHandler(IFsMembersStore store, MemberDeletedObservable obs)
        {
            _store = store;
            _obs = obs;
        }

        public override bool Handle(DeleteMemberCommand command)
        {
            // The store removes by the member's internal Id, so the entity id is looked up first.
            // An unknown entity id removes and notifies nothing, and Handle still returns true.
            var member = _store.GetByEntityId(command.EntityId);
            if (member != null)
            {
                _store.RemoveMemberFromFs(member.Id);
                _obs.Notify(command.EntityId);
            }
            return true;
        }
    }
}
