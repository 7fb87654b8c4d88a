namespace LorneVex.Core.Mobile.Interfaces
{
    /// <summary>
    /// Marker for queries that a query handler answers.
    /// </summary>
    public interface IQuery
    {
    }
}
