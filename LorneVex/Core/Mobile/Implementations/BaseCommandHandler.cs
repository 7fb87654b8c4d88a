/*
 * Routes an untyped command to the typed Handle overload by casting it to T.
 */
using LorneVex.Core.Mobile.Interfaces;

namespace LorneVex.Core.Mobile.Implementations
{
    public abstract class BaseCommandHandler<T> : IHandleCommand
        where T : ICommand
    {
        public bool Handle(ICommand command) => this.Handle((T) command);

        public abstract bool Handle(T command);
    }
}
