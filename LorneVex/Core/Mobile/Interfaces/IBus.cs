/*
 * Declares publishing events and sending commands, each constrained by type.
 */
namespace LorneVex.Core.Mobile.Interfaces
{
    public interface IBus
    {
        void Publish<TEvent>(TEvent @event) where TEvent : IEvent;
        void Send<TCommand>(TCommand command) where TCommand : ICommand;
    }
}
