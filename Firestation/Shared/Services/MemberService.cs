/*
 * Gathers firestation member operations on top of a local member store, a member API gate and the
 * current identity. Local lookups use the identity's CurrentFirestationId, while member code
 * requests use CurrentFirestationServerId. Most server methods return the gate's tasks directly
 * without awaiting them.
 */
using Android.Util;
using Firestation.Shared.Api;
using Firestation.Shared.Interfaces;
using Firestation.Shared.Models;
using Firestation.Shared.ViewModels;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Firestation.Shared.Services
{
    public class MemberService
    {
        /// <summary>
        /// These strings are what GetByRoles searches for in FsMember.Role.
        /// </summary>
        public const string ROLE_MEMBER = "member";
        public const string ROLE_FIREFIGHTER = "firefighter";
        public const string ROLE_DRIVER = "driver";
        public const string ROLE_MANAGER = "manager";
        public const string ROLE_CAPITAN = "capitan";

        private readonly IFsMembersStore _store;
        private readonly FsMemberApiGate _apiGate;
        private readonly Identity _identity;

        public MemberService(Identity identity, IFsMembersStore store, FsMemberApiGate apiGate)
        {
            _store = store;
            _apiGate = apiGate;
            _identity = identity;
        }

        /// <summary>
        /// Returns -1 for an empty address or one that fails Android's email pattern, without
        /// calling the server.
        /// </summary>
        public async Task<long> CheckMemberWithEmail(string email)
        {
            if (string.IsNullOrEmpty(email) || !Patterns.EmailAddress.Matcher(email).Matches())
            {
                return -1;
            }
            return await _apiGate.GetUserIdByEmail(email);
        }

        /// <summary>
        /// True only when the store hands back a positive id.
        /// </summary>
        public bool AddMember(FsMember member)
        {
            return _store.Set(member) > 0;
        }

        /// <summary>
        /// Builds a new list on every call, holding five roles in a fixed order numbered 1 to 5.
        /// </summary>
        public List<SimpleRole> GetAviableRoles(long userId = 0)
        {
            List<SimpleRole> roles = new List<SimpleRole>();
            roles.Add(new SimpleRole("Member", ROLE_MEMBER, 1));
            roles.Add(new SimpleRole("Firefighter", ROLE_FIREFIGHTER, 2));
            roles.Add(new SimpleRole("Driver", ROLE_DRIVER, 3));
            roles.Add(new SimpleRole("Manager", ROLE_MANAGER, 4));
            roles.Add(new SimpleRole("Capitan", ROLE_CAPITAN, 5));

            return roles;
        }

        /// <summary>
        /// Gives one entry per requested role, using substring matching, so a Role of
        /// "driver,manager" appears under both keys. A role requested twice makes ToDictionary
        /// throw.
        /// </summary>
        public Dictionary<string, List<FsMember>> GetByRoles(params string[] roles)
        {
            var members = _store.GetFirestationMembers(_identity.CurrentFirestationId);
            return roles.ToDictionary(x => x, y => members.Where(m => m.Role.Contains(y)).ToList());
        }

        public Task<(string, long)> GetMemberCode(
            string name,
            string role,
            string phone = null,
            long userProfileId = 0) 
            => _apiGate.GetMemberCode(
                _identity.CurrentFirestationServerId,
                name,
                role,
                phone,
                userProfileId);

        /// <summary>
        /// The anonymous unpair call is the default.
        /// </summary>
        public Task<bool> UnpairFirestation(string firestationId, bool isAnonym = true)
        {
            if(isAnonym)
            {
                return _apiGate.UnpairFirestationAsAnonym(firestationId);
            }
            return _apiGate.UnpairFirestation(firestationId);
        }

        public Task<IEnumerable<AlertMemberViewModel>> GetMembersAlertStatus(string hash, string firestationId)
        {
            return _apiGate.GetMembersAlertStatus(hash, firestationId);
        }
    }
}
