using LorneVex.Core.Mobile.Implementations;
using LorneVex.Core.Mobile.Interfaces;

namespace Firestation.Shared.Observables
{
    /// <summary>
    /// A typed BaseObservable whose notifications carry IEvent instances, adding nothing further.
    /// </summary>
    public class RemoteEventHandledObservable : BaseObservable<IEvent>
    {
    }
}
