namespace LorneVex.Core.Mobile.Interfaces
{
    /// <summary>
    /// Marker for commands that the bus sends to their one handler.
    /// </summary>
    public interface ICommand
    {
    }
}
