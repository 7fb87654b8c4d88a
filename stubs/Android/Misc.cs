// Stand-in for the phone's hardware and system apps as Mono.Android exposes them: permissions,
// vibrator, media player and audio, location, SMS, contacts, settings, connectivity, colours, text
// and log utilities. Each keeps and prints its state; the phone (stubs/Device) feeds their input.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Android.Content;
using Android.OS;
using Android.Runtime;

namespace Android
{
    public static class Manifest
    {
        public static class Permission
        {
            public const string ReceiveSms = "android.permission.RECEIVE_SMS";
            public const string SendSms = "android.permission.SEND_SMS";
            public const string ReceiveBootCompleted = "android.permission.RECEIVE_BOOT_COMPLETED";
            public const string Internet = "android.permission.INTERNET";
            public const string AccessNetworkState = "android.permission.ACCESS_NETWORK_STATE";
            public const string Vibrate = "android.permission.VIBRATE";
            public const string WakeLock = "android.permission.WAKE_LOCK";
            public const string DisableKeyguard = "android.permission.DISABLE_KEYGUARD";
            public const string WriteExternalStorage = "android.permission.WRITE_EXTERNAL_STORAGE";
            public const string AccessFineLocation = "android.permission.ACCESS_FINE_LOCATION";
            public const string AccessCoarseLocation = "android.permission.ACCESS_COARSE_LOCATION";
            public const string ReadContacts = "android.permission.READ_CONTACTS";
        }
    }
}

namespace Android.OS
{
    public class Vibrator : Java.Lang.Object
    {
        /// <summary>How many times it vibrated, and for how long in all.</summary>
        public int Count { get; private set; }
        public long TotalMs { get; private set; }

        public void Vibrate(long milliseconds)
        {
            Count++;
            TotalMs += milliseconds;
        }
    }
}

namespace Android.Media
{
    public enum RingerMode { Silent = 0, Vibrate = 1, Normal = 2 }
    public enum Stream { VoiceCall = 0, System = 1, Ring = 2, Music = 3, Alarm = 4, Notification = 5 }

    public class AudioManager : Java.Lang.Object
    {
        private readonly Dictionary<Stream, int> _volumes = new Dictionary<Stream, int> { [Stream.Music] = 5, [Stream.Ring] = 5, [Stream.Alarm] = 5 };
        private RingerMode _ringerMode = RingerMode.Vibrate;

        public RingerMode RingerMode
        {
            get => _ringerMode;
            set
            {
                // From Android 7 on, entering or leaving silent mode needs do-not-disturb access.
                var notifications = (Android.App.NotificationManager)Phone.Application?.GetSystemService(Context.NotificationService);
                if (Build.VERSION.SdkInt >= BuildVersionCodes.N && (value == RingerMode.Silent) != (_ringerMode == RingerMode.Silent) && notifications?.IsNotificationPolicyAccessGranted != true)
                    throw new Java.Lang.SecurityException("Not allowed to change Do Not Disturb state");
                SwitchRinger(value);
            }
        }

        /// <summary>The phone's own ringer switch, which needs no access.</summary>
        public void SwitchRinger(RingerMode mode) { _ringerMode = mode; Phone.Print($"[audio] ringer {mode}"); }

        /// <summary>
        /// A fixed 15 for every stream, where Android's maximum depends on the stream and the
        /// device.
        /// </summary>
        public int GetStreamMaxVolume(Stream stream) => 15;
        public int GetStreamVolume(Stream stream) => _volumes.TryGetValue(stream, out var v) ? v : 0;

        /// <summary>
        /// The flags argument is ignored, so FLAG_SHOW_UI and FLAG_PLAY_SOUND have no effect here.
        /// </summary>
        public void SetStreamVolume(Stream stream, int index, int flags)
        {
            _volumes[stream] = Math.Max(0, Math.Min(15, index));
            Phone.Print($"[audio] {stream} volume {_volumes[stream]}");
        }
    }

    /// <summary>Plays nothing; it prints which sound it would play and keeps its state.</summary>
    public class MediaPlayer : Java.Lang.Object
    {
        public static List<MediaPlayer> Players { get; } = new List<MediaPlayer>();

        private MediaPlayer(string sound) { Sound = sound; }

        public string Sound { get; }
        public bool Looping { get; set; }
        public bool IsPlaying { get; private set; }

        /// <summary>
        /// Create from a Uri succeeds only when the Uri's path names an existing file; Android can
        /// also open content and network URIs this way.
        /// </summary>
        public static MediaPlayer Create(Context context, int resId) => Add(new MediaPlayer(context.Resources.Lookup(resId)?.name ?? resId.ToString()));

        /// <summary>Null when the file is missing or not a sound, as Android returns null.</summary>
        public static MediaPlayer Create(Context context, Net.Uri uri) =>
            System.IO.File.Exists(uri.Path) ? Add(new MediaPlayer(uri.ToString())) : null;

        private static MediaPlayer Add(MediaPlayer player)
        {
            Players.Add(player);
            return player;
        }

        public void SetAudioStreamType(Stream stream) { }
        public void Start() { IsPlaying = true; Phone.Print($"[sound] playing {Sound}{(Looping ? " (looping)" : "")}"); }
        public void Stop() { if (IsPlaying) Phone.Print($"[sound] stopped {Sound}"); IsPlaying = false; }
        public void Release() { IsPlaying = false; Players.Remove(this); }
    }
}

namespace Android.Locations
{
    public enum Availability { OutOfService = 0, TemporarilyUnavailable = 1, Available = 2 }

    public class Criteria : Java.Lang.Object { }

    public class Location : Java.Lang.Object
    {
        public Location(string provider) { Provider = provider; }
        public string Provider { get; }
        public double Latitude { get; set; }
        public double Longitude { get; set; }
    }

    public interface ILocationListener
    {
        void OnLocationChanged(Location location);
        void OnProviderDisabled(string provider);
        void OnProviderEnabled(string provider);
        void OnStatusChanged(string provider, Availability status, Bundle extras);
    }

    /// <summary>Delivers the fixes the phone is given to the listeners that asked for updates.</summary>
    public class LocationManager : Java.Lang.Object
    {
        public List<ILocationListener> Listeners { get; } = new List<ILocationListener>();

        public static LocationManager FromContext(Context context) => (LocationManager)context.GetSystemService(Context.LocationService);

        /// <summary>
        /// minTime, minDistance, criteria and looper are ignored, so every delivered fix reaches
        /// each listener at once on the caller's thread; Android throttles updates by time and
        /// distance and calls back on the looper.
        /// </summary>
        public void RequestLocationUpdates(long minTime, float minDistance, Criteria criteria, ILocationListener listener, Looper looper)
        {
            if (!Listeners.Contains(listener)) Listeners.Add(listener);
        }

        public void RemoveUpdates(ILocationListener listener) => Listeners.Remove(listener);

        public void Deliver(double latitude, double longitude)
        {
            foreach (var listener in Listeners.ToList())
                listener.OnLocationChanged(new Location("gps") { Latitude = latitude, Longitude = longitude });
        }
    }
}

namespace Android.Telephony
{
    public class SmsMessage : Java.Lang.Object
    {
        public SmsMessage(string from, string body) { OriginatingAddress = from; MessageBody = body; }
        public string OriginatingAddress { get; }
        public string MessageBody { get; }
    }

    /// <summary>Sends by printing; a message to the phone's own number comes back as an incoming SMS.</summary>
    public class SmsManager : Java.Lang.Object
    {
        public static SmsManager Default { get; } = new SmsManager();

        /// <summary>
        /// The PendingIntents are never sent, while Android fires them once the message is sent or
        /// delivered; an empty text is accepted here, where Android throws
        /// IllegalArgumentException.
        /// </summary>
        public void SendTextMessage(string destinationAddress, string scAddress, string text, App.PendingIntent sentIntent, App.PendingIntent deliveryIntent)
        {
            if (string.IsNullOrEmpty(destinationAddress)) throw new ArgumentException("Invalid destinationAddress");
            Phone.Print($"[sms] sent to {destinationAddress}: {text}");
            if (destinationAddress == Phone.OwnNumber)
                Phone.Post(() => Receive(Phone.OwnNumber, text));
        }

        /// <summary>An incoming SMS, broadcast as SMS_RECEIVED.</summary>
        public static void Receive(string from, string text)
        {
            Phone.Print($"[sms] received from {from}: {text}");
            var intent = new Intent(Provider.Telephony.Sms.Intents.SmsReceivedAction);
            intent.SmsMessages = new[] { new SmsMessage(from, text) };
            Phone.SendBroadcast(Phone.Application, intent);
        }
    }

    /// <summary>
    /// IsGlobalPhoneNumber also accepts *, #, parentheses, slashes and spaces; Android's version
    /// accepts only an optional '+' followed by digits, dots and hyphens.
    /// </summary>
    public static class PhoneNumberUtils
    {
        /// <summary>An optional leading '+', then digits and the dialable separators Android allows.</summary>
        public static bool IsGlobalPhoneNumber(string phoneNumber) =>
            !string.IsNullOrEmpty(phoneNumber) && Regex.IsMatch(phoneNumber, @"^\+?[0-9*#\-.() /]*[0-9][0-9*#\-.() /]*$") && !Regex.IsMatch(phoneNumber, "[a-zA-Z]");
    }
}

namespace Android.App
{
    public class PendingIntent : Java.Lang.Object { }
}

namespace Android.Content
{
    public partial class Intent
    {
        internal Telephony.SmsMessage[] SmsMessages { get; set; }
    }
}

namespace Android.Provider
{
    public static class Settings
    {
        public const string ActionNotificationPolicyAccessSettings = "android.settings.NOTIFICATION_POLICY_ACCESS_SETTINGS";
    }

    public static class Telephony
    {
        public static class Sms
        {
            public static class Intents
            {
                public const string SmsReceivedAction = "android.provider.Telephony.SMS_RECEIVED";
                public static Android.Telephony.SmsMessage[] GetMessagesFromIntent(Intent intent) => intent.SmsMessages;
            }
        }
    }

    public static class ContactsContract
    {
        public static class Contacts
        {
            public static readonly Net.Uri ContentUri = Net.Uri.Parse("content://com.android.contacts/contacts");

            public static class InterfaceConsts
            {
                public const string Id = "_id";
                public const string DisplayName = "display_name";
                public const string HasPhoneNumber = "has_phone_number";
            }
        }

        public static class CommonDataKinds
        {
            public static class Phone
            {
                public static readonly Net.Uri ContentUri = Net.Uri.Parse("content://com.android.contacts/data/phones");
                public const string Number = "data1";
                public const string ContactId = "contact_id";
            }
        }
    }
}

namespace Android.Net
{
    public class Uri : Java.Lang.Object
    {
        private readonly string _text;
        private Uri(string text) { _text = text; }
        public static Uri Parse(string text) => new Uri(text);
        public string Scheme => _text.Contains(":") ? _text.Substring(0, _text.IndexOf(':')) : null;
        public string Path => _text.StartsWith("file://") ? _text.Substring(7) : Scheme == null ? _text : new System.Uri(_text).AbsolutePath;
        public string LastPathSegment => _text.TrimEnd('/').Split('/').Last();
        public override string ToString() => _text;
        public override bool Equals(object obj) => obj is Uri u && u._text == _text;
        public override int GetHashCode() => _text.GetHashCode();
    }

    public class NetworkInfo : Java.Lang.Object
    {
        public bool IsConnectedOrConnecting => true;
        public bool IsConnected => true;
    }

    /// <summary>Connected unless the phone is set offline.</summary>
    public class ConnectivityManager : Java.Lang.Object
    {
        public NetworkInfo ActiveNetworkInfo => Phone.Offline ? null : new NetworkInfo();
    }
}

namespace Android.Graphics
{
    public struct Color
    {
        private readonly int _argb;
        public Color(int argb) { _argb = argb; }
        public int ToArgb() => _argb;
        /// <summary>
        /// Only hex forms parse, and an input such as #FFF is read as 0xFF000FFF; Android also
        /// accepts colour names such as red, rejects any length other than 7 or 9 characters, and
        /// throws IllegalArgumentException where this throws FormatException.
        /// </summary>
        public static Color ParseColor(string text) => new Color(unchecked((int)(uint.Parse(text.TrimStart('#'), NumberStyles.HexNumber) | (text.Length <= 7 ? 0xFF000000 : 0))));
        public static Color Red => new Color(unchecked((int)0xFFFF0000));
        public static Color Green => new Color(unchecked((int)0xFF00FF00));
        public override string ToString() => "#" + ((uint)_argb).ToString("X8");
    }
}

namespace Android.Text
{
    public interface IEditable : IEnumerable<char> { }

    public class SpannableStringBuilder : Java.Lang.Object, IEditable
    {
        private readonly string _text;
        public SpannableStringBuilder(string text) { _text = text ?? ""; }
        public override string ToString() => _text;
        public IEnumerator<char> GetEnumerator() => _text.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    namespace Format
    {
        public static class DateFormat
        {
            public static Java.Text.DateFormat GetDateFormat(Context context) =>
                new Java.Text.SimpleDateFormat(CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern, Java.Util.Locale.Default);
        }
    }
}

namespace Android.Util
{
    public enum LogPriority { Verbose = 2, Debug = 3, Info = 4, Warn = 5, Error = 6, Assert = 7 }

    public interface IAttributeSet { }

    /// <summary>One printed line per call.</summary>
    public static class Log
    {
        /// <summary>
        /// Returns 0; Android's Log methods return the number of bytes written.
        /// </summary>
        public static int Info(string tag, string msg) { Phone.Print($"[log] I/{tag}: {msg}"); return 0; }
        public static int Error(string tag, string msg) { Phone.Print($"[log] E/{tag}: {msg}"); return 0; }
        public static int WriteLine(LogPriority priority, string tag, string msg) { Phone.Print($"[log] {priority.ToString()[0]}/{tag}: {msg}"); return 0; }
    }

    public static class Patterns
    {
        /// <summary>Android's e-mail address pattern.</summary>
        public static readonly Java.Util.Regex.Pattern EmailAddress = new Java.Util.Regex.Pattern(
            @"[a-zA-Z0-9+._%\-]{1,256}@[a-zA-Z0-9][a-zA-Z0-9\-]{0,64}(\.[a-zA-Z0-9][a-zA-Z0-9\-]{0,25})+");
    }
}

namespace Java.Util.Regex
{
    public class Pattern : Java.Lang.Object
    {
        private readonly System.Text.RegularExpressions.Regex _regex;
        public Pattern(string pattern) { _regex = new System.Text.RegularExpressions.Regex("^(?:" + pattern + ")$"); }
        public Matcher Matcher(string input) => new Matcher(_regex, input);
    }

    public class Matcher : Java.Lang.Object
    {
        private readonly System.Text.RegularExpressions.Regex _regex;
        private readonly string _input;
        internal Matcher(System.Text.RegularExpressions.Regex regex, string input) { _regex = regex; _input = input; }
        public bool Matches() => _regex.IsMatch(_input);
    }
}

namespace Android.Accounts
{
    /// <summary>Only the namespace is used (ReceiverService's using line); this type gives it a member.</summary>
    public class Account : Java.Lang.Object { }
}
