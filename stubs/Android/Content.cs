// Stand-in for Android.Content, Android.Content.PM and Android.Content.Res: Context and its system
// services, intents, broadcast receivers, SharedPreferences persisted to a file in the phone's data
// folder, and the app's resources read from its Resources/values XML.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Android.App;
using Android.Content.PM;
using Android.Content.Res;
using Android.OS;
using Android.Runtime;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Android.Content
{
    /// <summary>
    /// Context hands system services, permission checks and activity, service and broadcast starts
    /// to Phone. Resources loads on its first lookup, matching ids read by reflection from the
    /// app's Resource class to kind/name keys in the XML values. ContentResolver builds its cursors
    /// from the static Contacts list.
    /// </summary>
    public enum FileCreationMode { Private = 0, Append = 32768 }

    [Flags]
    public enum ActivityFlags { NewTask = 0x10000000, ClearTop = 0x04000000, SingleTop = 0x20000000, NoHistory = 0x40000000 }

    public class ActivityNotFoundException : Exception { }

    public class Context : Java.Lang.Object
    {
        public const string AudioService = "audio";
        public const string ConnectivityService = "connectivity";
        public const string LayoutInflaterService = "layout_inflater";
        public const string NotificationService = "notification";
        public const string PowerService = "power";
        public const string KeyguardService = "keyguard";
        public const string VibratorService = "vibrator";
        public const string LocationService = "location";
        public const string TelephonyService = "phone";

        /// <summary>
        /// A fixed package name, where Android returns the running app's own package.
        /// </summary>
        public virtual string PackageName => "firebrigade.app.android";
        public virtual Context ApplicationContext => Phone.Application ?? this;
        public virtual Resources Resources => Resources.Instance;
        public virtual PackageManager PackageManager => PackageManager.Instance;
        public virtual ContentResolver ContentResolver => ContentResolver.Instance;
        public virtual Java.IO.File FilesDir => new Java.IO.File(Directory.CreateDirectory(Path.Combine(Phone.DataDir, "files")).FullName);

        public string GetString(int resId) => Resources.GetString(resId);
        public string GetString(int resId, params object[] args) => string.Format(Resources.GetString(resId), args);

        /// <summary>Android reads attrs.length, so a null array throws.</summary>
        public TypedArray ObtainStyledAttributes(Android.Util.IAttributeSet set, int[] attrs, int defStyleAttr, int defStyleRes) =>
            attrs == null ? throw new NullReferenceException("attrs") : new TypedArray();

        /// <summary>
        /// The mode is ignored in this stub.
        /// </summary>
        public virtual ISharedPreferences GetSharedPreferences(string name, FileCreationMode mode) => SharedPreferences.Open(name);

        public virtual object GetSystemService(string name)
        {
            // TelephonyService has no case here, so "phone" gives null, where Android returns a
            // TelephonyManager.
            switch (name)
            {
                case LayoutInflaterService: return Phone.Service(name, () => new Views.LayoutInflater(this));
                case AudioService: return Phone.Service(name, () => new Media.AudioManager());
                case NotificationService: return Phone.Service(name, () => new NotificationManager());
                case PowerService: return Phone.Service(name, () => new PowerManager());
                case KeyguardService: return Phone.Service(name, () => new KeyguardManager());
                case VibratorService: return Phone.Service(name, () => new OS.Vibrator());
                case LocationService: return Phone.Service(name, () => new Locations.LocationManager());
                case ConnectivityService: return Phone.Service(name, () => new Net.ConnectivityManager());
                default: return null;
            }
        }

        public virtual void StartActivity(Intent intent) => Phone.StartActivity(this, intent);
        public virtual ComponentName StartService(Intent intent) { Phone.StartService(this, intent); return new ComponentName(intent.ComponentType); }
        public virtual ComponentName StartForegroundService(Intent intent) => StartService(intent);
        public virtual void SendBroadcast(Intent intent) => Phone.SendBroadcast(this, intent);

        public virtual Permission CheckSelfPermission(string permission) =>
            Phone.GrantedPermissions.Contains(permission) ? Permission.Granted : Permission.Denied;
    }

    public class ContextWrapper : Context
    {
        public ContextWrapper() { }
        public ContextWrapper(IntPtr handle, JniHandleOwnership transfer) { }
    }

    public class ComponentName : Java.Lang.Object
    {
        public ComponentName(Type type) { ClassName = type?.FullName; }
        public string ClassName { get; }
    }

    public partial class Intent : Java.Lang.Object
    {
        public const string ActionPick = "android.intent.action.PICK";
        public const string ActionSend = "android.intent.action.SEND";
        public const string ActionView = "android.intent.action.VIEW";
        public const string ActionChooser = "android.intent.action.CHOOSER";
        public const string ExtraEmail = "android.intent.extra.EMAIL";
        public const string ExtraSubject = "android.intent.extra.SUBJECT";
        public const string ExtraIntent = "android.intent.extra.INTENT";
        public const string ExtraTitle = "android.intent.extra.TITLE";

        public Intent() { }
        public Intent(string action) { Action = action; }
        public Intent(string action, Net.Uri uri) { Action = action; Data = uri; }
        public Intent(Context context, Type type) { ComponentType = type; }

        public string Action { get; set; }
        public Net.Uri Data { get; set; }
        public string Type { get; private set; }
        public ActivityFlags Flags { get; private set; }
        public Type ComponentType { get; }
        public Bundle Extras { get; private set; }

        public Intent SetType(string type) { Type = type; return this; }
        public Intent AddFlags(ActivityFlags flags) { Flags |= flags; return this; }
        public Intent SetFlags(ActivityFlags flags) { Flags = flags; return this; }

        private Bundle ExtrasBundle => Extras ?? (Extras = new Bundle());
        public Intent PutExtra(string name, string value) { ExtrasBundle.PutString(name, value); return this; }
        public Intent PutExtra(string name, int value) { ExtrasBundle.PutInt(name, value); return this; }
        public Intent PutExtra(string name, long value) { ExtrasBundle.PutLong(name, value); return this; }
        public Intent PutExtra(string name, string[] value) { ExtrasBundle.Put(name, value); return this; }
        public Intent PutExtra(string name, Intent value) { ExtrasBundle.Put(name, value); return this; }
        public string GetStringExtra(string name) => Extras?.GetString(name);
        internal object GetExtra(string name) => Extras?.Get(name);

        public static Intent CreateChooser(Intent target, string title) =>
            new Intent(ActionChooser).PutExtra(ExtraIntent, target).PutExtra(ExtraTitle, title);

        /// <summary>
        /// Android prints an intent in an Intent { act=... } form, while this stub joins the
        /// action, class name, data, type and extras with spaces.
        /// </summary>
        public override string ToString()
        {
            var parts = new List<string>();
            if (Action != null) parts.Add(Action);
            if (ComponentType != null) parts.Add(ComponentType.Name);
            if (Data != null) parts.Add(Data.ToString());
            if (Type != null) parts.Add("type " + Type);
            if (Extras != null)
                foreach (var key in Extras.KeySet())
                {
                    var value = Extras.Get(key);
                    parts.Add($"{key}={(value is string[] a ? string.Join(",", a) : value)}");
                }
            return string.Join(" ", parts);
        }
    }

    public abstract class BroadcastReceiver : Java.Lang.Object
    {
        public abstract void OnReceive(Context context, Intent intent);
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BroadcastReceiverAttribute : Attribute
    {
        public bool Enabled { get; set; }
        public bool Exported { get; set; }
        public string Label { get; set; }
        public string Permission { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class IntentFilterAttribute : Attribute
    {
        public IntentFilterAttribute(string[] actions) { Actions = actions; }
        public string[] Actions { get; }
        public string[] Categories { get; set; }
        public int Priority { get; set; }
    }

    public interface IDialogInterface
    {
        void Dismiss();
        void Cancel();
    }

    public class DialogClickEventArgs : EventArgs
    {
        public DialogClickEventArgs(int which) { Which = which; }
        public int Which { get; }
    }

    public interface ISharedPreferences
    {
        int GetInt(string key, int defValue);
        long GetLong(string key, long defValue);
        string GetString(string key, string defValue);
        float GetFloat(string key, float defValue);
        bool GetBoolean(string key, bool defValue);
        ICollection<string> GetStringSet(string key, ICollection<string> defValues);
        bool Contains(string key);
        ISharedPreferencesEditor Edit();
    }

    public interface ISharedPreferencesEditor
    {
        ISharedPreferencesEditor PutInt(string key, int value);
        ISharedPreferencesEditor PutLong(string key, long value);
        ISharedPreferencesEditor PutString(string key, string value);
        ISharedPreferencesEditor PutFloat(string key, float value);
        ISharedPreferencesEditor PutBoolean(string key, bool value);
        ISharedPreferencesEditor PutStringSet(string key, ICollection<string> values);
        ISharedPreferencesEditor Remove(string key);
        bool Commit();
        void Apply();
    }

    /// <summary>
    /// Preferences kept per name in DataDir/shared_prefs/NAME.json, each value with its type. As on
    /// Android, reading a key stored under another type throws a ClassCastException.
    /// </summary>
    public class SharedPreferences : Java.Lang.Object, ISharedPreferences
    {
        private readonly string _file;
        private readonly Dictionary<string, (string type, JToken value)> _values = new Dictionary<string, (string, JToken)>();

        private SharedPreferences(string file)
        {
            _file = file;
            if (File.Exists(file))
                foreach (var p in JObject.Parse(File.ReadAllText(file)).Properties())
                    _values[p.Name] = ((string)p.Value["type"], p.Value["value"]);
        }

        /// <summary>
        /// Each call reads the file into a new instance, so an instance does not see commits made
        /// through another one. Android hands out one shared instance per name.
        /// </summary>
        public static SharedPreferences Open(string name) =>
            new SharedPreferences(Path.Combine(Phone.DataDir, "shared_prefs", name + ".json"));

        private T Get<T>(string key, string type, T defValue)
        {
            lock (_values)
            {
                if (!_values.TryGetValue(key, out var entry)) return defValue;
                if (entry.type != type)
                    throw new Java.Lang.ClassCastException($"{entry.type} cannot be cast to {type}");
                return entry.value.ToObject<T>();
            }
        }

        public int GetInt(string key, int defValue) => Get(key, "int", defValue);
        public long GetLong(string key, long defValue) => Get(key, "long", defValue);
        public string GetString(string key, string defValue) => Get(key, "string", defValue);
        public float GetFloat(string key, float defValue) => Get(key, "float", defValue);
        public bool GetBoolean(string key, bool defValue) => Get(key, "boolean", defValue);
        public ICollection<string> GetStringSet(string key, ICollection<string> defValues) => Get(key, "set", defValues);
        public bool Contains(string key) { lock (_values) return _values.ContainsKey(key); }
        public ISharedPreferencesEditor Edit() => new Editor(this);

        private class Editor : ISharedPreferencesEditor
        {
            private readonly SharedPreferences _prefs;
            private readonly List<Action> _changes = new List<Action>();

            public Editor(SharedPreferences prefs) { _prefs = prefs; }

            private ISharedPreferencesEditor Put(string key, string type, object value)
            {
                // A null value is stored as a typed null here, while on Android putting null for a
                // string or a set removes the key.
                _changes.Add(() => _prefs._values[key] = (type, value == null ? JValue.CreateNull() : JToken.FromObject(value)));
                return this;
            }

            public ISharedPreferencesEditor PutInt(string key, int value) => Put(key, "int", value);
            public ISharedPreferencesEditor PutLong(string key, long value) => Put(key, "long", value);
            public ISharedPreferencesEditor PutString(string key, string value) => Put(key, "string", value);
            public ISharedPreferencesEditor PutFloat(string key, float value) => Put(key, "float", value);
            public ISharedPreferencesEditor PutBoolean(string key, bool value) => Put(key, "boolean", value);
            public ISharedPreferencesEditor PutStringSet(string key, ICollection<string> values) => Put(key, "set", values);
            public ISharedPreferencesEditor Remove(string key) { _changes.Add(() => _prefs._values.Remove(key)); return this; }

            /// <summary>
            /// This always returns true, and a failed write throws here, where Android returns
            /// false.
            /// </summary>
            public bool Commit()
            {
                lock (_prefs._values)
                {
                    _changes.ForEach(c => c());
                    var json = new JObject();
                    foreach (var kv in _prefs._values)
                        json[kv.Key] = new JObject { ["type"] = kv.Value.type, ["value"] = kv.Value.value };
                    Directory.CreateDirectory(Path.GetDirectoryName(_prefs._file));
                    File.WriteAllText(_prefs._file, json.ToString(Formatting.Indented));
                }
                return true;
            }

            /// <summary>
            /// This writes at once, while Android's Apply updates memory at once and writes to disk
            /// in the background.
            /// </summary>
            public void Apply() => Commit();
        }
    }

    public class ContentValues : Java.Lang.Object
    {
        internal Dictionary<string, object> Values { get; } = new Dictionary<string, object>();
        public void Put(string key, string value) => Values[key] = value;
        /// <summary>
        /// Ints and booleans are stored as longs (1 or 0 for booleans), where Android keeps Integer
        /// and Boolean values.
        /// </summary>
        public void Put(string key, int value) => Values[key] = (long)value;
        public void Put(string key, long value) => Values[key] = value;
        public void Put(string key, double value) => Values[key] = value;
        public void Put(string key, bool value) => Values[key] = value ? 1L : 0L;
    }
}

namespace Android.Content.PM
{
    public enum Permission { Denied = -1, Granted = 0 }

    public enum ScreenOrientation { Unspecified = -1, Landscape = 0, Portrait = 1 }

    public class PackageInfo : Java.Lang.Object
    {
        public string VersionName { get; set; }
        public int VersionCode { get; set; }
    }

    public class PackageManager : Java.Lang.Object
    {
        internal static PackageManager Instance { get; } = new PackageManager();

        /// <summary>
        /// Both arguments are ignored, so any package name gives this app's version, or 1.0.0 and
        /// code 1 when there is no assembly. Android throws NameNotFoundException for an unknown
        /// package.
        /// </summary>
        public PackageInfo GetPackageInfo(string packageName, int flags)
        {
            var version = Phone.AppAssembly?.GetName().Version;
            return new PackageInfo { VersionName = version?.ToString(3) ?? "1.0.0", VersionCode = version?.Major ?? 1 };
        }
    }
}

namespace Android.Content.Res
{
    /// <summary>Attribute values are not read from the layout, so every lookup gives its default.</summary>
    public class TypedArray : Java.Lang.Object
    {
        public float GetDimension(int index, float defValue) => defValue;
        public void Recycle() { }
    }

    public class DisplayMetrics : Java.Lang.Object
    {
        /// <summary>
        /// Fixed at 1, where Android reports the screen's density.
        /// </summary>
        public float Density => 1f;
    }

    /// <summary>
    /// The app's resources: ids from its generated Resource class, values from Resources/values.
    /// </summary>
    public class Resources : Java.Lang.Object
    {
        private static Resources _instance;
        private Dictionary<int, (string kind, string name)> _ids;
        private Dictionary<string, string> _values;

        internal static Resources Instance => _instance ?? (_instance = new Resources());
        internal static void Reset() => _instance = null;

        public DisplayMetrics DisplayMetrics { get; } = new DisplayMetrics();

        /// <summary>Kind (layout, id, string, ...) and name of a resource id; null when unknown.</summary>
        public (string kind, string name)? Lookup(int id)
        {
            Load();
            return _ids.TryGetValue(id, out var r) ? r : null;
        }

        /// <summary>The id of a resource by kind and name, as @kind/name names it; 0 when unknown.</summary>
        public int GetIdentifier(string name, string kind)
        {
            Load();
            return _ids.FirstOrDefault(kv => kv.Value.kind == kind && kv.Value.name == name).Key;
        }

        public string GetString(int resId)
        {
            Load();
            if (Lookup(resId) is (string kind, string name) && _values.TryGetValue(kind + "/" + name, out var value))
                return value;
            throw new NotFoundException($"String resource ID #0x{resId:x}");
        }

        public Android.Graphics.Color GetColor(int resId) => Android.Graphics.Color.ParseColor(GetValue(resId));

        public string GetValue(int resId)
        {
            Load();
            if (Lookup(resId) is (string kind, string name) && _values.TryGetValue(kind + "/" + name, out var value))
                return value;
            throw new NotFoundException($"Resource ID #0x{resId:x}");
        }

        /// <summary>Resolves "@string/x"-style references; other text is returned as it is.</summary>
        public string Resolve(string text)
        {
            Load();
            if (text != null && text.StartsWith("@") && text.Contains("/"))
            {
                var key = text.Substring(1).Replace("+", "");
                if (_values.TryGetValue(key, out var value)) return value;
            }
            return text;
        }

        private void Load()
        {
            if (_ids != null) return;
            _ids = new Dictionary<int, (string, string)>();
            _values = new Dictionary<string, string>();
            var resource = Phone.AppAssembly?.GetTypes().FirstOrDefault(t => t.Name == "Resource" && t.DeclaringType == null);
            if (resource != null)
                foreach (var kind in resource.GetNestedTypes())
                    foreach (var field in kind.GetFields().Where(f => f.IsLiteral && f.FieldType == typeof(int)))
                        _ids[(int)field.GetRawConstantValue()] = (kind.Name.ToLowerInvariant(), field.Name);
            var valuesDir = Path.Combine(Phone.AppDir ?? "", "Resources", "values");
            if (Directory.Exists(valuesDir))
                foreach (var file in Directory.GetFiles(valuesDir, "*.xml"))
                    foreach (var element in XDocument.Load(file).Root.Elements())
                        _values[element.Name.LocalName + "/" + (string)element.Attribute("name")] = element.Value.Replace("\\'", "'").Replace("\\n", "\n");
        }

        public class NotFoundException : Exception
        {
            public NotFoundException(string message) : base(message) { }
        }
    }
}

namespace Android.Content
{
    /// <summary>The contacts provider over the phone's address book; other content is empty.</summary>
    public class ContentResolver : Java.Lang.Object
    {
        internal static ContentResolver Instance { get; } = new ContentResolver();

        /// <summary>The phone's address book: a contact's id is its position from 1.</summary>
        public static List<(string Name, string Number)> Contacts { get; } = new List<(string, string)>();

        /// <summary>
        /// Projection, selection and sortOrder are ignored, where Android applies them. Only
        /// selectionArgs filters the phone rows, and contact rows are filtered by the id at the end
        /// of the URI.
        /// </summary>
        public Database.ICursor Query(Net.Uri uri, string[] projection, string selection, string[] selectionArgs, string sortOrder)
        {
            var text = uri.ToString();
            if (text.StartsWith(Provider.ContactsContract.CommonDataKinds.Phone.ContentUri.ToString()))
            {
                var phones = new Database.MatrixCursor(new[] { Provider.ContactsContract.CommonDataKinds.Phone.ContactId, Provider.ContactsContract.CommonDataKinds.Phone.Number });
                for (var i = 0; i < Contacts.Count; i++)
                    if (selectionArgs == null || selectionArgs.Contains((i + 1).ToString()))
                        phones.AddRow(new object[] { (long)(i + 1), Contacts[i].Number });
                return phones;
            }
            var cursor = new Database.MatrixCursor(new[] { Provider.ContactsContract.Contacts.InterfaceConsts.Id, Provider.ContactsContract.Contacts.InterfaceConsts.DisplayName, Provider.ContactsContract.Contacts.InterfaceConsts.HasPhoneNumber });
            if (text.StartsWith(Provider.ContactsContract.Contacts.ContentUri.ToString()))
            {
                var id = text.Length > Provider.ContactsContract.Contacts.ContentUri.ToString().Length && int.TryParse(uri.LastPathSegment, out var n) ? n : 0;
                for (var i = 0; i < Contacts.Count; i++)
                    if (id == 0 || id == i + 1)
                        cursor.AddRow(new object[] { (long)(i + 1), Contacts[i].Name, string.IsNullOrEmpty(Contacts[i].Number) ? "0" : "1" });
            }
            return cursor;
        }
    }
}
