/*
 * Keeps the local event store and the server in step. TrySyncEvents is an endless async loop. In
 * each round, unless the user is signed in anonymously, it notifies the start observable, pushes
 * events not yet on the server, and pulls remote events. It saves the new remote events and then
 * replays every locally unhandled event through IHandleEvent handlers found by reflection. The
 * first two rounds run back to back, and later rounds wait 30 seconds. The time of the last
 * successful push is kept in preferences as Unix milliseconds.
 */
using Android.Content;
using Firestation.Shared.Api;
using Firestation.Shared.Observables;
using LightInject;
using Newtonsoft.Json;
using LorneVex.Core.Mobile.Interfaces;
using LorneVex.Core.Mobile.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Firebrigade.App.Android.Helpers;

namespace Firestation.Shared.Implementations
{
    public class SyncManager
    {
        const string LAST_SYNC_PREFS = "last_sync";
        /// <summary>
        /// This delay comes before every round except the one right after the first run.
        /// </summary>
        static readonly TimeSpan SYNC_DELAY = TimeSpan.FromSeconds(30);

        private readonly Context _context;
        private readonly Scope _containerScope;
        private readonly IAnalytics _analytics;
        private readonly Identity _identity;
        private readonly EventApiGate _eventApiGate;
        private readonly IPreferenceStore _prefStore;
        private readonly IEventStore _eventStore;
        private readonly EventSyncStartObservable _startObs;
        private readonly EventSyncDoneObservable _doneObs;
        /// <summary>
        /// Trace: round 1 sets this flag to false and loops without waiting, round 2 starts at
        /// once, and from then on each round waits SYNC_DELAY.
        /// </summary>
        private bool _isFirstRun = true;

        public SyncManager(Context context, Scope containerScope, IAnalytics analytics, Identity identity, EventApiGate eventApiGate, IPreferenceStore prefStore, IEventStore eventStore, EventSyncStartObservable startObs, EventSyncDoneObservable doneObs)
        {
            _context = context;
            _containerScope = containerScope;
            _analytics = analytics;
            _identity = identity;
            _eventApiGate = eventApiGate;
            _prefStore = prefStore;
            _eventStore = eventStore;
            _startObs = startObs;
            _doneObs = doneObs;
        }

        public void SetLastSync()
        {
            // The time is stored as a long of Unix milliseconds, which GetLastSync reads back with
            // a default of 0.
            _prefStore.SetValue(LAST_SYNC_PREFS, DateTimeOffset.Now.ToUnixTimeMilliseconds());
        }

        public DateTimeOffset? GetLastSync()
        {
            var value = _prefStore.GetValue(LAST_SYNC_PREFS, 0L);
            // A stored 0 or a missing key means no sync has been recorded, so null is returned.
            if (value == 0)
            {
                return null;
            }
            else
            {
                return DateTimeOffset.FromUnixTimeMilliseconds(value);
            }
        }

        public async Task TrySyncEvents(Func<bool> canSync)
        {
            try
            {
                // Anonymous users get no network calls and no observable notifications, but the
                // loop still continues.
                if (!_identity.IsSignInAnonymous())
                {
                    _startObs.Notify();

                    // A null canSync counts as false, and the device must also be connected.
                    if (canSync?.Invoke() == true && ConnectionHelper.IsConnected(_context))
                    {
                        var unsyncLocal = _eventStore.GetServerUnsync();
                        // The last-sync time moves only when the push succeeds; the pull below
                        // runs either way.
                        if (await _eventApiGate.PublishEvents(unsyncLocal))
                        {
                            SetLastSync();
                        }

                        var eventsRemote = await _eventApiGate.GetRemoteEvents();
                        HandleRemoteEvents(eventsRemote);
                    }
                    else
                    {
                        // The done observable gets the same arguments as a normal finish in
                        // HandleLocalEvents.
                        _doneObs.Notify(0, false);
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception ends the round; the done observable is notified with 1 instead of
                // 0.
                _analytics.TrackException(e);
                _doneObs.Notify(1, false);
            }

            if (_isFirstRun)
            {
                _isFirstRun = false;
            }
            else
            {
                await Task.Delay(SYNC_DELAY);
            }

            // Each round awaits the next one, so the returned Task never completes.
            await TrySyncEvents(canSync);
        }

        public async Task<bool> TrySyncEventNow(EventDbModel @event)
        {
            // A null event or a missing connection returns false without calling the server.
            if (@event == null || !ConnectionHelper.IsConnected(_context))
            {
                return false;
            }

            // The single event is sent through the same batch publish call as the sync loop.
            return await _eventApiGate.PublishEvents(new List<EventDbModel> { @event });
        }

        public async Task<int> LoadRemoteEvents()
        {
            var eventsRemote = await _eventApiGate.GetRemoteEvents();
            // The count includes remote events that already exist locally.
            var count = eventsRemote.Count();
            if (count > 0)
            {
                // When the server returns nothing, local unhandled events are not replayed and the
                // done observable is not notified.
                HandleRemoteEvents(eventsRemote);
            }

            return count;
        }

        void HandleRemoteEvents(IEnumerable<EventDbModel> events)
        {
            foreach (var item in events)
            {
                // Remote events are deduplicated by EventId, and an existing local row is left
                // unchanged.
                var exist = _eventStore.Get(item.EventId);
                if (exist == null)
                {
                    // The row is flagged as already on the server so the next push does not send
                    // it back.
                    item.IsSyncOnServer = true;
                    _eventStore.Save(item);
                }
            }

            // Local replay runs after every pull, even when no new remote events were saved.
            HandleLocalEvents();
        }

        void HandleLocalEvents()
        {
            var unsyncLocal = _eventStore.GetLocalUnsync();
            if (!unsyncLocal.Any())
            {
                _doneObs.Notify(0, false);
                return;
            }

            var handleType = typeof(IHandleEvent);

            // Each concrete IHandleEvent type is keyed by the first generic argument of its base
            // type. A handler whose base type is not generic makes this throw. Two handlers for
            // the same event type make ToDictionary throw. Either exception ends the round in
            // TrySyncEvents.
            var handlers = GetType().Assembly.GetTypes()
                                        .Where(t => !t.IsInterface && !t.IsAbstract && handleType.IsAssignableFrom(t))
                                        .ToDictionary(h => h.BaseType?.GetGenericArguments()[0], x => x);

            // Creation events replay first: a FirestationCreated and a MemberAdded pulled together
            // run in that order, whatever their order in the store.
            var toBuildFirst = unsyncLocal.Where(x => x.EventType == "FirestationCreated");
            var toBuildSecond = unsyncLocal.Where(x => x.EventType != "FirestationCreated");

            foreach (var item in toBuildFirst)
            {
                HandleEvent(item, handlers);
            }

            foreach (var item in toBuildSecond)
            {
                HandleEvent(item, handlers);
            }

            _doneObs.Notify(0, false);
        }

        void HandleEvent(EventDbModel item, Dictionary<Type, Type> handlers)
        {
            // An event type name that cannot be resolved comes back as typeof(object); such rows
            // are skipped and stay unhandled, so they are retried every round.
            var eventType = _eventStore.GetEventType(item.EventType);
            if (eventType == typeof(object))
            {
                return;
            }

            // Data is used as is when it already is an IEvent. Otherwise its text is deserialized
            // from JSON into the resolved event type.
            var theEvent = (IEvent)Convert.ChangeType(typeof(IEvent).IsAssignableFrom(item.Data.GetType()) ? item.Data : JsonConvert.DeserializeObject(item.Data.ToString(), eventType), eventType);
            // An event without an account id takes the one stored on its row.
            if (theEvent.AccountId == 0 && item.AccountId != 0)
            {
                theEvent.AccountId = item.AccountId;
            }

            // Events that still have no account id, or have no registered handler, are skipped and
            // stay unhandled.
            if (theEvent.AccountId == 0 || !handlers.ContainsKey(eventType))
            {
                return;
            }

            var handlerType = handlers[eventType];
            // The handler is created from the container scope, so its dependencies are injected.
            var handler = (IHandleEvent)_containerScope.GetInstance(handlerType);
            var handled = handler?.Handle(theEvent) ?? false;
            if (handled)
            {
                // Only events whose handler returns true are marked as handled locally; the rest
                // are replayed next round.
                _eventStore.MarkAsLocalSync(item.Id);
            }
        }
    }
}
