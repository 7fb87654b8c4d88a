/*
 * Sets or clears the error on a TextInputLayout. The error display is enabled only for non-blank
 * text, so null or whitespace turns it off.
 */
using Android.App;
using Android.Support.Design.Widget;

namespace Firestation.Shared.Extensions
{
    public static class TextInputLayoutExtensions
    {
        public static void SetError(this TextInputLayout til, string error = null)
        {
            til.ErrorEnabled = !string.IsNullOrWhiteSpace(error);
            til.Error = error;
        }

        public static void SetError(this TextInputLayout til, Activity activity, int resId = 0)
        {
            // A resId of 0 clears the error instead of reading a string resource.
            SetError(til, resId == 0 ? string.Empty : activity.GetString(resId));
        }
    }
}
