// Stand-in for the Android system side of a phone (activity manager, main looper, system services)
// and for Xamarin's Android.Runtime attributes. The app's own code runs on it unchanged; stubs/Device
// drives it as the user.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Android.App;
using Android.Content;

namespace Android.Runtime
{
    public enum JniHandleOwnership { DoNotTransfer, TransferLocalRef, TransferGlobalRef }

    [AttributeUsage(AttributeTargets.All, AllowMultiple = false)]
    public sealed class GeneratedEnumAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Interface | AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Constructor | AttributeTargets.Field)]
    public sealed class RegisterAttribute : Attribute
    {
        /// <summary>
        /// Only the name constructor exists here; Xamarin's attribute also has one that takes a
        /// signature and a connector.
        /// </summary>
        public RegisterAttribute(string name) { Name = name; }
        public string Name { get; }
        public bool DoNotGenerateAcw { get; set; }
    }

    /// <summary>
    /// The phone's system: settings, the main thread's queue on a virtual clock, the activity
    /// stack, services and receivers, and what the phone prints.
    /// </summary>
    public static class Phone
    {
        private static readonly List<(long due, long seq, Action action)> _queue = new List<(long, long, Action)>();
        private static long _seq;

        public static string DataDir { get; set; } = Environment.GetEnvironmentVariable("FIREBRIGADE_DATA") ?? Path.Combine(Path.GetTempPath(), "firebrigade-phone");
        public static string OwnNumber { get; set; } = Environment.GetEnvironmentVariable("FIREBRIGADE_PHONE_NUMBER") ?? "+420600000000";
        public static int Sdk { get; set; } = int.TryParse(Environment.GetEnvironmentVariable("FIREBRIGADE_SDK"), out var sdk) ? sdk : 28;
        public static bool Offline { get; set; }
        public static Action<string> Print { get; set; } = Console.WriteLine;

        /// <summary>The installed app's assembly and the folder that holds its Resources/.</summary>
        public static Assembly AppAssembly { get; set; }
        public static string AppDir { get; set; }

        public static Application Application { get; set; }
        public static List<Activity> Activities { get; } = new List<Activity>();
        public static List<Service> Services { get; } = new List<Service>();
        public static HashSet<string> GrantedPermissions { get; } = new HashSet<string>();

        /// <summary>Virtual time in milliseconds since the phone started; `wait` moves it on.</summary>
        public static long Now { get; private set; }

        public static Activity TopActivity => Activities.LastOrDefault(a => !a.IsFinishing);

        public static void Post(Action action, long delayMs = 0)
        {
            // Queued work runs only when RunPending or Wait is called, and delays count on the
            // virtual clock Now rather than on real time as on Android.
            lock (_queue) _queue.Add((Now + Math.Max(0, delayMs), _seq++, action));
        }

        /// <summary>Runs what is due on the main thread, including what those actions post; true when anything ran.</summary>
        public static bool RunPending()
        {
            var ran = false;
            while (true)
            {
                (long due, long seq, Action action) next;
                lock (_queue)
                {
                    var due = _queue.Where(q => q.due <= Now).OrderBy(q => q.due).ThenBy(q => q.seq).ToList();
                    if (due.Count == 0) return ran;
                    next = due[0];
                    _queue.Remove(next);
                }
                ran = true;
                next.action();
            }
        }

        /// <summary>Lets time pass on the virtual clock, running each timer when it falls due.</summary>
        public static void Wait(long ms)
        {
            var end = Now + ms;
            RunPending();
            while (true)
            {
                long nextDue;
                lock (_queue) nextDue = _queue.Count == 0 ? long.MaxValue : _queue.Min(q => q.due);
                if (nextDue > end) break;
                Now = Math.Max(Now, nextDue);
                RunPending();
            }
            Now = end;
            RunPending();
        }

        public static Type FindAppType(string name)
        {
            return AppAssembly?.GetTypes().FirstOrDefault(t => t.FullName == name || t.Name == name);
        }

        public static void StartActivity(Context from, Intent intent, int requestCode = -1)
        {
            var type = intent.ComponentType;
            if (type == null || !typeof(Activity).IsAssignableFrom(type))
            {
                OpenOtherApp(from as Activity, intent, requestCode);
                return;
            }
            if (intent.Flags.HasFlag(ActivityFlags.ClearTop))
            {
                var index = Activities.FindIndex(a => a.GetType() == type && !a.IsFinishing);
                if (index >= 0)
                    foreach (var above in Activities.Skip(index).Reverse().ToList()) above.Finish();
            }
            var previous = TopActivity;
            var activity = (Activity)Activator.CreateInstance(type);
            activity.Attach(intent, previous, requestCode);
            previous?.PerformPause();
            Activities.Add(activity);
            activity.PerformCreate();
            if (!activity.IsFinishing)
            {
                previous?.PerformStop();
            }
        }

        public static void StartService(Context from, Intent intent)
        {
            var service = Services.FirstOrDefault(s => s.GetType() == intent.ComponentType);
            if (service == null)
            {
                service = (Service)Activator.CreateInstance(intent.ComponentType);
                Services.Add(service);
                service.OnCreate();
            }
            // The start id passed is the number of running services, not a fresh id for each start
            // request as Android gives.
            service.OnStartCommand(intent, StartCommandFlags.None, Services.Count);
        }

        /// <summary>Delivers a broadcast to each receiver whose [IntentFilter] names its action.</summary>
        public static void SendBroadcast(Context context, Intent intent)
        {
            if (AppAssembly == null) return;
            foreach (var type in AppAssembly.GetTypes().Where(t => typeof(BroadcastReceiver).IsAssignableFrom(t) && !t.IsAbstract))
            {
                var filters = type.GetCustomAttributes<IntentFilterAttribute>();
                // Receivers run at once on the calling thread, each from a new instance, where
                // Android delivers a broadcast later on the main thread; only receiver classes
                // with a matching [IntentFilter] are reached.
                if (filters.Any(f => f.Actions.Contains(intent.Action)))
                {
                    var receiver = (BroadcastReceiver)Activator.CreateInstance(type);
                    receiver.OnReceive(Application ?? context, intent);
                }
            }
        }

        private static (Activity caller, int requestCode)? _pick;

        /// <summary>
        /// Another app's screen: the contact picker shows the address book and waits for `pick N`; the
        /// do-not-disturb settings grant access, as the user would there; other intents are printed.
        /// </summary>
        private static void OpenOtherApp(Activity caller, Intent intent, int requestCode)
        {
            Print($"[intent] {intent}");
            if (intent.Action == Intent.ActionPick && caller != null)
            {
                _pick = (caller, requestCode);
                var contacts = ContentResolver.Contacts;
                Print(contacts.Count == 0 ? "[contacts] the address book is empty" : string.Join("\n", contacts.Select((c, i) => $"[contacts] {i + 1}: {c.Name} {c.Number}")));
                return;
            }
            if (intent.Action == Android.Provider.Settings.ActionNotificationPolicyAccessSettings)
            {
                ((NotificationManager)Application.GetSystemService(Context.NotificationService)).IsNotificationPolicyAccessGranted = true;
                Print("[settings] do-not-disturb access granted");
                var top = TopActivity;
                top?.PerformPause();
                top?.PerformResume();
                return;
            }
            // Other intents never throw ActivityNotFoundException as Android can; one sent for a
            // result is answered at once with Canceled and no data.
            if (requestCode >= 0) caller?.DeliverResult(requestCode, Result.Canceled, null);
        }

        /// <summary>The user picks contact N (from 1) in the contact picker.</summary>
        public static void AnswerPick(int n)
        {
            if (_pick == null) throw new ArgumentException("No contact picker is open.");
            if (n < 1 || n > ContentResolver.Contacts.Count) throw new ArgumentException($"No contact {n}.");
            var (caller, requestCode) = _pick.Value;
            _pick = null;
            var data = new Intent { Data = Android.Net.Uri.Parse($"{Android.Provider.ContactsContract.Contacts.ContentUri}/{n}") };
            caller.DeliverResult(requestCode, Result.Ok, data);
        }

        internal static void Remove(Activity activity)
        {
            Activities.Remove(activity);
        }

        /// <summary>Forgets all state of a run; the data folder stays.</summary>
        public static void Reset()
        {
            lock (_queue) _queue.Clear();
            Activities.Clear();
            Services.Clear();
            GrantedPermissions.Clear();
            ContentResolver.Contacts.Clear();
            Android.Media.MediaPlayer.Players.Clear();
            _pick = null;
            Application = null;
            Offline = false;
            Now = 0;
            SystemServices.Clear();
        }

        internal static Dictionary<string, object> SystemServices { get; } = new Dictionary<string, object>();

        internal static T Service<T>(string name, Func<T> create)
        {
            if (!SystemServices.TryGetValue(name, out var service))
                SystemServices[name] = service = create();
            return (T)service;
        }
    }
}
