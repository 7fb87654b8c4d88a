/*
 * Extends the shared ContainerSetup with Android registrations: the Context given to the
 * constructor, AdsLoader and SQLiteHelper with one instance per scope, Payments, and Analytics as
 * IAnalytics.
 */
using Android.Content;
using Firestation.Shared;
using LightInject;
using Firebrigade.App.Android;
using Firebrigade.App.Android.Implementations;
using Firestation.App.Android;
using MassTransit;
using LorneVex.Core.Mobile.Implementations;
using LorneVex.Core.Mobile.Interfaces;
using AudioManager = Android.Media.AudioManager;

namespace Firebrigade.App.Android
{
    public class AndroidContainerSetup : ContainerSetup
    {
        readonly Context _context;

        public AndroidContainerSetup(Context context)
        {
            _context = context;
        }

        protected override void RegisterDependencies(ServiceContainer cb)
        {
            base.RegisterDependencies(cb);

            // Every Context request returns this same instance, so AdsLoader and SQLiteHelper are
            // built with it.
            cb.Register(f => _context);

            cb.Register<AdsLoader>(new PerScopeLifetime());
            cb.Register(f => new SQLiteHelper(f.GetInstance<Context>(), true),
                new PerScopeLifetime());

            cb.Register<Payments>();
            cb.Register<IAnalytics, Analytics>();
        }
    }
}
