using LorneVex.Core.Mobile.Implementations;

namespace Firestation.Shared.Observables
{
    /// <summary>
    /// A typed BaseObservable whose notifications carry a string value, adding nothing further.
    /// </summary>
    public class FirestationUnpairedObservable : BaseObservable<string>
    {
    }
}
