/*
 * Declares a query handler that returns its result untyped, as object.
 */
namespace LorneVex.Core.Mobile.Interfaces
{
    public interface IHandleQuery
    {
        object Handle(IQuery query);
    }
}
