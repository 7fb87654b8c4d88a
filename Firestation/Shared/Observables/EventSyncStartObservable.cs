using LorneVex.Core.Mobile.Implementations;

namespace Firestation.Shared.Observables
{
    /// <summary>
    /// A typed BaseObservable whose notifications carry an int, sharing EventSyncDoneObservable's
    /// payload type.
    /// </summary>
    public class EventSyncStartObservable : BaseObservable<int>
    {
    }
}
