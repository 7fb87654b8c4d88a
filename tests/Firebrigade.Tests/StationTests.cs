/*
 * Runs the station app's services against the in-process server that PhoneTest starts, each test
 * on a scope that Device builds from the app's container setup. SignIn stores tokens and the
 * profile id the way the app does, and CreateStation sends the create command and makes the new
 * profile current. Keep saves events as if they had been pulled. Posted waits for background posts
 * and then sends whatever is still unsynced. Tests that act as another device change Phone.DataDir
 * before calling Device, and server state is read through Program.StateOf to check what was
 * posted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Android.Content;
using Android.Runtime;
using Firebrigade.App.Android;
using Firestation.Shared;
using Firestation.Shared.Api;
using Firestation.Shared.Commands;
using Firestation.Shared.Enums;
using Firestation.Shared.Events;
using Firestation.Shared.Extensions;
using Firestation.Shared.Helpers;
using Firestation.Shared.Implementations;
using Firestation.Shared.Interfaces;
using Firestation.Shared.Models;
using Firestation.Shared.Observables;
using Firestation.Shared.Services;
using Firestation.Stub.Server;
using LightInject;
using LorneVex.Core.Mobile.Interfaces;
using LorneVex.Core.Mobile.Models;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Firebrigade.Tests
{
    /// <summary>
    /// The station-side calls (sign-in, station profile, members, event sync, survey) through the app's container against the in-process server, and the rules they rest on.
    /// The server keeps each account's events for the whole run: tests that pull use an account of their own.
    /// </summary>
    public class StationTests : PhoneTest
    {
        /// <summary>
        /// An account the in-process server accepts; each sign-in passes its password.
        /// </summary>
        private const string Owner = "owner@station.test";
        private readonly Scope _station;

        public StationTests()
        {
            // The base constructor has already set a fresh data folder, so each test's scope
            // starts on empty data.
            _station = Device();
        }

        [Fact]
        public async Task SignInLoadsTheUserRefreshesAndSignOutRevokes()
        {
            var auth = _station.GetInstance<AuthApiGate>();
            // A wrong password comes back as the OAuth error code invalid_grant in the result
            // rather than as an exception.
            Assert.Equal("invalid_grant", (await auth.SignIn(Owner, "wrong")).Error);

            // The owner account has user id 1 on the server.
            Assert.Equal(1, await SignIn(_station, Owner, "Owner123!"));
            var refreshed = await auth.RefreshToken();
            Assert.True(refreshed.IsOk);
            Assert.Equal(Owner, refreshed.Data.Email);
            // The reset request reports true for a known account and false for an unknown one; the
            // next line shows that an address with a plus part is known too.
            Assert.Equal((true, false), ((await auth.ForgotPassRequest(Owner)).Data, (await auth.ForgotPassRequest("nobody@station.test")).Data));
            Assert.True((await auth.ForgotPassRequest("jana+alarm@station.test")).Data);

            // Sign-out returns an empty string, and afterwards no user info loads.
            Assert.Equal(string.Empty, await auth.SignOut());
            Assert.Null(await auth.LoadUserInfo());
        }

        [Fact]
        public async Task StationProfileCommandsKeepTheRowNotifyAndTellTheBackend()
        {
            await SignIn(_station, Owner, "Owner123!");
            var updated = new List<FirestationProfile>();
            // Collects every profile the observable reports, so the single update can be counted.
            _station.GetInstance<FirestationProfileUpdatedObservable>().Subscribe("test", updated.Add);

            var created = CreateStation(_station, "Lhota");
            // The rename must keep the row's EntityId and change only its name.
            _station.GetInstance<IBus>().Send(new UpdateFirestationProfileCommand { Id = created.Id, Name = "Lhota u Prahy" });
            await Posted(_station);

            var row = _station.GetInstance<IFirestationProfileStore>().Get(created.Id);
            Assert.Equal((created.EntityId, "Lhota u Prahy"), (row.EntityId, row.Name));
            Assert.Equal(created.EntityId, Assert.Single(updated).EntityId);
            // The server's events for this account, asked with 0 and filtered to this station,
            // must be the creation under the first name and then the update under the new one.
            var state = Program.StateOf(Server);
            var posted = state.EventsOf(state.AccountOf(_station.GetInstance<Identity>().GetUserAccessToken()), 0)
                .Where(e => (string)e["EntityId"] == created.EntityId).Select(e => (string)e["EventType"] + " " + (string)e["Data"]["Name"]);
            Assert.Equal(new[] { "FirestationCreated Lhota", "FirestationUpdated Lhota u Prahy" }, posted);
        }

        [Fact]
        public async Task MemberIsCheckedAddedPairedByItsCodeAndItsAlarmAnswerSeen()
        {
            await SignIn(_station, Owner, "Owner123!");
            var station = CreateStation(_station, "Lhota");
            var members = _station.GetInstance<MemberService>();
            // A malformed address gives -1; known addresses give the server's user id, 3 and 4
            // here.
            Assert.Equal(-1, await members.CheckMemberWithEmail("marek@"));
            var member = new FsMember { UserId = await members.CheckMemberWithEmail("member@station.test"), FirestationProfileId = station.Id, Name = "Marek", Role = "firefighter" };
            Assert.Equal(3, member.UserId);
            Assert.Equal(4, await members.CheckMemberWithEmail("jana+alarm@station.test"));
            Assert.True(members.AddMember(member));
            // The returned code is what the member's phone enters to pair with this station.
            var (code, _) = await members.GetMemberCode(member.Name, member.Role, null, member.UserId);
            await Posted(_station);

            // The member's phone is another device, with its own data folder and scope. The
            // station folder is put back afterwards so that later station calls use it again.
            var stationFolder = Phone.DataDir;
            Phone.DataDir = stationFolder + "-phone";
            var phone = Device();
            // Entering the code returns the phone's access token and profile id, which are stored
            // as a sign-in would store them.
            var (token, profileId) = await phone.GetInstance<FsMemberApiGate>().SetMemberCode(code);
            phone.GetInstance<IPreferenceStore>().SetUserAccessToken(token);
            phone.GetInstance<IPreferenceStore>().SetUserProfileId(profileId);
            // An alarm answer is keyed by the SHA-256 of the alarm text; the station asks later
            // with the same hash.
            var hash = HashHelper.GetSha256Hash("Fire: Lhota 12");
            // Publish posts in the background with the token of the folder set at that moment, so
            // Posted runs before the folder is switched back.
            phone.GetInstance<IBus>().Publish(new MemberStatusChanged(profileId.ToString()) { Status = MemberResponseStatus.Ok, Hash = hash });
            await Posted(phone);
            Phone.DataDir = stationFolder;

            Assert.Equal("Marek", (await _station.GetInstance<FsMemberApiGate>().GetMemberStatus(station.EntityId, profileId)).FirstName);
            // Exactly one answer exists for that hash, from profile 3 with status Ok.
            var alert = Assert.Single(await members.GetMembersAlertStatus(hash, station.EntityId));
            Assert.Equal((3L, MemberResponseStatus.Ok), (alert.UserProfileId, alert.Status));

            var deleted = new List<string>();
            _station.GetInstance<MemberDeletedObservable>().Subscribe("test", deleted.Add);
            // Deleting reports the member's EntityId to subscribers once and removes the member
            // row.
            _station.GetInstance<IBus>().Send(new DeleteMemberCommand(member.EntityId));
            Assert.Equal(new[] { member.EntityId }, deleted);
            Assert.Empty(_station.GetInstance<IFsMembersStore>().GetFirestationMembers(station.Id));
            await Posted(_station);
        }

        [Fact]
        public async Task ASecondDeviceOfTheAccountPullsTheStationAndItsMembers()
        {
            // Uses its own account, because the server keeps events for the whole run and a pull
            // would otherwise see other tests' events.
            var userId = await SignIn(_station, "chief@station.test", "Chief123!");
            var station = CreateStation(_station, "Lhota");
            var member = new FsMember { UserId = 3, FirestationProfileId = station.Id, Name = "Marek", Role = "firefighter" };
            _station.GetInstance<MemberService>().AddMember(member);
            // The confirmation is published with an immediate sync, which must report true.
            var confirmed = new MemberConfirmed(member.EntityId, userId) { IsConfirmed = true };
            Assert.True(await _station.GetInstance<IBus>().PublishWithImmediateSync(confirmed, _station.GetInstance<SyncManager>(), _station.GetInstance<IEventStore>()));
            // A later change of the confirmed member keeps the confirmation.
            member.Name = "Marek Member";
            _station.GetInstance<IFsMembersStore>().Set(member);
            await Posted(_station);

            // A second data folder acts as another device of the same account.
            Phone.DataDir += "-second";
            var second = Device();
            await SignIn(second, "chief@station.test", "Chief123!");
            var done = new List<int>();
            second.GetInstance<EventSyncDoneObservable>().Subscribe("test", done.Add);
            // The station, the member and its confirmation already make three events.
            Assert.True(await second.GetInstance<SyncManager>().LoadRemoteEvents() >= 3);
            await Posted(second);

            var pulled = second.GetInstance<IFirestationProfileStore>().GetByEntityId(station.EntityId);
            var pulledMember = Assert.Single(second.GetInstance<IFsMembersStore>().GetFirestationMembers(pulled.Id));
            Assert.Equal(("Lhota", "Marek Member", true), (pulled.Name, pulledMember.Name, pulledMember.IsConfirmed));
            // The sync-done observable fired exactly once, with 0.
            Assert.Equal(new[] { 0 }, done);
        }

        [Fact]
        public async Task SurveyIsTheStationsBodyAndEmptyForAnUnknownStationOrNoToken()
        {
            await SignIn(_station, Owner, "Owner123!");
            var station = CreateStation(_station, "Lhota");
            await Posted(_station);
            var firestations = _station.GetInstance<FirestationApiGate>();

            var survey = JObject.Parse(await firestations.Survey(station.EntityId));
            Assert.Equal((station.EntityId, "Lhota"), ((string)survey["FirestationId"], (string)survey["Name"]));
            Assert.Equal(string.Empty, await firestations.Survey("unknown"));
            _station.GetInstance<IPreferenceStore>().ClearValues(PreferenceStore.PREFS_USER_ACCESS_TOKEN);
            Assert.Equal(string.Empty, await firestations.Survey(station.EntityId));
        }

        [Fact]
        public async Task APassAppliesFirestationCreatedFirstAndLeavesAnEventWithNoAccount()
        {
            var events = _station.GetInstance<IEventStore>();
            var stationId = Guid.NewGuid().ToString();
            // Kept before anyone signed in, so neither the event nor its row names an account.
            var noAccount = Keep(events, new FirestationCreated(Guid.NewGuid().ToString(), 0), 1);
            var userId = await SignIn(_station, "member@station.test", "Member123!");
            // Timestamps set the order: the update at 2 comes before the creation at 3, yet the
            // profile ends up with the update's name, so the pass applies the creation first.
            Keep(events, new FirestationUpdated(stationId, userId) { Name = "Renamed" }, 2);
            Keep(events, new FirestationCreated(stationId, userId) { Name = "First" }, 3);
            // An update for a station that is never created has nothing to apply to.
            var unknownStation = Keep(events, new FirestationUpdated(Guid.NewGuid().ToString(), userId) { Name = "Not here yet" }, 4);
            // The pass over local events runs when the server sends at least one event.
            _station.GetInstance<IBus>().Publish(new MemberStatusChanged("3", userId));
            await Posted(_station);

            // A pull that brings at least one event runs the pass over the locally kept events.
            Assert.True(await _station.GetInstance<SyncManager>().LoadRemoteEvents() > 0);
            await Posted(_station);

            Assert.Equal("Renamed", _station.GetInstance<IFirestationProfileStore>().GetByEntityId(stationId).Name);
            // Both events that could not be applied remain in the local unsynced list, and the one
            // without an account created no profile.
            Assert.Contains(noAccount.EventId, events.GetLocalUnsync().Select(e => e.EventId));
            Assert.Contains(unknownStation.EventId, events.GetLocalUnsync().Select(e => e.EventId));
            Assert.Null(_station.GetInstance<IFirestationProfileStore>().GetByEntityId(noAccount.EntityId));
        }

        [Fact]
        public void GetByRolesFindsEachRoleInsideTheMembersRoleText()
        {
            // Set to 1 to match the FirestationProfileId of the rows inserted next.
            _station.GetInstance<Identity>().CurrentFirestationId = 1;
            using (var db = _station.GetInstance<SQLiteHelper>().GetDB())
            {
                db.Insert(new FsMember { Id = 1, FirestationProfileId = 1, Name = "Marek", Role = "firefighter driver" });
                db.Insert(new FsMember { Id = 2, FirestationProfileId = 1, Name = "Jana", Role = "manager" });
            }
            var members = _station.GetInstance<MemberService>();

            // Asks for every role the service offers; each key is a role, and its value is the
            // members whose role text contains it.
            var byRoles = members.GetByRoles(members.GetAviableRoles().Select(role => role.Value).ToArray());

            // One member is listed under two roles when its role text holds both, and roles nobody
            // holds still appear, with no names, in the order they were asked.
            Assert.Equal(new[] { "member:", "firefighter:Marek", "driver:Marek", "manager:Jana", "capitan:" },
                byRoles.Select(role => role.Key + ":" + string.Join(",", role.Value.Select(m => m.Name))));
        }

        private static Scope Device()
        {
            // Each call builds a new container and scope; callers that want another device change
            // Phone.DataDir before calling it.
            return new AndroidContainerSetup(new Context()).CreateContainer().BeginScope();
        }

        /// <summary>Signs in as the station app does: tokens and e-mail under Identity's keys, the user id from LoadUserInfo.</summary>
        private static async Task<long> SignIn(Scope device, string email, string password)
        {
            var auth = device.GetInstance<AuthApiGate>();
            // Callers pass valid credentials; signIn.Data is read directly.
            var signIn = await auth.SignIn(email, password);
            device.GetInstance<IPreferenceStore>().SetValues(new Dictionary<string, object>
            {
                { PreferenceStore.PREFS_USER_ACCESS_TOKEN, signIn.Data.AccessToken },
                { Identity.PREFS_USER_REFRESH_TOKEN, signIn.Data.RefreshToken },
                { Identity.PREFS_LAST_EMAIL, signIn.Data.Email }
            });
            // Called after the tokens are stored, so it runs with this account's token.
            var userId = (await auth.LoadUserInfo()).UserId;
            device.GetInstance<IPreferenceStore>().SetUserProfileId(userId);
            return userId;
        }

        private static FirestationProfile CreateStation(Scope device, string name)
        {
            FirestationProfile created = null;
            // created is read right after Send, so this relies on the observable firing during
            // Send; its Id and EntityId become the current station for later calls.
            device.GetInstance<FirestationProfileCreatedObservable>().Subscribe("test", p => created = p);
            device.GetInstance<IBus>().Send(new CreateFirestationProfileCommand { Name = name });
            device.GetInstance<Identity>().CurrentFirestationId = created.Id;
            device.GetInstance<Identity>().CurrentFirestationServerId = created.EntityId;
            return created;
        }

        /// <summary>An event kept as pulled from the server: on the server, not yet applied here.</summary>
        private static EventDbModel Keep(IEventStore events, Event @event, long timestamp)
        {
            // IsSyncOnServer is true, as for a pulled event, and the given timestamp places it
            // among the others in the pass.
            var model = new EventDbModel { EventId = @event.EventId, EventType = @event.EventType, EntityId = @event.EntityId, EntityType = @event.EntityType, Timestamp = timestamp, Data = @event, Metadata = new Metadata(), IsSyncOnServer = true };
            events.Save(model);
            return model;
        }

        /// <summary>
        /// Bus.Publish posts in the background with the token of the data folder set then:
        /// wait a second for the posts, then send what is unmarked (the server keeps each once).
        /// </summary>
        private static async Task Posted(Scope device)
        {
            var events = device.GetInstance<IEventStore>();
            // Polls up to 10 times at 100 ms, about one second in all, and stops early once
            // nothing is left unsynced.
            for (var i = 0; i < 10 && events.GetServerUnsync().Any(); i++)
                await Task.Delay(100);
            // Whatever the background posts left unmarked is sent now, one event at a time.
            foreach (var unsent in events.GetServerUnsync())
                await device.GetInstance<SyncManager>().TrySyncEventNow(unsent);
        }
    }
}
