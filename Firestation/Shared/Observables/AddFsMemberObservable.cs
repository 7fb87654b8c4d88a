using Firestation.Shared.Models;
using LorneVex.Core.Mobile.Implementations;

namespace Firestation.Shared.Observables
{
    /// <summary>
    /// A typed BaseObservable whose notifications carry FsMember values, with no members of its
    /// own.
    /// </summary>
    public class AddFsMemberObservable : BaseObservable<FsMember>
    {
    }
}
