/*
 * Routes an untyped event to the typed Handle overload by casting it to T.
 */
using LorneVex.Core.Mobile.Interfaces;

namespace LorneVex.Core.Mobile.Implementations
{
    public abstract class BaseEventHandler<T> : IHandleEvent
        where T : IEvent
    {
        public bool Handle(IEvent @event) => this.Handle((T)@event);

        public abstract bool Handle(T @event);
    }
}
