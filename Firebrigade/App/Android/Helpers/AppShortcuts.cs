using Android.App;
using Android.Content;
using Android.Net;
using Android.Widget;

namespace Firebrigade.App.Android.Helpers
{
    /// <summary>
    /// Static helpers for OS client.
    /// </summary>
    public static class AppShortcuts
    {
        /// <summary>
        /// Send user's report by email.
        /// </summary>
        /// <param name="activity">Activity.</param>
        /// <param name="email">Email.</param>
        /// <param name="subjectResId">Subject resource identifier.</param>
        /// <param name="onErrorMsgResId">On error message resource identifier.</param>
        public static void SendReport(Activity activity, string email, int subjectResId, int onErrorMsgResId)
        {
            var mail = new Intent(Intent.ActionSend);
            // The rfc822 MIME type limits the chooser to apps that handle email messages.
            mail.SetType("message/rfc822");
            mail.PutExtra(Intent.ExtraSubject, activity.Resources.GetString(subjectResId));
            // ExtraEmail takes a string array, so the single address is wrapped in one.
            mail.PutExtra(Intent.ExtraEmail, new[] { email });

            try
            {
                activity.StartActivityForResult(Intent.CreateChooser(mail, "Email"), 0);
            }
            catch (ActivityNotFoundException)
            {
                // When no app can send the mail, a short message is shown instead of letting the
                // exception escape.
                Toast.MakeText(activity, onErrorMsgResId, ToastLength.Short).Show();
            }
        }


        /// <summary>
        /// Open PlayStore to show application.
        /// </summary>
        /// <param name="activity">Current <see cref="Activity"/>.</param>
        public static void ShowRateApp(Activity activity)
        {
            // The store app resolves the market scheme, and the package name selects this app's
            // listing.
            var uri = Uri.Parse($"market://details?id={activity.PackageName}");
            var go_to_market = new Intent(Intent.ActionView, uri);
            activity.StartActivity(go_to_market);
        }
    }
}
