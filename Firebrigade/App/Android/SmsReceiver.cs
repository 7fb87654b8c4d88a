/*
 * Turns an incoming SMS into the alarm screen. OnReceive reads the messages from the broadcast and
 * looks up the first message's sender in the phone-number store taken from App.ContainerScope. For
 * a known sender it starts AlertActivity in a new task, passing the joined text and the number.
 */
using System.Linq;
using Android.App;
using Android.Content;
using Android.Provider;
using Firestation.Shared.Interfaces;
using LightInject;

namespace Firebrigade.App.Android
{
    /// <summary>
    /// Raises the alarm screen for an SMS whose sender is a saved number; other senders are
    /// ignored.
    /// </summary>
    [BroadcastReceiver(Enabled = true, Exported = true)]
    [IntentFilter(new[] { "android.provider.Telephony.SMS_RECEIVED" })]
    public class SmsReceiver : BroadcastReceiver
    {
        public override void OnReceive(Context context, Intent intent)
        {
            var messages = Telephony.Sms.Intents.GetMessagesFromIntent(intent);
            // A broadcast that carries no message parts ends here, before the store is resolved.
            if (messages == null || messages.Length == 0)
                return;

            var phone = messages[0].OriginatingAddress;
            if (App.ContainerScope.GetInstance<IPhoneNumbersStore>().GetByPhone(phone) == null)
                return;

            AlertActivity.IsClosed = false;
            var alert = new Intent(context, typeof(AlertActivity));
            // A broadcast receiver's context is not an activity, so Android refuses to start an
            // activity from it without the NewTask flag.
            alert.AddFlags(ActivityFlags.NewTask);
            // A long SMS arrives as several parts. Their bodies are joined in order with no
            // separator, so the alarm shows one text.
            alert.PutExtra("message", string.Concat(messages.Select(m => m.MessageBody)));
            alert.PutExtra("phone", phone);
            context.StartActivity(alert);
        }
    }
}
