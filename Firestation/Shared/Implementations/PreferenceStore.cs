/*
 * Wraps one private Android SharedPreferences file named by PREFS and offers typed reads and
 * writes keyed by the PREFS_ constants. GetValue chooses the Android getter from the generic type.
 * SetValues chooses the putter from each value's runtime type. Both support int, long, float,
 * bool, string and string collections. Every write batch goes through one editor and is saved with
 * Commit.
 */
using Android.Content;
using System.Collections.Generic;

namespace Firestation.Shared.Implementations
{
    public class PreferenceStore : LorneVex.Core.Mobile.Interfaces.IPreferenceStore
    {
        /// <summary>
        /// This is the preferences file name; every key in this class lives in that one file.
        /// </summary>
        const string PREFS = "wt-identity";
        public const string PREFS_SILENT = "silent_mode";
        public const string PREFS_VIBRATIONS = "vibrations";
        public const string PREFS_SOUNDS = "sounds";
        public const string PREFS_RING = "ringtone";
        public const string PREFS_QA_PHONE = "qa_phone";
        public const string PREFS_QA_MESSAGE_POS = "qa_message_pos";
        public const string PREFS_QA_MESSAGE_NEG = "qa_message_neg";
        public const string PREFS_QA_MESSAGE_POS_SEND = "qa_message_pos_send";
        public const string PREFS_QA_MESSAGE_NEG_SEND = "qa_message_neg_send";
        public const string PREFS_TEST_MESSAGE = "test_message";
        public const string PREFS_ALARM_STOP = "alarm_stop";

        public const string PREFS_USER_PROFILE_ID = "user_profile_id";
        public const string PREFS_LAST_PAIRING_CODE = "last_pairing_code";
        public const string PREFS_USER_ACCESS_TOKEN = "user_access_token";

        public const string PREFS_SETTINGS_STATUS_ICON = "show_status_icon";
        
        private readonly Context _context;

        public PreferenceStore(Context context)
        {
            _context = context;
        }

        public void ClearValues(params string[] keys)
        {
            var prefs = GetPrefs().Edit();
            foreach (var k in keys)
            {
                // Clearing stores an empty string instead of removing the key. A cleared key then
                // holds a string and should be read back with GetValue<string>.
                prefs.PutString(k, string.Empty);
            }
            prefs.Commit();
        }


        /// <summary>
        /// Types other than the ones checked below get defVal back without the preferences being
        /// read.
        /// </summary>
        public TResult GetValue<TResult>(string key, TResult defVal = default(TResult))
        {
            var prefs = GetPrefs();

            var resultType = typeof(TResult);

            if (resultType == typeof(int))
            {
                // Boxing through object is needed to convert between the generic TResult and int.
                // For example, GetValue<int>("x", 5) returns 5 when "x" is not stored.
                return (TResult)(object)prefs.GetInt(key, (int)(object)defVal);
            }
            if (resultType == typeof(long))
            {
                return (TResult)(object)prefs.GetLong(key, (long)(object)defVal);
            }
            if (resultType == typeof(string))
            {
                return (TResult)(object)prefs.GetString(key, (string)(object)defVal);
            }
            if (resultType == typeof(float))
            {
                return (TResult)(object)prefs.GetFloat(key, (float)(object)defVal);
            }
            if (resultType == typeof(bool))
            {
                return (TResult)(object)prefs.GetBoolean(key, (bool)(object)defVal);
            }
            // This is true when TResult is ICollection<string> or any type it converts to, such as
            // IEnumerable<string> or object, so GetValue<object> also reads a string set.
            if (resultType.IsAssignableFrom(typeof(ICollection<string>)))
            {
                return (TResult)(object)prefs.GetStringSet(key, (ICollection<string>)(object)defVal);
            }
            return defVal;
        }

        public void SetValue(string key, object value)
        {
            var pairs = new Dictionary<string, object>
            {
                { key, value }
            };
            // A single pair goes through SetValues so that it uses the same type dispatch and one
            // Commit.
            SetValues(pairs);
        }

        public void SetValues(Dictionary<string, object> values)
        {
            var prefs = GetPrefs().Edit();
            foreach (var val in values)
            {
                // The runtime type is read from the value, so a null value throws here and nothing
                // in the batch is committed.
                var type = val.Value.GetType();
                if (type == typeof(int))
                {
                    prefs.PutInt(val.Key, (int)val.Value);
                }
                else if (type == typeof(long))
                {
                    prefs.PutLong(val.Key, (long)val.Value);
                }
                else if (type == typeof(float))
                {
                    prefs.PutFloat(val.Key, (float)val.Value);
                }
                else if (type == typeof(bool))
                {
                    prefs.PutBoolean(val.Key, (bool)val.Value);
                }
                else if (typeof(ICollection<string>).IsAssignableFrom(type))
                {
                    prefs.PutStringSet(val.Key, (ICollection<string>)val.Value);
                }
                else
                {
                    // Every other value is cast to string. A value such as a double throws
                    // InvalidCastException, and the whole batch is left uncommitted.
                    prefs.PutString(val.Key, (string)val.Value);
                }
            }
            // Commit writes to storage synchronously before it returns.
            prefs.Commit();
        }

        private ISharedPreferences GetPrefs()
        {
            // The same file is opened on every call in private mode, so no editor or preferences
            // object is kept between calls.
            return _context.GetSharedPreferences(PREFS, FileCreationMode.Private);
        }
    }
}
