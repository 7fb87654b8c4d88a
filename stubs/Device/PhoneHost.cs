// Stand-in for the phone's user and screen: starts the installed app as Android would, turns the
// user's commands into taps, typing and system events, and prints what the screen shows.
using System;
using System.Collections.Generic;
using Stopwatch = System.Diagnostics.Stopwatch;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Android.App;
using Android.Content;
using Android.Runtime;
using Android.Support.Design.Widget;
using Android.Support.V4.App;
using Android.Support.V4.View;
using Android.Support.V4.Widget;
using Android.Support.V7.Widget;
using Android.Views;
using Android.Widget;

namespace Firebrigade.Device
{
    public class PhoneHost
    {
        public const string Help =
            "Commands: screen | tap ID [ROW] | type ID TEXT | menu ID | nav | back | dialog yes|no|ID | sms FROM TEXT |\n" +
            "          gps LAT LNG | contact NAME NUMBER | pick N | file PATH | ringer silent|vibrate|normal | offline on|off | stations | wait SECONDS | quit";

        private readonly Action<string> _print;

        public PhoneHost(Action<string> print)
        {
            _print = print;
            Phone.Print = print;
        }

        /// <summary>Installs the app (its assembly beside this program), creates App, runs OnCreate and starts the launcher.</summary>
        public void Start()
        {
            var assembly = typeof(Firebrigade.App.Android.App).Assembly;
            Phone.AppAssembly = assembly;
            Phone.AppDir = Path.GetDirectoryName(assembly.Location);
            Directory.CreateDirectory(Phone.DataDir);
            _print($"[phone] number {Phone.OwnNumber}, SDK {Phone.Sdk}, data {Phone.DataDir}");

            var appType = assembly.GetTypes().First(t => t.GetCustomAttribute<ApplicationAttribute>() != null);
            var app = (Application)Activator.CreateInstance(appType, IntPtr.Zero, JniHandleOwnership.DoNotTransfer);
            Phone.Application = app;
            app.OnCreate();

            var launcher = assembly.GetTypes().First(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);
            app.StartActivity(new Intent(app, launcher).AddFlags(ActivityFlags.NewTask));
            Settle();
        }

        /// <summary>Runs one command; false after quit.</summary>
        public bool Execute(string line)
        {
            var words = Split(line);
            var args = words.Skip(1).ToArray();
            try
            {
                switch (words[0])
                {
                    case "screen": _print(Screen()); break;
                    case "tap": Tap(args[0], args.Length > 1 ? int.Parse(args[1]) : 0); break;
                    case "type": Type(args[0], string.Join(" ", args.Skip(1))); break;
                    case "menu": Menu(args[0]); break;
                    case "nav": Find<Toolbar>().PerformNavigationClick(); break;
                    case "back": Back(); break;
                    case "dialog": Dialog(args[0]); break;
                    case "sms": Android.Telephony.SmsManager.Receive(args[0], string.Join(" ", args.Skip(1))); break;
                    case "gps": Gps(double.Parse(args[0], CultureInfo.InvariantCulture), double.Parse(args[1], CultureInfo.InvariantCulture)); break;
                    case "contact": ContentResolver.Contacts.Add((string.Join(" ", args.Take(args.Length - 1)), args.Last())); _print($"[contacts] {ContentResolver.Contacts.Count}: {string.Join(" ", args)}"); break;
                    case "pick": Phone.AnswerPick(int.Parse(args[0])); break;
                    case "file": Plugin.FilePicker.CrossFilePicker.Answer(args.Length > 0 ? string.Join(" ", args) : null); break;
                    case "ringer": ((Android.Media.AudioManager)Phone.Application.GetSystemService(Context.AudioService)).SwitchRinger((Android.Media.RingerMode)Enum.Parse(typeof(Android.Media.RingerMode), args[0], true)); break;
                    case "offline": Phone.Offline = args[0] == "on"; _print($"[phone] {(Phone.Offline ? "offline" : "online")}"); break;
                    case "stations": Top.GetType().GetMethod("ShowFirestationsScreen").Invoke(Top, null); break;
                    case "wait": Phone.Wait((long)(double.Parse(args[0], CultureInfo.InvariantCulture) * 1000)); break;
                    case "quit": return false;
                    default: _print("Unknown command. " + Help); return true;
                }
            }
            catch (IndexOutOfRangeException)
            {
                _print($"[phone] {words[0]}: missing arguments. {Help}");
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException && !(e is ArgumentNullException))
            {
                _print($"[phone] {e.Message}");
            }
            catch (TargetInvocationException e)
            {
                _print($"[phone] the app crashed: {e.InnerException}");
            }
            Settle();
            return true;
        }

        /// <summary>Lets the main thread run what is posted, including work that background tasks post back.</summary>
        public void Settle()
        {
            var quiet = Stopwatch.StartNew();
            var total = Stopwatch.StartNew();
            // Posted work runs only inside this loop, which stops once 200 ms pass with nothing
            // run or 3 s in all. Unlike Android's ever-running main looper, work posted later
            // waits for the next command.
            while (quiet.ElapsedMilliseconds < 200 && total.ElapsedMilliseconds < 3000)
            {
                if (Phone.RunPending()) quiet.Restart();
                System.Threading.Thread.Sleep(10);
            }
        }

        private static Activity Top => Phone.TopActivity ?? throw new ArgumentException("No app is on the screen.");

        private Dialog OpenDialog => Top.Dialogs.LastOrDefault();

        private T Find<T>() where T : View =>
            Shown(Top.ContentView).OfType<T>().FirstOrDefault() ?? throw new ArgumentException($"No {typeof(T).Name} on the screen.");

        private View FindShown(string id, int row)
        {
            var roots = OpenDialog?.View != null ? new[] { OpenDialog.View } : new[] { Top.ContentView };
            if (row > 0)
            {
                var list = Shown(roots[0]).OfType<ViewGroup>().FirstOrDefault(v => (v is ListView || v is RecyclerView) && v.ChildCount >= row && (Name(v) == id || Shown(v.GetChildAt(row - 1)).Any(c => Name(c) == id)))
                    ?? throw new ArgumentException($"No list row {row} with {id} on the screen.");
                roots = new[] { list.GetChildAt(row - 1) };
                if (Name(list) == id) return roots[0];
            }
            return roots.SelectMany(Shown).FirstOrDefault(v => Name(v) == id) ?? throw new ArgumentException($"No {id} on the screen.");
        }

        private void Tap(string id, int row)
        {
            var view = FindShown(id, row);
            // A disabled view ignores the tap, as on Android, but the host also prints that it was
            // disabled.
            if (!view.Enabled) { _print($"[phone] {id} is disabled"); return; }
            view.PerformClick();
        }

        private void Type(string id, string text)
        {
            var view = FindShown(id, 0);
            if (view is NumberPicker picker) { picker.Value = int.Parse(text, CultureInfo.InvariantCulture); return; }
            if (!(view is EditText field)) throw new ArgumentException($"{id} is not a text field.");
            // The whole text is set at once and raises a single TextChanged, where typing on a
            // device changes the field step by step.
            field.Text = text;
        }

        private void Menu(string id)
        {
            var navigation = Shown(Top.ContentView, true).OfType<NavigationView>().FirstOrDefault() ?? throw new ArgumentException("No drawer on the screen.");
            var item = navigation.Items.FirstOrDefault(i => Top.Resources.Lookup(i.ItemId)?.name == id) ?? throw new ArgumentException($"No menu item {id}.");
            navigation.Select(item.ItemId);
        }

        private void Back()
        {
            // An open dialog is closed with Dismiss, while Android's back key cancels a cancelable
            // dialog, which raises its cancel event, and leaves a non-cancelable one open.
            if (OpenDialog != null) OpenDialog.Dismiss();
            else Top.OnBackPressed();
        }

        private void Dialog(string answer)
        {
            var dialog = OpenDialog ?? throw new ArgumentException("No dialog is open.");
            if (dialog is AlertDialog alert && (answer == "yes" || answer == "no")) alert.Press(answer == "yes");
            else Tap(answer, 0);
        }

        private static void Gps(double latitude, double longitude)
        {
            var manager = (Android.Locations.LocationManager)Phone.Application.GetSystemService(Context.LocationService);
            manager.Deliver(latitude, longitude);
        }

        /// <summary>The views a user sees: visible ones, the pager's current page, the drawer's menu only when open.</summary>
        private static IEnumerable<View> Shown(View view) => Shown(view, false);

        private static IEnumerable<View> Shown(View view, bool withClosedDrawer)
        {
            if (view == null || view.Visibility != ViewStates.Visible) yield break;
            yield return view;
            if (!(view is ViewGroup group)) yield break;
            foreach (var child in group.Children)
            {
                if (group is ViewPager pager && !pager.IsCurrentPage(child)) continue;
                if (group is DrawerLayout drawer && child is NavigationView && !drawer.Open && !withClosedDrawer) continue;
                foreach (var shown in Shown(child, withClosedDrawer)) yield return shown;
            }
        }

        private static string Name(View view) => view.Id == -1 ? null : view.Resources.Lookup(view.Id)?.name;

        /// <summary>The top activity's screen: title bar, visible views with their state, list rows, an open dialog, notifications.</summary>
        public string Screen()
        {
            var text = new StringBuilder();
            var top = Phone.TopActivity;
            if (top == null) return "[screen] home screen (the app is not in the foreground)";
            var toolbar = Shown(top.ContentView).OfType<Toolbar>().FirstOrDefault();
            text.AppendLine($"== {top.GetType().Name}" + (toolbar == null ? "" : $" \"{toolbar.Title}\" [{toolbar.NavigationIcon}]"));
            Describe(top.ContentView, "  ", text);
            if (top.Dialogs.LastOrDefault() is Dialog dialog)
            {
                text.AppendLine("-- dialog" + (dialog.Message == null ? "" : $" \"{dialog.Message}\"")
                    + (dialog is AlertDialog a ? $" [yes: {a.PositiveText}] [no: {a.NegativeText}]" : ""));
                Describe(dialog.View, "  ", text);
            }
            var notifications = (NotificationManager)Phone.Application.GetSystemService(Context.NotificationService);
            foreach (var n in notifications.Shown) text.AppendLine($"-- notification {n.Key}: {n.Value}");
            foreach (var service in Phone.Services.Where(s => s.ForegroundNotification != null))
                text.AppendLine($"-- foreground service {service.GetType().Name}: {service.ForegroundNotification}");
            var audio = (Android.Media.AudioManager)Phone.Application.GetSystemService(Context.AudioService);
            var power = (Android.OS.PowerManager)Phone.Application.GetSystemService(Context.PowerService);
            var keyguard = (KeyguardManager)Phone.Application.GetSystemService(Context.KeyguardService);
            var vibrator = (Android.OS.Vibrator)Phone.Application.GetSystemService(Context.VibratorService);
            var playing = Android.Media.MediaPlayer.Players.Where(p => p.IsPlaying).Select(p => p.Sound + (p.Looping ? " (looping)" : "")).ToList();
            text.AppendLine($"-- phone: ringer {audio.RingerMode}, music volume {audio.GetStreamVolume(Android.Media.Stream.Music)}, "
                + $"sound {(playing.Count == 0 ? "off" : string.Join(", ", playing))}, vibrated {vibrator.Count}x, "
                + $"wake lock {(power.Locks.Any(l => l.IsHeld) ? "held" : "off")}, keyguard {(keyguard.Disabled ? "off" : "on")}, "
                + $"do not disturb filter {notifications.CurrentInterruptionFilter}");
            return text.ToString().TrimEnd();
        }

        private static void Describe(View view, string indent, StringBuilder text)
        {
            if (view == null || view.Visibility != ViewStates.Visible) return;
            var line = Line(view);
            if (line != null) text.AppendLine(indent + line);
            var inner = line != null ? indent + "  " : indent;
            if (!(view is ViewGroup group)) return;
            var rows = group is ListView || group is RecyclerView;
            for (var i = 0; i < group.ChildCount; i++)
            {
                var child = group.GetChildAt(i);
                if (group is ViewPager pager && !pager.IsCurrentPage(child)) continue;
                if (group is DrawerLayout drawer && child is NavigationView && !drawer.Open) continue;
                if (rows) text.AppendLine($"{inner}row {i + 1}:");
                Describe(child, rows ? inner + "  " : inner, text);
            }
        }

        private static string Line(View view)
        {
            var name = Name(view);
            var parts = new List<string>();
            switch (view)
            {
                case CompoundButton b: parts.Add($"\"{b.Text}\" {(b.Checked ? "[x]" : "[ ]")}"); break;
                case TextView t when t.Text != "" || t is EditText: parts.Add($"\"{t.Text}\""); break;
                case ImageView i when i.Image != null: parts.Add($"image {i.Image}" + (i.ColorFilter is Android.Graphics.Color c ? " " + c : "")); break;
                case NavigationView n: parts.Add("menu: " + string.Join(", ", n.Items.Select(m => $"{view.Resources.Lookup(m.ItemId)?.name} \"{m.TitleFormatted}\""))); break;
                case NumberPicker p: parts.Add($"{p.Value} ({p.MinValue}..{p.MaxValue})"); break;
                case Android.Gms.Ads.AdView ad: parts.Add(ad.Loaded ? "banner (blank ad, loaded)" : "banner (loading)"); break;
                case DrawerLayout d: parts.Add(d.Open ? "drawer open" : "drawer closed"); break;
            }
            if (view is TextInputLayout til && !string.IsNullOrEmpty(til.Error)) parts.Add($"error \"{til.Error}\"");
            if (view is TextView tv && !string.IsNullOrEmpty(tv.Hint) && tv.Text == "") parts.Add($"hint \"{tv.Hint}\"");
            if (!view.Enabled) parts.Add("(disabled)");
            if (view.Background != null && name != null && name.StartsWith("b")) parts.Add($"background {view.Background}");
            if (name == null && parts.Count == 0) return null;
            return $"{name ?? "-"} {view.GetType().Name} {string.Join(" ", parts)}".TrimEnd();
        }

        /// <summary>Words, with "double quotes" keeping spaces together.</summary>
        private static string[] Split(string line) =>
            Regex.Matches(line.Trim(), "\"([^\"]*)\"|(\\S+)").Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value).ToArray();
    }
}
