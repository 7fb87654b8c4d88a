/*
 * Observable of bool values for the remove-ads state.
 */
using LorneVex.Core.Mobile.Implementations;

namespace LorneVex.Core.Mobile.Observables
{
    public class RemoveAdsObservable : BaseObservable<bool>
    { }
}
