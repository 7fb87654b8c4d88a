// One short run of the shared code's station-side calls (sign-in, station profile, members, event sync, survey), as the station app would make them, against stubs/Server.
using System;
using System.Collections.Generic;
using System.IO;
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
using Firestation.Shared.Models.Logic;
using Firestation.Shared.Observables;
using Firestation.Shared.Services;
using LightInject;
using LorneVex.Core.Mobile.Interfaces;

namespace Firestation.Example.Station
{
    /// <summary>
    /// Arguments: [server address] [station folder] [second device folder] [paired phone folder]. The address
    /// defaults to FIRESTATION_API_URL, else http://127.0.0.1:5080; the data folders to new ones in the temp folder.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// The same account signs in on the station and on the second device. If the server rejects
        /// it, SignIn throws, user stays null and every later step is skipped.
        /// </summary>
        private const string Email = "owner@station.test";
        private const string Password = "Owner123!";
        /// <summary>
        /// The text itself is never sent. Its SHA-256 hash is the key under which the paired
        /// phone's answer is stored and under which GetMembersAlertStatus finds it.
        /// </summary>
        private const string AlarmText = "Fire: Lhota 12, barn";

        public static async Task Main(string[] args)
        {
            var server = args.ElementAtOrDefault(0) ?? Environment.GetEnvironmentVariable("FIRESTATION_API_URL") ?? "http://127.0.0.1:5080";
            // Api reads both settings once, so they are set before anything touches it.
            Environment.SetEnvironmentVariable("FIRESTATION_API_URL", server);
            // The auth host defaults to the same address, so one server answers both API and
            // sign-in calls.
            Environment.SetEnvironmentVariable("FIRESTATION_AUTH_URL", Environment.GetEnvironmentVariable("FIRESTATION_AUTH_URL") ?? server);
            // A new GUID folder for each run (format "N": 32 hex digits, no hyphens), so runs
            // without folder arguments start from empty data.
            var run = Path.Combine(Path.GetTempPath(), "firestation-station", Guid.NewGuid().ToString("N"));
            var stationFolder = args.ElementAtOrDefault(1) ?? Path.Combine(run, "station");
            var secondFolder = args.ElementAtOrDefault(2) ?? Path.Combine(run, "second");
            var pairedFolder = args.ElementAtOrDefault(3) ?? Path.Combine(run, "paired");
            // Phone is configured before the first Device call, because each container is built
            // against it. Its printed lines are indented one level deeper than Print's.
            Phone.AppAssembly = typeof(Firebrigade.App.Android.App).Assembly;
            Phone.AppDir = AppContext.BaseDirectory;
            Phone.Print = line => Console.WriteLine("      [stand-in] " + line);

            // The station scope is used for the whole run. Later Device calls move Phone.DataDir
            // to other folders, so it is set back to stationFolder before station calls that read
            // preferences.
            var station = Device(stationFolder);
            var auth = station.GetInstance<AuthApiGate>();
            var bus = station.GetInstance<IBus>();
            var members = station.GetInstance<MemberService>();
            // Each of these stays null until its step succeeds. Later steps pass them as their
            // ready flag, so one failure skips only the steps that depend on it.
            UserModel user = null;
            FirestationProfile profile = null;
            FsMember member = null;

            await Step($"Sign-in (AuthApiGate), server {server}, station folder {stationFolder}", true, async () =>
            {
                // A wrong password comes back as an ApiResult with Error set, not as an exception.
                Print($"SignIn with a wrong password: error \"{(await auth.SignIn(Email, "wrong password")).Error}\"");
                var (signIn, signedIn) = await SignIn(station);
                user = signedIn;
                Print($"SignIn {Email}: ok {signIn.IsOk}; LoadUserInfo: id {user.UserId}, {user.FirstName} {user.LastName}, roles {string.Join(" ", user.Roles)}");
                // The refreshed tokens are stored at once, since later calls read the access token
                // from the preference store.
                var refreshed = await auth.RefreshToken();
                Keep(station, refreshed.Data);
                Print($"RefreshToken: ok {refreshed.IsOk}, new token {refreshed.Data.AccessToken != signIn.Data.AccessToken}");
                Print($"ForgotPassRequest {Email}: {(await auth.ForgotPassRequest(Email)).Data}, unknown e-mail: {(await auth.ForgotPassRequest("nobody@station.test")).Data}");
            });

            await Step("Station profile (commands through the Bus)", user != null, async () =>
            {
                // Subscribed before the command is sent, because profile is set only by this
                // callback.
                station.GetInstance<FirestationProfileCreatedObservable>().Subscribe("example", p => { profile = p; Print($"FirestationProfileCreatedObservable: row {p.Id}, entity {p.EntityId}"); });
                station.GetInstance<FirestationProfileUpdatedObservable>().Subscribe("example", p => Print($"FirestationProfileUpdatedObservable: entity {p.EntityId}"));
                // profile is read right after Send returns. If the handler and observable have not
                // run by then, the next line throws and Step ends this step.
                bus.Send(new CreateFirestationProfileCommand { Name = "Hasici Lhota", Address = "Lhota 1", SurveyRadius = 5 });
                // The station app works on the station it has just created.
                station.GetInstance<Identity>().CurrentFirestationId = profile.Id;
                station.GetInstance<Identity>().CurrentFirestationServerId = profile.EntityId;
                // The update addresses the local row id. The server id was copied into Identity
                // just before.
                bus.Send(new UpdateFirestationProfileCommand { Id = profile.Id, Name = "Hasici Lhota u Prahy", Address = "Lhota 1", SurveyRadius = 8 });
                var row = station.GetInstance<IFirestationProfileStore>().Get(profile.Id);
                Print($"fs_profiles row {row.Id}: entity {row.EntityId}, \"{row.Name}\", survey radius {row.SurveyRadius}, account {row.AccountId}");
                // Both profile events are posted in the background, so the table is printed only
                // after Posted has waited for them.
                await Posted(station);
                Print("events table: " + EventsTable(station));
            });

            await Step("Members (MemberService, FsMemberApiGate)", profile != null, async () =>
            {
                // The expiry is Unix milliseconds, printed as local HH:mm.
                var (phoneCode, phoneCodeExpiry) = await members.GetMemberCode("Phone", MemberService.ROLE_FIREFIGHTER);
                Print($"GetMemberCode for the phone to pair with: {phoneCode}, until {DateTimeOffset.FromUnixTimeMilliseconds(phoneCodeExpiry).ToLocalTime():HH:mm}");
                // The known address yields the user id that is stored on member. The malformed
                // address's answer is only printed.
                var userId = await members.CheckMemberWithEmail("member@station.test");
                Print($"CheckMemberWithEmail \"marek@\": {await members.CheckMemberWithEmail("marek@")}, member@station.test: {userId}");
                member = new FsMember { UserId = userId, FirestationProfileId = profile.Id, Name = "Marek Member", Role = "firefighter driver", Phone = "+420600000003" };
                var helper = new FsMember { FirestationProfileId = profile.Id, Name = "Jana Helper", Role = MemberService.ROLE_MEMBER };
                Print($"AddMember {member.Name} ({member.Role}): {members.AddMember(member)}, {helper.Name} ({helper.Role}): {members.AddMember(helper)}");
                // Every value from GetAviableRoles is passed in, and the result lists members
                // under each role key.
                var byRoles = members.GetByRoles(members.GetAviableRoles().Select(role => role.Value).ToArray());
                Print("GetByRoles of GetAviableRoles: " + string.Join("; ", byRoles.Select(role => role.Key + ": " + string.Join(", ", role.Value.Select(m => m.Name)))));
                // A second code, this time bound to Marek's phone and user id. The paired phone
                // redeems this one.
                var (memberCode, _) = await members.GetMemberCode(member.Name, MemberService.ROLE_FIREFIGHTER, member.Phone, userId);
                await Posted(station);

                // The member's phone as the phone app works (FirestationFragment, AlertActivity): paired by the code, it answers Yes.
                var paired = Device(pairedFolder);
                // The paired device is a separate scope on its own folder. It stores the redeemed
                // token and profile id but no refresh token, so Identity treats it as signed in
                // anonymously.
                var (token, profileId) = await paired.GetInstance<FsMemberApiGate>().SetMemberCode(memberCode);
                paired.GetInstance<IPreferenceStore>().SetUserAccessToken(token);
                paired.GetInstance<IPreferenceStore>().SetUserProfileId(profileId);
                var hash = HashHelper.GetSha256Hash(AlarmText);
                // The status is published on the paired phone's bus with the profile id as entity.
                // Posted then makes sure it reaches the server before the station asks for it.
                paired.GetInstance<IBus>().Publish(new MemberStatusChanged(profileId.ToString()) { Status = MemberResponseStatus.Ok, GpsLat = 50.08, GpsLng = 14.42, Hash = hash });
                await Posted(paired);
                Print($"paired phone ({pairedFolder}): SetMemberCode {memberCode} gave profile {profileId}, it answered Yes to \"{AlarmText}\"");

                // Device left Phone.DataDir on the paired folder. It is moved back so the
                // station's calls use the station's preferences.
                Phone.DataDir = stationFolder;
                var status = await station.GetInstance<FsMemberApiGate>().GetMemberStatus(profile.EntityId, profileId);
                Print($"GetMemberStatus {profileId}: {status.FirstName} {status.LastName} {status.Phone}");
                // Looks up the answers stored under the same hash the paired phone sent.
                foreach (var alert in await members.GetMembersAlertStatus(hash, profile.EntityId))
                    Print($"GetMembersAlertStatus: {alert.Name} {alert.Status} at {alert.GpsLat}, {alert.GpsLng}");
                station.GetInstance<MemberDeletedObservable>().Subscribe("example", entityId => Print("MemberDeletedObservable: " + entityId));
                // The observable subscribed just above prints the deleted entity id. The member
                // list is then read straight from the local store.
                bus.Send(new DeleteMemberCommand(helper.EntityId));
                Print($"DeleteMemberCommand {helper.Name}, members left: " + string.Join(", ", station.GetInstance<IFsMembersStore>().GetFirestationMembers(profile.Id).Select(m => m.Name)));
                await Posted(station);
            });

            await Step("Event sync (SyncManager)", member != null, async () =>
            {
                var sync = station.GetInstance<SyncManager>();
                var events = station.GetInstance<IEventStore>();
                // The confirmation carries the station user's id. PublishWithImmediateSync
                // publishes it and tries to send it at once through SyncManager.
                var confirmed = new MemberConfirmed(member.EntityId, user.UserId) { IsConfirmed = true };
                Print($"PublishWithImmediateSync MemberConfirmed {member.Name}: {await bus.PublishWithImmediateSync(confirmed, sync, events)}");
                // The stored event is read back by its id and sent a second time, so the printed
                // result shows how the server answers a duplicate.
                Print($"TrySyncEventNow of that event again (the server keeps it once): {await sync.TrySyncEventNow(events.Get(confirmed.EventId))}");
                await Posted(station);

                var second = Device(secondFolder);
                // The second device signs in with the same account. LoadRemoteEvents then fills
                // its empty stores from the server's events, which the loop below prints.
                await SignIn(second);
                second.GetInstance<EventSyncDoneObservable>().Subscribe("example", code => Print("EventSyncDoneObservable: " + code));
                Print($"second device ({secondFolder}) signed in, LoadRemoteEvents: {await second.GetInstance<SyncManager>().LoadRemoteEvents()} events");
                foreach (var p in second.GetInstance<IFirestationProfileStore>().GetMyProfiles())
                    Print($"station \"{p.Name}\" ({p.EntityId}), members: " + string.Join(", ", second.GetInstance<IFsMembersStore>().GetFirestationMembers(p.Id).Select(m => $"{m.Name} (confirmed {m.IsConfirmed})")));
                second.GetInstance<EventSyncStartObservable>().Subscribe("example", _ => Print("EventSyncStartObservable"));
                // The app's own loop: a pass at once, a second one, then one every 30 s (the example ends first).
                _ = second.GetInstance<SyncManager>().TrySyncEvents(() => true);
                await Task.Delay(1000);
                await Posted(second);
                Print("events table: " + EventsTable(second));
            });

            await Step("Survey (FirestationApiGate), then sign-out", profile != null, async () =>
            {
                Phone.DataDir = stationFolder;
                var firestations = station.GetInstance<FirestationApiGate>();
                // Survey reads the station's token through preferences, so DataDir is set to the
                // station folder first.
                Print("Survey: " + await firestations.Survey(profile.EntityId));
                Print($"Survey of an unknown station: \"{await firestations.Survey("unknown")}\"");
                // The calls run left to right: SignOut first, then LoadUserInfo and Survey,
                // showing what each gives without a session.
                Print($"SignOut: \"{await auth.SignOut()}\" (empty: done); then LoadUserInfo is null: {await auth.LoadUserInfo() == null}, Survey: \"{await firestations.Survey(profile.EntityId)}\"");
                // Removes the tokens locally too, so the station folder holds no tokens after the
                // run.
                station.GetInstance<IPreferenceStore>().ClearValues(PreferenceStore.PREFS_USER_ACCESS_TOKEN, Identity.PREFS_USER_REFRESH_TOKEN);
            });
        }

        /// <summary>Runs a step unless an earlier one stopped before making what it needs; a fault is printed with its line.</summary>
        private static async Task Step(string title, bool ready, Func<Task> step)
        {
            Console.WriteLine(title);
            try
            {
                // A step whose prerequisite is missing only prints a line. Any exception is
                // caught, so the run continues with the next step.
                if (ready)
                    await step();
                else
                    Print("skipped: an earlier step stopped");
            }
            catch (Exception exception)
            {
                // Only the first stack-trace line is printed. A null StackTrace prints an empty
                // line.
                Print($"stopped by {exception.GetType().Name}: {exception.Message}\n    {exception.StackTrace?.Split('\n')[0].Trim()}");
            }
        }

        private static void Print(string line)
        {
            Console.WriteLine("  " + line);
        }

        /// <summary>The app's container on the stand-in Context; preferences follow Phone.DataDir, so a device's calls run while its folder is set.</summary>
        private static Scope Device(string dataFolder)
        {
            // DataDir is set before the container is built and stays set after Device returns, so
            // the last Device call decides which folder preferences go to.
            Phone.DataDir = dataFolder;
            // Each device builds its own container, so per-container observables are never shared
            // between devices.
            return new AndroidContainerSetup(new Context()).CreateContainer().BeginScope();
        }

        /// <summary>As the station app: tokens and e-mail kept under Identity's keys, LoadUserInfo's id as user_profile_id.</summary>
        private static async Task<(ApiResult<AuthData> signIn, UserModel user)> SignIn(Scope device)
        {
            var auth = device.GetInstance<AuthApiGate>();
            var signIn = await auth.SignIn(Email, Password);
            // Throwing ends the calling step through Step's catch.
            if (!signIn.IsOk)
                throw new InvalidOperationException("SignIn " + Email + ": " + signIn.Error);
            Keep(device, signIn.Data);
            var user = await auth.LoadUserInfo();
            // The id from LoadUserInfo is stored as user_profile_id, which Identity.GetUserId
            // reads.
            device.GetInstance<IPreferenceStore>().SetUserProfileId(user.UserId);
            return (signIn, user);
        }

        private static void Keep(Scope device, AuthData auth)
        {
            // All three values are written under the keys Identity reads. A non-empty refresh
            // token therefore makes IsSignInAnonymous false.
            device.GetInstance<IPreferenceStore>().SetValues(new Dictionary<string, object>
            {
                { PreferenceStore.PREFS_USER_ACCESS_TOKEN, auth.AccessToken },
                { Identity.PREFS_USER_REFRESH_TOKEN, auth.RefreshToken },
                { Identity.PREFS_LAST_EMAIL, auth.Email }
            });
        }

        /// <summary>
        /// Bus.Publish posts in the background with the token of the folder set then, and can mark an event sent before
        /// keeping it (unmarked then): wait a second for the posts, then send what is left (the server keeps each once).
        /// </summary>
        private static async Task Posted(Scope device)
        {
            var events = device.GetInstance<IEventStore>();
            // Polls at most ten times, 100 ms apart, then sends whatever is still unsent directly.
            // For example, if the last post lands at 250 ms, the check after the third wait finds
            // nothing and no direct send is needed.
            for (var i = 0; i < 10 && events.GetServerUnsync().Any(); i++)
                await Task.Delay(100);
            foreach (var unsent in events.GetServerUnsync())
                await device.GetInstance<SyncManager>().TrySyncEventNow(unsent);
        }

        private static string EventsTable(Scope device)
        {
            var rows = new List<string>();
            // Ordered by id, so events print in the order they were saved.
            var cursor = device.GetInstance<SQLiteHelper>().ReadableDatabase.Query("events", new[] { "event_type", "is_sync_on_server" }, null, null, null, null, "id");
            for (cursor.MoveToFirst(); !cursor.IsAfterLast; cursor.MoveToNext())
                rows.Add(cursor.GetString(0) + (cursor.GetInt(1) == 1 ? " (on the server)" : " (not sent)"));
            cursor.Close();
            return string.Join(", ", rows);
        }
    }
}
