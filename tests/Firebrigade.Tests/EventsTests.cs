/*
 * Checks events against the stub server, whose shared State lets tests read what was posted and
 * switch its time endpoint down or skew it. Pair turns a station-issued code into a token and
 * profile id, stores them in preferences and returns the server's account for that token. One test
 * checks that a contact, an alarm and an answer are posted in order and that the locally kept ones
 * are marked sent. Another checks that an unpaired phone's event is refused with a notification of
 * unauthorized access. A third checks that publishing waits for the server time and shifts
 * timestamps by its offset.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Firestation.Shared.Api;
using Firestation.Shared.Events;
using Firestation.Shared.Extensions;
using Firestation.Stub.Server;
using LightInject;
using LorneVex.Core.Mobile.Interfaces;
using LorneVex.Core.Mobile.Models;
using LorneVex.Core.Mobile.Observables;
using Xunit;

namespace Firebrigade.Tests
{
    /// <summary>Published events are kept in the events table and reach the backend.</summary>
    public class EventsTests : PhoneHostTest
    {
        /// <summary>
        /// One State object serves the whole class, so tests that change TimeDown or TimeSkewMs
        /// must reset them.
        /// </summary>
        private static readonly State ServerState = Program.StateOf(Server);

        [Fact]
        public void ContactAlarmAndAnswerAreKeptAndReachTheServerUnderThePhonesAccount()
        {
            Host.Start();
            // Pairing happens before any action, so the events that follow are posted under this
            // account.
            var account = Pair();

            Run("tap tabPhones", "tap bAddContact", "type etPhone +420777111222", "tap bAdd",
                "sms +420777111222 Fire at the mill", "tap bYes");

            // Posting runs in the background, so the test waits until at least three events have
            // arrived.
            StationsTests.Until(Host, () => ServerState.EventsOf(account, 0).Count >= 3);
            var posted = ServerState.EventsOf(account, 0);
            Assert.Equal(new[] { "ContactCreated", "AlarmAppeared", "MemberStatusChanged" }, posted.Select(e => (string)e["EventType"]));
            // Kept locally and marked sent, all but AlarmAppeared (by design only posted).
            var store = AppScope.GetInstance<IEventStore>();
            Assert.True(StationsTests.Until(Host, () => !store.GetServerUnsync().Any()));
            // Each posted EventId is looked up in the local store. This yields null for an event
            // the phone keeps no copy of.
            Assert.Equal(new[] { "ContactCreated", null, "MemberStatusChanged" }, posted.Select(e => store.Get((string)e["EventId"])?.EventType));
        }

        [Fact]
        public void AnUnpairedPhonesEventGets401WhichNotifiesAccountUnauthorized()
        {
            Host.Start();
            var notified = new ManualResetEventSlim();
            // The subscription is made before the contact is added, so a notification raised
            // during the first post is not missed.
            AppScope.GetInstance<AccountUnauthorizedObservable>().Subscribe("test", _ => notified.Set());

            Run("tap tabPhones", "tap bAddContact", "type etPhone +420777111222", "tap bAdd");

            Assert.True(notified.Wait(TimeSpan.FromSeconds(10)));
            // After the refusal, the ContactCreated event stays in the unsynced list.
            Assert.Equal("ContactCreated", AppScope.GetInstance<IEventStore>().GetServerUnsync().Single().EventType);
        }

        [Fact]
        public async Task EventsWaitForTheServerTimeAndCarryItsOffset()
        {
            Host.Start();
            var account = Pair();
            var store = AppScope.GetInstance<IEventStore>();
            var gate = AppScope.GetInstance<EventApiGate>();
            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // The event is saved straight into the store, so the gate can publish it without any
            // UI steps.
            store.Save(new EventDbModel { EventId = Guid.NewGuid().ToString(), EventType = "ContactCreated", EntityType = "contact",
                Timestamp = now, Data = new ContactCreated(0) { Phone = "+420777111222" }, IsSyncLocaly = true });

            // The offset is measured once per process and kept in a static; clearing it makes
            // this test measure anew whatever ran before it.
            var delta = typeof(EventApiGate).GetField("_serverTimeDelta", BindingFlags.NonPublic | BindingFlags.Static);
            try
            {
                delta.SetValue(null, null);
                // While the time endpoint is down, publishing returns false, the event stays
                // unsynced and nothing reaches the server.
                ServerState.TimeDown = true;
                Assert.False(await gate.PublishEvents(store.GetServerUnsync()));
                Assert.Single(store.GetServerUnsync());
                Assert.Empty(ServerState.EventsOf(account, 0));

                ServerState.TimeDown = false;
                // With the server clock one hour ahead, the posted timestamp is the local time
                // plus 3,600,000 ms, within 2,000 ms either way. For example, a local time of
                // 1,000,000 is sent as about 4,600,000.
                ServerState.TimeSkewMs = 3_600_000;
                Assert.True(await gate.PublishEvents(store.GetServerUnsync()));
                Assert.Empty(store.GetServerUnsync());
                var sent = (long)ServerState.EventsOf(account, 0).Single()["Timestamp"];
                Assert.InRange(sent - now, 3_600_000 - 2_000, 3_600_000 + 2_000);
            }
            finally
            {
                // Resetting the shared server state and the static offset keeps this test's
                // changes from reaching the tests that follow.
                ServerState.TimeDown = false;
                ServerState.TimeSkewMs = 0;
                delta.SetValue(null, null);
            }
        }

        /// <summary>Pairs the phone as FirestationFragment does with a code the station issued;
        /// returns the server's account of the phone.</summary>
        private Account Pair()
        {
            // The call is waited on synchronously. The returned token and profile id are written
            // to preferences the same way the app stores them.
            var (token, profileId) = AppScope.GetInstance<FsMemberApiGate>().SetMemberCode(StationsTests.IssueCode(ServerUrl, "Lhota")).Result;
            var prefs = AppScope.GetInstance<IPreferenceStore>();
            prefs.SetUserAccessToken(token);
            prefs.SetUserProfileId(profileId);
            return ServerState.AccountOf(token);
        }
    }
}
