// Stand-in for Android.App: Application with its activity lifecycle callbacks, Activity and Service
// driven by the phone's activity manager in Android's lifecycle order, the manifest attributes,
// dialogs, notifications and the keyguard.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Views;

namespace Android.App
{
    public enum Result { Canceled = 0, Ok = -1, FirstUser = 1 }
    public enum StartCommandResult { StickyCompatibility = 0, Sticky = 1, NotSticky = 2, RedeliverIntent = 3 }
    [Flags] public enum StartCommandFlags { None = 0, Redelivery = 1, Retry = 2 }
    public enum NotificationImportance { None = 0, Min = 1, Low = 2, Default = 3, High = 4, Max = 5 }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Assembly)]
    public sealed class ApplicationAttribute : Attribute
    {
        public string Label { get; set; }
        public string Icon { get; set; }
        public bool Debuggable { get; set; }
        public string Theme { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public string Icon { get; set; }
        public string Theme { get; set; }
        public bool MainLauncher { get; set; }
        public bool Immersive { get; set; }
        public bool StateNotNeeded { get; set; }
        public bool NoHistory { get; set; }
        public ScreenOrientation ScreenOrientation { get; set; }
        public Type ParentActivity { get; set; }
        public LaunchMode LaunchMode { get; set; }
    }

    public enum LaunchMode { Multiple = 0, SingleTop = 1, SingleTask = 2, SingleInstance = 3 }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ServiceAttribute : Attribute
    {
        public bool Enabled { get; set; }
        public bool IsolatedProcess { get; set; }
        public bool Exported { get; set; }
        public string Name { get; set; }
    }

    public class Application : ContextWrapper
    {
        private readonly List<IActivityLifecycleCallbacks> _callbacks = new List<IActivityLifecycleCallbacks>();

        public Application() { }
        public Application(IntPtr handle, JniHandleOwnership transfer) { }

        public virtual void OnCreate() { }
        public virtual void OnTerminate() { }

        public void RegisterActivityLifecycleCallbacks(IActivityLifecycleCallbacks callback) => _callbacks.Add(callback);
        public void UnregisterActivityLifecycleCallbacks(IActivityLifecycleCallbacks callback) => _callbacks.Remove(callback);

        internal void Dispatch(Action<IActivityLifecycleCallbacks> call) => _callbacks.ToList().ForEach(call);

        public interface IActivityLifecycleCallbacks
        {
            void OnActivityCreated(Activity activity, Bundle savedInstanceState);
            void OnActivityDestroyed(Activity activity);
            void OnActivityPaused(Activity activity);
            void OnActivityResumed(Activity activity);
            void OnActivitySaveInstanceState(Activity activity, Bundle outState);
            void OnActivityStarted(Activity activity);
            void OnActivityStopped(Activity activity);
        }
    }

    public class Activity : ContextWrapper
    {
        private Activity _caller;
        private int _requestCode = -1;
        private LayoutInflater _inflater;

        public Intent Intent { get; set; }
        public Window Window { get; } = new Window();
        public bool IsFinishing { get; private set; }
        public bool IsResumed { get; private set; }
        public bool IsDestroyed { get; private set; }
        public View ContentView { get; private set; }
        public virtual LayoutInflater LayoutInflater => _inflater ?? (_inflater = new LayoutInflater(this));

        /// <summary>The dialogs this activity shows, newest last.</summary>
        public List<Dialog> Dialogs { get; } = new List<Dialog>();

        internal void Attach(Intent intent, Activity caller, int requestCode)
        {
            Intent = intent;
            _caller = caller;
            _requestCode = requestCode;
        }

        public void SetContentView(int layoutResId) => SetContentView(LayoutInflater.Inflate(layoutResId, null));

        public virtual void SetContentView(View view)
        {
            ContentView = view;
        }

        public View FindViewById(int id) => ContentView?.FindViewById(id);
        public T FindViewById<T>(int id) where T : View => (T)FindViewById(id);

        public void RunOnUiThread(Action action) => Phone.Post(action);

        protected virtual void OnCreate(Bundle savedInstanceState) => Phone.Application?.Dispatch(c => c.OnActivityCreated(this, savedInstanceState));
        protected virtual void OnStart() => Phone.Application?.Dispatch(c => c.OnActivityStarted(this));
        protected virtual void OnRestart() { }
        protected virtual void OnResume() => Phone.Application?.Dispatch(c => c.OnActivityResumed(this));
        protected virtual void OnPause() => Phone.Application?.Dispatch(c => c.OnActivityPaused(this));
        protected virtual void OnStop() => Phone.Application?.Dispatch(c => c.OnActivityStopped(this));
        protected virtual void OnDestroy() => Phone.Application?.Dispatch(c => c.OnActivityDestroyed(this));
        protected virtual void OnActivityResult(int requestCode, Result resultCode, Intent data) { }
        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults) { }
        public virtual bool OnKeyDown(Keycode keyCode, KeyEvent e) => false;
        public virtual bool OnKeyUp(Keycode keyCode, KeyEvent e) => false;
        public virtual void OnBackPressed() => Finish();

        internal virtual void PerformCreate()
        {
            OnCreate(null);
            OnCreated();
            // Finishing during OnCreate runs OnStop and OnDestroy here. On Android, only onDestroy
            // follows in that case, and onStop is skipped.
            if (IsFinishing) { FinishNow(); return; }
            OnStart();
            PerformResume();
        }

        /// <summary>Hook for activities that host fragments, run after OnCreate.</summary>
        internal virtual void OnCreated() { }

        internal virtual void PerformResume()
        {
            if (IsFinishing || IsResumed) return;
            IsResumed = true;
            OnResume();
        }

        internal virtual void PerformPause()
        {
            if (!IsResumed) return;
            IsResumed = false;
            OnPause();
        }

        internal virtual void PerformStop() => OnStop();

        internal void PerformRestart()
        {
            OnRestart();
            OnStart();
            PerformResume();
        }

        public virtual void Finish()
        {
            if (IsFinishing) return;
            IsFinishing = true;
            // As on Android the activity ends after the current work on the main thread; finishing
            // during OnCreate ends it once OnCreate returns.
            if (Phone.Activities.Contains(this)) Phone.Post(FinishNow);
        }

        private void FinishNow()
        {
            if (IsDestroyed) return;
            var wasTop = Phone.TopActivity == null || Phone.Activities.LastOrDefault() == this;
            PerformPause();
            PerformStop();
            IsDestroyed = true;
            OnDestroy();
            Phone.Remove(this);
            if (_requestCode >= 0 && _caller != null && !_caller.IsDestroyed)
                _caller.OnActivityResult(_requestCode, _resultCode, _resultData);
            var top = Phone.TopActivity;
            if (wasTop && top != null && !top.IsResumed) top.PerformRestart();
        }

        private Result _resultCode = Result.Canceled;
        private Intent _resultData;

        public void SetResult(Result resultCode, Intent data = null)
        {
            _resultCode = resultCode;
            _resultData = data;
        }

        internal void DeliverResult(int requestCode, Result resultCode, Intent data) => OnActivityResult(requestCode, resultCode, data);

        public override void StartActivity(Intent intent) => Phone.StartActivity(this, intent);

        public virtual void StartActivityForResult(Intent intent, int requestCode) => Phone.StartActivity(this, intent, requestCode);

        /// <summary>The phone grants what the app asks for; the answer comes on the main thread.</summary>
        public void RequestPermissions(string[] permissions, int requestCode)
        {
            foreach (var p in permissions) Phone.GrantedPermissions.Add(p);
            Phone.Print($"[permission] granted {string.Join(", ", permissions.Select(p => p.Split('.').Last()))}");
            // Every permission is granted at once with no prompt, unlike Android, which asks the
            // user and can return Denied.
            Phone.Post(() => OnRequestPermissionsResult(requestCode, permissions, permissions.Select(_ => Permission.Granted).ToArray()));
        }

        /// <summary>
        /// This stub only forwards to ContentResolver.Query. Android's ManagedQuery also ties the
        /// cursor to the activity's lifecycle.
        /// </summary>
        public Android.Database.ICursor ManagedQuery(Android.Net.Uri uri, string[] projection, string selection, string[] selectionArgs, string sortOrder) =>
            ContentResolver.Query(uri, projection, selection, selectionArgs, sortOrder);
    }

    public abstract class Service : ContextWrapper
    {
        public Notification ForegroundNotification { get; private set; }

        public virtual void OnCreate() { }
        public virtual void OnDestroy() { }
        public virtual StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId) => StartCommandResult.Sticky;
        public abstract IBinder OnBind(Intent intent);

        public void StartForeground(int id, Notification notification)
        {
            // This stub only records the notification. Android also shows it in the status bar.
            ForegroundNotification = notification;
            Phone.Print($"[service] {GetType().Name} in the foreground: {notification}");
        }
    }

    public class Notification : Java.Lang.Object
    {
        public string Title { get; set; }
        public string Text { get; set; }
        public string ChannelId { get; set; }
        public bool Ongoing { get; set; }
        public override string ToString() => $"\"{Title}\" \"{Text}\"{(Ongoing ? " (ongoing)" : "")}";
    }

    public class NotificationChannel : Java.Lang.Object
    {
        public NotificationChannel(string id, string name, NotificationImportance importance)
        {
            Id = id;
            Name = name;
            Importance = importance;
        }

        public string Id { get; }
        public string Name { get; }
        public NotificationImportance Importance { get; }
        public string Description { get; set; }
    }

    /// <summary>Shown notifications by id, channels, and do-not-disturb state and access.</summary>
    public class NotificationManager : Java.Lang.Object
    {
        public Dictionary<int, Notification> Shown { get; } = new Dictionary<int, Notification>();
        public List<NotificationChannel> Channels { get; } = new List<NotificationChannel>();
        public bool IsNotificationPolicyAccessGranted { get; set; }
        public InterruptionFilter CurrentInterruptionFilter { get; private set; } = InterruptionFilter.All;

        public void CreateNotificationChannel(NotificationChannel channel)
        {
            // A channel whose id is already known is ignored here. Android instead updates that
            // channel's name and description.
            if (Channels.All(c => c.Id != channel.Id)) Channels.Add(channel);
        }

        public void Notify(int id, Notification notification)
        {
            Shown[id] = notification;
            Phone.Print($"[notification] {id} {notification}");
        }

        public void Cancel(int id)
        {
            if (Shown.Remove(id)) Phone.Print($"[notification] {id} cancelled");
        }

        /// <summary>As on Android, changing the filter without policy access throws.</summary>
        public void SetInterruptionFilter(InterruptionFilter filter)
        {
            if (!IsNotificationPolicyAccessGranted)
                throw new Java.Lang.SecurityException("Notification policy access denied");
            CurrentInterruptionFilter = filter;
            Phone.Print($"[do not disturb] filter {filter}");
        }
    }

    public enum InterruptionFilter { Unknown = 0, All = 1, Priority = 2, None = 3, Alarms = 4 }

    public class KeyguardManager : Java.Lang.Object
    {
        public bool Disabled { get; private set; }

        public KeyguardLock NewKeyguardLock(string tag) => new KeyguardLock(this);

        public class KeyguardLock : Java.Lang.Object
        {
            private readonly KeyguardManager _manager;
            internal KeyguardLock(KeyguardManager manager) { _manager = manager; }
            /// <summary>
            /// No permission check here. Android throws a SecurityException unless the app holds
            /// DISABLE_KEYGUARD.
            /// </summary>
            public void DisableKeyguard() { _manager.Disabled = true; Phone.Print("[keyguard] off"); }
            public void ReenableKeyguard() { _manager.Disabled = false; Phone.Print("[keyguard] on"); }
        }
    }

    public class Dialog : Java.Lang.Object, IDialogInterface
    {
        public Activity Activity { get; }
        public Dialog(Context context) { Activity = context as Activity; }
        public bool IsShowing { get; private set; }
        public string Title { get; set; }
        public string Message { get; set; }
        public View View { get; set; }
        public Window Window { get; } = new Window();
        /// <summary>
        /// Always returns true here, whether or not the feature is valid.
        /// </summary>
        public bool RequestWindowFeature(int featureId) => true;
        public virtual void Show() { IsShowing = true; Activity?.Dialogs.Add(this); }
        public void Dismiss() { IsShowing = false; Activity?.Dialogs.Remove(this); }
        public void Cancel() => Dismiss();
    }

    public class AlertDialog : Dialog
    {
        internal AlertDialog(Context context) : base(context) { }

        public string PositiveText { get; internal set; }
        public string NegativeText { get; internal set; }
        internal EventHandler<DialogClickEventArgs> Positive;
        internal EventHandler<DialogClickEventArgs> Negative;

        /// <summary>Presses a button as the user would: the handler runs, then the dialog closes.</summary>
        public void Press(bool positive)
        {
            var handler = positive ? Positive : Negative;
            handler?.Invoke(this, new DialogClickEventArgs(positive ? -1 : -2));
            Dismiss();
        }

        public class Builder : Java.Lang.Object
        {
            private readonly AlertDialog _dialog;
            public Builder(Context context) { _dialog = new AlertDialog(context); }
            public Builder SetTitle(string title) { _dialog.Title = title; return this; }
            /// <summary>
            /// The string resource resolves only when the context is an Activity; otherwise the
            /// title is null. Android resolves resources from any context.
            /// </summary>
            public Builder SetTitle(int resId) { _dialog.Title = _dialog.Activity?.GetString(resId); return this; }
            public Builder SetMessage(string message) { _dialog.Message = message; return this; }
            public Builder SetMessage(int resId) { _dialog.Message = _dialog.Activity?.GetString(resId); return this; }
            public Builder SetPositiveButton(string text, EventHandler<DialogClickEventArgs> handler) { _dialog.PositiveText = text; _dialog.Positive = handler; return this; }
            public Builder SetPositiveButton(int resId, EventHandler<DialogClickEventArgs> handler) => SetPositiveButton(_dialog.Activity?.GetString(resId), handler);
            public Builder SetNegativeButton(string text, EventHandler<DialogClickEventArgs> handler) { _dialog.NegativeText = text; _dialog.Negative = handler; return this; }
            public Builder SetNegativeButton(int resId, EventHandler<DialogClickEventArgs> handler) => SetNegativeButton(_dialog.Activity?.GetString(resId), handler);
            /// <summary>
            /// Create hands back the same dialog each time it is called, unlike Android, which
            /// builds a new dialog.
            /// </summary>
            public AlertDialog Create() => _dialog;
            public AlertDialog Show() { _dialog.Show(); return _dialog; }
        }
    }
}
