using Firestation.Shared.Models;
using LorneVex.Core.Mobile.Implementations;

namespace Firestation.Shared.Observables
{
    /// <summary>
    /// A typed BaseObservable carrying FirestationProfile values, the same payload as the created
    /// observable.
    /// </summary>
    public class FirestationProfileUpdatedObservable : BaseObservable<FirestationProfile>
    {
    }
}
