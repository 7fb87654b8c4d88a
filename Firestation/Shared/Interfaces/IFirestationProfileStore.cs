/*
 * Store contract for firestation profiles, looked up by numeric id or by entity id string, plus
 * the list that GetMyProfiles returns.
 */
using System.Collections.Generic;
using Firestation.Shared.Models;

namespace Firestation.Shared.Interfaces
{
    public interface IFirestationProfileStore
    {
        FirestationProfile Get(long id);

        FirestationProfile GetByEntityId(string entityId);

        List<FirestationProfile> GetMyProfiles();
        long Set(FirestationProfile profile);
    }
}
