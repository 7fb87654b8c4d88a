using Android;
using Android.App;
using Android.Content;
using Android.Net;

namespace Firebrigade.App.Android.Helpers
{
    /// <summary>
    /// Helper for online connection.
    /// </summary>
    public static class ConnectionHelper
    {

        /// <summary>
        /// Check if device is connected online.
        /// </summary>
        /// <param name="context">Context.</param>
        /// <returns>True or false.</returns>
        public static bool IsConnected(Context context)
        {
            var connectivityManager = (ConnectivityManager)context.GetSystemService(Context.ConnectivityService);
            // Either lookup may yield null, and the conditional access carries that through to the
            // result.
            var activeNetwork = connectivityManager?.ActiveNetworkInfo;
            // Null becomes false, and a network that is still connecting counts as connected.
            return activeNetwork?.IsConnectedOrConnecting == true;
        }
    }
}
