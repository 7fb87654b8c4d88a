/*
 * Carries the entity id of the fire station to unpair, set once by the constructor.
 */
using LorneVex.Core.Mobile.Interfaces;

namespace Firestation.Shared.Commands
{
    public class UnpairFirestationCommand : ICommand
    {
        public string EntityId { get; private set; }

        public UnpairFirestationCommand(string entityId)
        {
            EntityId = entityId;
        }
    }
}
