/*
 * Started by MainActivity. On Android O and later it promotes itself to a foreground service in
 * OnCreate. Each start command shows the app notification and asks the system to restart the
 * service if it is killed.
 */
using Android.Accounts;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Locations;
using Android.OS;
using Android.Runtime;
using Android.Util;
using AndroidApp = Android.App;
using AndroidContent = Android.Content;
using AndroidOS = Android.OS;

namespace Firebrigade.App.Android {
	[Service(
		Enabled = true,
		IsolatedProcess = false,
		Exported = true
		)]
	public class ReceiverService : AndroidApp.Service {

		private SmsReceiver _receiver;

		public override AndroidOS.IBinder OnBind(AndroidContent.Intent intent) {
			return null;
		}

		public override void OnCreate() {
			base.OnCreate();

			// run as foreground service
			if (Build.VERSION.SdkInt >= global::Android.OS.BuildVersionCodes.O) {
				StartForeground(72, Helpers.NotificationHelper.GetAppNotification(this));
			}
		}

		public override void OnDestroy() {
			base.OnDestroy();
		}

		public override StartCommandResult OnStartCommand(AndroidContent.Intent intent, [GeneratedEnum] StartCommandFlags flags, int startId) {
			Helpers.NotificationHelper.ShowAppNotification(this);

			// Sticky asks the system to recreate the service after it is killed.
			return StartCommandResult.Sticky;
		}
	}
}
