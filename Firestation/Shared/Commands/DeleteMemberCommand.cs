/*
 * Carries the entity id of the member to delete, fixed when the command is built.
 */
using LorneVex.Core.Mobile.Interfaces;

namespace Firestation.Shared.Commands
{
    public class DeleteMemberCommand : ICommand
    {
        public string EntityId { get; private set; }

        public DeleteMemberCommand(string entityId)
        {
            EntityId = entityId;
        }
    }
}
