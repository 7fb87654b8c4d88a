/*
 * Android application entry point that builds a LightInject container at process start, opens a
 * scope exposed statically for resolving services, and shows the app notification. It also
 * registers itself for activity lifecycle callbacks, so the current-activity plugin tracks the
 * activity most recently created, started or resumed. OverrideContext changes the container's
 * Context registration and needs OnCreate to have run first, since _container is only assigned
 * there.
 */
using System;
using Android.App;
using Firebrigade.App.Android.Helpers;
using LightInject;
using Plugin.CurrentActivity;

namespace Firebrigade.App.Android
{
    [Application(Label = "@string/app_name", Icon = "@drawable/ic_launcher", Debuggable = false)]
    public class App : Application, Application.IActivityLifecycleCallbacks
    {
        /// <summary>
        /// Static so the static OverrideContext can reach it; null until OnCreate runs.
        /// </summary>
        private static ServiceContainer _container;

        public static Scope ContainerScope { get; private set; }

        public static bool IsOnForeground { get; set; } = false;

        public App(IntPtr handle, global::Android.Runtime.JniHandleOwnership ownerShip) : base(handle, ownerShip)
        {
        }

        public override void OnCreate()
        {
            base.OnCreate();
            RegisterActivityLifecycleCallbacks(this);
            _container = new AndroidContainerSetup(this).CreateContainer();
            // The scope stays open for the life of the app and is disposed only in Dispose, so
            // per-scope services resolved through it live that long.
            ContainerScope = _container.BeginScope();
            NotificationHelper.ShowAppNotification(this);
        }

        public static void OverrideContext(global::Android.Content.Context context)
        {
            // Replaces any registration whose service type is Context with one holding the given
            // instance, so later resolutions return this context.
            _container.Override(r => r.ServiceType == typeof(global::Android.Content.Context),
                                (f, r) => new ServiceRegistration
                                {
                                    ServiceType = typeof(global::Android.Content.Context),
                                    ImplementingType = typeof(global::Android.Content.Context),
                                    Lifetime = new PerScopeLifetime(),
                                    Value = context
                                });
        }

        protected override void Dispose(bool disposing)
        {
            // Null-conditional because OnCreate may not have created the scope.
            ContainerScope?.Dispose();
            base.Dispose(disposing);
        }

        public override void OnTerminate()
        {
            // 'OnTerminate' is not guaranteed to be called on Production devices due to the way Android work: 
            // check http://developer.android.com/reference/android/app/Application.html#onTerminate()

            base.OnTerminate();
            // Undoes the registration made in OnCreate.
            UnregisterActivityLifecycleCallbacks(this);
        }

        public void OnActivityCreated(global::Android.App.Activity activity, global::Android.OS.Bundle savedInstanceState)
        {
            // Set on create, start and resume; pause, stop and destroy leave the plugin's activity
            // unchanged.
            CrossCurrentActivity.Current.Activity = activity;
        }

        public void OnActivityDestroyed(global::Android.App.Activity activity)
        {
        }

        public void OnActivityPaused(global::Android.App.Activity activity)
        {
        }

        public void OnActivityResumed(global::Android.App.Activity activity)
        {
            CrossCurrentActivity.Current.Activity = activity;
        }

        public void OnActivitySaveInstanceState(global::Android.App.Activity activity, global::Android.OS.Bundle outState)
        {
        }

        public void OnActivityStarted(global::Android.App.Activity activity)
        {
            CrossCurrentActivity.Current.Activity = activity;
        }

        public void OnActivityStopped(global::Android.App.Activity activity)
        {
        }
    }
}
