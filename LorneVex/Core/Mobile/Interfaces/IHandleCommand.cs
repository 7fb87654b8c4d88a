/*
 * Declares a command handler that reports its outcome as a bool.
 */
namespace LorneVex.Core.Mobile.Interfaces
{
    public interface IHandleCommand
    {
        bool Handle(ICommand command);
    }
}
