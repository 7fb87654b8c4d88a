/*
 * Builds, shows and hides the app's single persistent status-bar notification. GetAppNotification
 * creates an ongoing notification that tapping does not dismiss. On Android O and later it
 * attaches that notification to a channel, which is created on first use and cached in a static
 * field. ShowAppNotification posts it only when the "show_status_icon" preference is true, and
 * HideAppNotification cancels it. Both use id 72, so the two must keep the same id.
 */
using System;
using Android.App;
using Android.Content;
using Android.Media;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Firestation.Shared.Commands;
using Firestation.Shared.Implementations;
using Firestation.Shared.Models;
using Newtonsoft.Json;
using LorneVex.Core.Mobile.Interfaces;
using System.Linq;
using Android.Support.V4.App;
using static Android.Support.V4.App.NotificationCompat;
using Android.Graphics;

namespace Firebrigade.App.Android.Helpers
{
    /// <summary>
    /// Helper for work with notification.
    /// </summary>
    public static class NotificationHelper
    {
        /// <summary>
        /// Created once per process by CreateNotificationChannel; it stays null until the first
        /// notification is built on O or later.
        /// </summary>
        static NotificationChannel _channel;

        /// <summary>
        /// Get app notification.
        /// </summary>
        /// <param name="context">Android <see cref="Context"/>.</param>
        /// <returns>Result notification.</returns>
        public static Notification GetAppNotification(Context context)
        {
            var builder = new NotificationCompat.Builder(context)
                .SetSmallIcon(Resource.Drawable.vd_firetruck)
                .SetContentTitle(context.Resources.GetString(Resource.String.app_name))
                .SetContentText(context.Resources.GetString(Resource.String.tap_to_show))
                .SetPriority(NotificationCompat.PriorityDefault)
                .SetAutoCancel(false)
                .SetOngoing(true);

            // Channels exist only from O onward; on older versions the builder is used without a
            // channel id.
            if (Build.VERSION.SdkInt >= BuildVersionCodes.O)
            {
                if (_channel == null)
                {
                    CreateNotificationChannel(context);
                }
                builder.SetChannelId(_channel.Id);
            }
            return builder.Build();
        }


        /// <summary>
        /// Show application notification.
        /// </summary>
        /// <param name="context">Android <see cref="Context"/>.</param>
        public static void ShowAppNotification(Context context)
        {
            var prefs = new PreferenceStore(context);
            // The preference defaults to false, so nothing is shown until it has been turned on.
            if (!prefs.GetValue<bool>("show_status_icon", false))
            {
                return;
            }

            NotificationManagerCompat.From(context).Notify(72, GetAppNotification(context));
        }

        /// <summary>
        /// Hide application notification.
        /// </summary>
        /// <param name="context">Android <see cref="Context"/>.</param>
        public static void HideAppNotification(Context context)
        {
            NotificationManagerCompat.From(context).Cancel(72);
        }

        static void CreateNotificationChannel(Context context)
        {
            // From O onward, the Max importance here sets how prominently this channel's
            // notifications appear. GetAppNotification assigns the id of this channel to each
            // notification it builds.
            _channel = new NotificationChannel("Firebrigade-01", "Firebrigade",
                                             NotificationImportance.Max)
            {
                Description = "Firebrigade"
            };

            var notificationManager = (NotificationManager)context.GetSystemService(Context.NotificationService);
            notificationManager.CreateNotificationChannel(_channel);
        }
    }

}
