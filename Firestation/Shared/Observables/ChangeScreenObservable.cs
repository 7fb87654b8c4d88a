using LorneVex.Core.Mobile.Implementations;

namespace Firestation.Shared.Observables
{
    /// <summary>
    /// A typed BaseObservable whose notifications carry an int value, adding nothing further.
    /// </summary>
    public class ChangeScreenObservable : BaseObservable<int>
    {
    }
}
