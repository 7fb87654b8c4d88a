/*
 * Carries, set once by the constructor, the entity id for a member status refresh.
 */
using LorneVex.Core.Mobile.Interfaces;

namespace Firestation.Shared.Commands
{
    public class RefreshMemberStatusCommand : ICommand
    {
        public string EntityId { get; private set; }

        public RefreshMemberStatusCommand(string entityId)
        {
            EntityId = entityId;
        }
    }
}
