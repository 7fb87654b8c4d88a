/*
 * Observable of untyped values, notified when an account is unauthorized.
 */
using LorneVex.Core.Mobile.Implementations;

namespace LorneVex.Core.Mobile.Observables
{
    public class AccountUnauthorizedObservable : BaseObservable<object>
    { }
}
