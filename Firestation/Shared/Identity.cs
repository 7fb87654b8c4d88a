using Firestation.Shared.Extensions;
using LorneVex.Core.Mobile.Interfaces;

namespace Firestation.Shared
{
    /// <summary>
    /// The signed-in user and the station being worked on, kept in the preference store. A user
    /// with no refresh token kept (the phone, paired by a code only) is signed in anonymously.
    /// </summary>
    public class Identity
    {
        public const string PREFS_USER_REFRESH_TOKEN = "user_refresh_token";
        public const string PREFS_LAST_EMAIL = "last_email";

        private readonly IPreferenceStore _prefs;

        public Identity(IPreferenceStore prefs)
        {
            _prefs = prefs;
        }

        public long CurrentFirestationId { get; set; }

        public string CurrentFirestationServerId { get; set; }

        public long GetUserId() => _prefs.GetUserProfileId();

        /// <summary>
        /// Null when no token is kept; cleared values are stored as "".
        /// </summary>
        public string GetUserAccessToken() => NullIfEmpty(_prefs.GetUserAccessToken());

        public string GetUserRefreshToken() => NullIfEmpty(_prefs.GetValue(PREFS_USER_REFRESH_TOKEN, string.Empty));

        public string GetLastEmail() => NullIfEmpty(_prefs.GetValue(PREFS_LAST_EMAIL, string.Empty));

        public bool IsSignInAnonymous() => GetUserRefreshToken() == null;

        private static string NullIfEmpty(string value) => string.IsNullOrEmpty(value) ? null : value;
    }
}
