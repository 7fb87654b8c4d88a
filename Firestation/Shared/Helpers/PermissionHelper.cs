/*
 * Checks Android runtime permissions and Do Not Disturb policy access. When something is missing,
 * it starts the system request (a permission dialog or a settings screen) and returns false at
 * once. On versions below Marshmallow (API 23), permissions are granted at install time, so every
 * check here passes without asking. The user's answer arrives later through the activity's
 * permission callback or on return from settings, so callers have to check again after that.
 */
using Android;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Support.V4.App;
using Plugin.CurrentActivity;

namespace Firestation.Shared.Helpers
{
    public static class PermissionHelper
    {
        /// <summary>
        /// This whole set is requested together when the four-permission check in
        /// CheckPermissions(Activity) fails, so it includes permissions that the check itself never
        /// tests.
        /// </summary>
        static readonly string[] PERMISSIONS = new string[]
        {
            Manifest.Permission.ReceiveSms,
            Manifest.Permission.SendSms,
            Manifest.Permission.ReceiveBootCompleted,
            Manifest.Permission.Internet,
            Manifest.Permission.AccessNetworkState,
            Manifest.Permission.Vibrate,
            Manifest.Permission.WakeLock,
            Manifest.Permission.DisableKeyguard,
            Manifest.Permission.WriteExternalStorage,
            Manifest.Permission.AccessFineLocation,
            Manifest.Permission.AccessCoarseLocation
        };

        const int INITIAL_REQUEST = 1337;
        const int REQUEST = 1338;
        /// <summary>
        /// This is public so callers can pass it as the requestCode of the single-permission
        /// overload and match it in their result callback.
        /// </summary>
        public const int REQUEST_READ_CONTACTS = 1339;

        /// <summary>
        /// The value is true on API 23 and later, where dangerous permissions must be granted while
        /// the app runs.
        /// </summary>
        public static bool MustCheckPermission => Build.VERSION.SdkInt >= BuildVersionCodes.M;

        static bool HasPermission(Context context, string perm)
        {
            // Below API 23 the check short-circuits, so every permission counts as granted without
            // calling CheckSelfPermission.
            return !MustCheckPermission || context.CheckSelfPermission(perm) == Android.Content.PM.Permission.Granted;
        }

        public static bool CheckPermissions(Activity activity)
        {
            if (MustCheckPermission)
            {
                // Only these four permissions decide the result; if any of them is missing, the
                // full PERMISSIONS array is requested again.
                if (!HasPermission(activity, Manifest.Permission.AccessFineLocation) ||
                    !HasPermission(activity, Manifest.Permission.AccessCoarseLocation) ||
                    !HasPermission(activity, Manifest.Permission.ReceiveSms) ||
                    !HasPermission(activity, Manifest.Permission.ReceiveBootCompleted))
                {
                    // RequestPermissions returns before the user answers, so false here means only
                    // that a request was started.
                    activity.RequestPermissions(PERMISSIONS, REQUEST);
                    return false;
                }
            }
            return true;
        }

        public static bool CheckPermissions(Activity activity, string permission, int requestCode = REQUEST)
        {
            if (MustCheckPermission && !HasPermission(activity, permission))
            {
                // Only the single permission is requested, under the given code or REQUEST by
                // default.
                activity.RequestPermissions(new[] { permission }, requestCode);
                return false;
            }
            return true;

        }

        public static bool HasDoNotDisturb(Context context)
        {
            var notificationManager = (NotificationManager)context.GetSystemService(Context.NotificationService);

            // Below API 23 this reports access as granted without reading the policy flag.
            return !MustCheckPermission || notificationManager.IsNotificationPolicyAccessGranted;
        }

        public static bool CheckDoNotDisturb(Context context, bool notGrantedOnly = true)
        {
            var notificationManager = (NotificationManager)context.GetSystemService(Context.NotificationService);
            // With notGrantedOnly false, the settings screen opens on every call on API 23 or
            // later, even when access is already granted.
            if (MustCheckPermission && (!notGrantedOnly || !notificationManager.IsNotificationPolicyAccessGranted))
            {
                // The intent opens the system screen where the user grants notification policy
                // access; nothing reports the outcome back to this method.
                var intent = new Intent(Android.Provider.Settings.ActionNotificationPolicyAccessSettings);
                context.StartActivity(intent);

                return false;
            }

            return true;
        }
    }
}
