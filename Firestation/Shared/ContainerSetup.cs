/*
 * Builds the LightInject container of the shared code. CreateContainer makes an empty container
 * and fills it through the virtual RegisterDependencies, which a platform subclass can extend.
 * Most services are per scope, so each BeginScope gets its own stores, gates and Bus. The handler
 * classes found by reflection take LightInject's default lifetime (a new instance per resolution),
 * and the BaseObservable subclasses live one per container. The Bus does not get its command
 * handlers at registration. It gets a delegate that scans the assemblies and resolves them through
 * the factory that built the Bus.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Firestation.Shared.Api;
using Firestation.Shared.Implementations;
using Firestation.Shared.Interfaces;
using Firestation.Shared.Services;
using LightInject;
using LorneVex.Core.Mobile.Implementations;
using LorneVex.Core.Mobile.Interfaces;

namespace Firestation.Shared
{
    /// <summary>
    /// Registers the shared services. Stores, gates and handlers live one per scope; observables
    /// one per container, so a notifier and its subscribers meet.
    /// </summary>
    public class ContainerSetup
    {
        public ServiceContainer CreateContainer()
        {
            var container = new ServiceContainer();
            RegisterDependencies(container);
            return container;
        }

        protected virtual void RegisterDependencies(ServiceContainer cb)
        {
            cb.Register<IPreferenceStore, PreferenceStore>(new PerScopeLifetime());
            cb.Register<Identity>(new PerScopeLifetime());
            cb.Register<IMetadataProvider, MetadataProvider>(new PerScopeLifetime());
            cb.Register<IEventStore, EventStore>(new PerScopeLifetime());
            // The Bus is registered by a factory delegate so that it receives a Func rather than a
            // dictionary. GetCommandHandlers runs only when the Bus invokes that Func, and each
            // run resolves fresh handler instances from f.
            cb.Register<IBus>(f => new Bus(f.GetInstance<IMetadataProvider>(), f.GetInstance<IEventStore>(),
                f.GetInstance<Identity>(), f.GetInstance<EventApiGate>(), () => GetCommandHandlers(f)),
                new PerScopeLifetime());

            cb.Register<IPhoneNumbersStore, PhoneNumbersStore>(new PerScopeLifetime());
            cb.Register<IAlarmsStore, AlarmsStore>(new PerScopeLifetime());
            cb.Register<IAlarmFilesStore, AlarmFilesStore>(new PerScopeLifetime());
            cb.Register<IFirestationProfileStore, FirestationProfileStore>(new PerScopeLifetime());
            cb.Register<IFsMembersStore, FsMembersStore>(new PerScopeLifetime());

            cb.Register<TimeApiGate>(new PerScopeLifetime());
            cb.Register<EventApiGate>(new PerScopeLifetime());
            cb.Register<AuthApiGate>(new PerScopeLifetime());
            cb.Register<FsMemberApiGate>(new PerScopeLifetime());
            cb.Register<FirestationApiGate>(new PerScopeLifetime());
            cb.Register<MemberService>(new PerScopeLifetime());
            // The factory is cast to Scope and handed to SyncManager with its other dependencies.
            // The cast holds only when the factory passed in is a Scope.
            cb.Register<SyncManager>(f => new SyncManager(f.GetInstance<Android.Content.Context>(), (Scope)f,
                f.GetInstance<IAnalytics>(), f.GetInstance<Identity>(), f.GetInstance<EventApiGate>(),
                f.GetInstance<IPreferenceStore>(), f.GetInstance<IEventStore>(),
                f.GetInstance<Observables.EventSyncStartObservable>(), f.GetInstance<Observables.EventSyncDoneObservable>()),
                new PerScopeLifetime());

            // Command and event handlers are registered under their own concrete type.
            // GetCommandHandlers later resolves them by that type.
            foreach (var type in OwnTypes().Where(t => typeof(IHandleCommand).IsAssignableFrom(t) || typeof(IHandleEvent).IsAssignableFrom(t)))
            {
                cb.Register(type, type);
            }

            // Per container rather than per scope, so a notifier resolved in one scope and a
            // subscriber in another share one instance.
            foreach (var type in OwnTypes().Where(t => IsSubclassOfGeneric(t, typeof(BaseObservable<>))))
            {
                cb.Register(type, type, new PerContainerLifetime());
            }
        }

        /// <summary>
        /// Each BaseCommandHandler&lt;T&gt; class, resolved through the container, under its command type T.
        /// </summary>
        private static Dictionary<Type, IHandleCommand> GetCommandHandlers(IServiceFactory factory)
        {
            // The key is the base type's single generic argument. For example, a class deriving
            // directly from BaseCommandHandler<CreateFirestationProfileCommand> is stored under
            // CreateFirestationProfileCommand. ToDictionary throws if two classes map to the same
            // command type.
            return OwnTypes().Where(t => IsSubclassOfGeneric(t, typeof(BaseCommandHandler<>)))
                .ToDictionary(t => t.BaseType.GetGenericArguments()[0], t => (IHandleCommand)factory.GetInstance(t));
        }

        private static IEnumerable<Type> OwnTypes()
        {
            // Concrete classes only, from this assembly and from the one holding BaseObservable<>.
            // The reflection scan runs again on every call.
            return typeof(ContainerSetup).Assembly.GetTypes().Where(t => t.IsClass && !t.IsAbstract)
                .Concat(typeof(BaseObservable<>).Assembly.GetTypes().Where(t => t.IsClass && !t.IsAbstract));
        }

        private static bool IsSubclassOfGeneric(Type type, Type generic)
        {
            // Only the direct base type is checked. For example, class A : BaseObservable<long>
            // matches, but class B : A does not, because B's base A is not generic.
            return type.BaseType != null && type.BaseType.IsGenericType && type.BaseType.GetGenericTypeDefinition() == generic;
        }
    }
}
