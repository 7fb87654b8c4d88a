/*
 * Routes an untyped query to the typed overload and returns its TResult, a reference type with a
 * parameterless constructor, as object.
 */
using LorneVex.Core.Mobile.Interfaces;

namespace LorneVex.Core.Mobile.Implementations
{
    public abstract class BaseQueryHandler<TQuery, TResult> : IHandleQuery
        where TQuery : IQuery
        where TResult : class, new()
    {
        public object Handle(IQuery query) => this.Handle((TQuery) query);

        public abstract TResult Handle(TQuery query);
    }
}
