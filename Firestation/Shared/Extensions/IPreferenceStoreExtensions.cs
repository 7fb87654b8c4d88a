/*
 * Typed getters and setters over IPreferenceStore for the saved ringtone, last pairing code, user
 * access token and user profile id, each tied to one fixed key.
 */
using LorneVex.Core.Mobile.Interfaces;

namespace Firestation.Shared.Extensions
{
    public static class IPreferenceStoreExtensions
    {
        public static long GetSavedAlarm(this IPreferenceStore prefs)
        {
            // Reads ringtone as a long with 0 as the default. If that throws, the value is read as
            // an int, and the key is cleared and rewritten as a long so that later reads take the
            // first path.
            long savedRawTone = 0;

            try
            {
                savedRawTone = prefs.GetValue("ringtone", 0L);
            }
            catch
            {
                savedRawTone = prefs.GetValue("ringtone", 0);
                prefs.ClearValues("ringtone");
                prefs.SetValue("ringtone", savedRawTone);
            }

            return savedRawTone;
        }

		public static string GetLastPairingCode(this IPreferenceStore prefs)
        {
            // The pairing code and the access token default to an empty string, and the profile id
            // defaults to 0.
            return prefs.GetValue("last_pairing_code", string.Empty);
        }

        public static void SetLastPairingCode(this IPreferenceStore prefs, string code)
        {
            prefs.SetValue("last_pairing_code", code);
        }

		public static string GetUserAccessToken(this IPreferenceStore prefs)
		{
			return prefs.GetValue("user_access_token", string.Empty);
		}

		public static void SetUserAccessToken(this IPreferenceStore prefs, string token)
		{
			prefs.SetValue("user_access_token", token);
		}

		#region user id

		public static long GetUserProfileId(this IPreferenceStore prefs)
		{
			return prefs.GetValue("user_profile_id", 0L);
		}

		public static void SetUserProfileId(this IPreferenceStore prefs, long id)
		{
			prefs.SetValue("user_profile_id", id);
		}

		#endregion

	}
}
