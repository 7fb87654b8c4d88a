/*
 * Declares an event handler that reports its outcome as a bool.
 */
namespace LorneVex.Core.Mobile.Interfaces
{
    public interface IHandleEvent
    {
        bool Handle(IEvent @event);
    }
}
