/*
 * IsOwner returns true for every UserModel without reading the model or the ROLE_OWNER constant.
 */
using Firestation.Shared.Models.Logic;

namespace Firestation.Shared.Extensions
{
    public static class UserModelExtensions
    {
        private const string ROLE_OWNER = "firestation:owner";

        public static bool IsOwner(this UserModel model)
        {
            return true;
        }
    }
}
