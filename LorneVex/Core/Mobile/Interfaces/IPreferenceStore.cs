/*
 * Declares keyed preference reads with a caller fallback, single or bulk writes, and removal of
 * any listed keys.
 */
using System.Collections.Generic;

namespace LorneVex.Core.Mobile.Interfaces
{
    public interface IPreferenceStore
    {
        TResult GetValue<TResult>(string key, TResult defVal = default);

        void SetValues(Dictionary<string, object> values);

        void SetValue(string key, object value);

        void ClearValues(params string[] keys);
    }
}
