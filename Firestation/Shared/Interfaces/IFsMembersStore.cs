/*
 * Store contract for firestation members: members are listed per firestation by its long id and
 * found by entity id.
 */
using Firestation.Shared.Models;
using System.Collections.Generic;

namespace Firestation.Shared.Interfaces
{
    public interface IFsMembersStore
	{
		List<FsMember> GetFirestationMembers(long fsId);

		void RemoveMemberFromFs(long memberId);

		long Set(FsMember member);

        FsMember GetByEntityId(string entityId);
    }
}
