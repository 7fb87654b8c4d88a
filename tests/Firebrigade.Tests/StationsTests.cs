/*
 * Drives the phone app's paired-stations screen through text commands against an in-process
 * server, then checks both the rendered screen and the server's own state. IssueCode acts as a
 * station: it gets a bearer token with the password grant, posts a creation event for a new
 * station and asks for a member code. The phone's main thread runs only while Until calls Settle,
 * so screen changes driven by HTTP results appear only inside those waits. The expiry test starts
 * a second server with a one-second code lifetime and leaves the run's server alone.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Android.Runtime;
using Firestation.Shared.Api;
using Firestation.Shared.Extensions;
using Firestation.Stub.Server;
using LightInject;
using LorneVex.Core.Mobile.Interfaces;
using Xunit;

namespace Firebrigade.Tests
{
    /// <summary>The paired stations screen against the in-process backend replacement.</summary>
    public class StationsTests : PhoneHostTest
    {
        [Fact]
        public void PairingListsStationsOfflineShowsTheCacheAndUnpairingDropsThePairing()
        {
            // Both codes are issued before the app starts, each for a freshly created station, so
            // pairing them adds two distinct stations.
            string lhota = IssueCode(ServerUrl, "Lhota"), ves = IssueCode(ServerUrl, "Horni Ves");
            Host.Start();

            Run("stations", "tap bPairConfirm");
            Assert.Contains("tilPairCode TextInputLayout error \"This field is required\"", Screen());
            Run("type etPairCode WRONG1", "tap bPairConfirm");
            // The wrong code is rejected only after a server round trip, so the check waits with
            // Until; the empty-field error above is shown without one.
            Assert.True(Until(Host, () => Screen().Contains("error \"Invalid pairing code\"")));

            Run($"type etPairCode {lhota}", "tap bPairConfirm");
            Assert.True(Until(Host, () => Screen().Contains("tvItemName TextView \"Lhota\"")));
            Run($"type etPairCode {ves}", "tap bPairConfirm");
            Assert.True(Until(Host, () => Screen().Contains("tvItemName TextView \"Horni Ves\"")));
            var state = Program.StateOf(Server);
            var account = state.AccountOf(AppScope.GetInstance<IPreferenceStore>().GetUserAccessToken());
            // The account is found by the access token the app stored when it signed in. The names
            // are sorted so the check does not depend on the map's order.
            Assert.Equal(new[] { "Horni Ves", "Lhota" }, state.PairedStations(account).Values.OrderBy(n => n));

            // A fresh start offline: the list comes from the cache, and unpairing needs the network.
            Phone.Reset();
            Host.Start();
            // Going offline before opening the screen means the rows shown can only come from what
            // the first start cached.
            Run("offline on", "stations");
            Assert.Contains("tvItemName TextView \"Lhota\"", Screen());
            Assert.Contains("tvItemName TextView \"Horni Ves\"", Screen());
            // With no network the delete tap only raises a toast; the next line checks that no
            // confirmation dialog opened.
            Assert.Contains("[toast] No internet connection", Run("tap ibDelete 1"));
            Assert.DoesNotContain("-- dialog", Screen());

            // Index 1 is the Lhota row here, as the next checks show: after this unpair Lhota is
            // gone and Horni Ves stays.
            Run("offline off", "tap ibDelete 1");
            Assert.Contains("-- dialog \"Unpair this fire station?\"", Screen());
            Run("dialog yes");
            Assert.True(Until(Host, () => !Screen().Contains("\"Lhota\"")));
            Assert.Contains("tvItemName TextView \"Horni Ves\"", Screen());
            // The same state object is still valid because only the phone was reset, while the
            // server kept running.
            Assert.Equal(new[] { "Horni Ves" }, state.PairedStations(account).Values);

            // The last one unpaired: its row goes and the empty-list label shows.
            Run("tap ibDelete 1", "dialog yes");
            Assert.True(Until(Host, () => !Screen().Contains("\"Horni Ves\"")));
            Assert.Contains("tvNoPairedStations TextView", Screen());
        }

        [Fact]
        public async Task ACodeUsedTwiceOrExpiredFails()
        {
            Host.Start();
            var gate = AppScope.GetInstance<FsMemberApiGate>();
            var code = IssueCode(ServerUrl, "Lhota");
            Assert.NotEmpty((await gate.SetMemberCode(code)).code);
            // A second use of the same code yields an empty code and zero rather than an
            // exception.
            Assert.Equal((string.Empty, 0L), await gate.SetMemberCode(code));

            // The phone's gates talk to the run's server; the expiry is shown on a second one.
            var shortLived = Program.Start("http://127.0.0.1:0", "--CodeLifetimeSeconds=1");
            try
            {
                var url = Program.BaseAddress(shortLived);
                code = IssueCode(url, "Lhota");
                // Waiting 1.2 s gives a margin over the one-second lifetime.
                await Task.Delay(1200);
                using (var http = new HttpClient())
                {
                    // The code is posted directly because the phone's gates are bound to the run's
                    // server, not this one.
                    var response = await http.PostAsync(url + "member/code", Json("{\"code\":\"" + code + "\"}"));
                    Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
                    Assert.Contains("expired_code", await response.Content.ReadAsStringAsync());
                }
            }
            finally
            {
                // This stops the second server even when an assertion above fails.
                await shortLived.StopAsync();
            }
        }

        /// <summary>Plays the station: signs its owner in, creates the station by its
        /// FirestationCreated event and asks for a member code, as the station app does.</summary>
        internal static string IssueCode(string server, string stationName)
        {
            using (var http = new HttpClient { BaseAddress = new Uri(server) })
            {
                var form = new FormUrlEncodedContent(new Dictionary<string, string>
                {
                    ["grant_type"] = "password", ["username"] = "owner@station.test", ["password"] = "Owner123!",
                    ["client_id"] = "<client-id>", ["client_secret"] = "<client-secret>"
                });
                // Blocking on Result keeps the helper synchronous, so it can be called before
                // Host.Start and outside async tests.
                var body = http.PostAsync("connect/token", form).Result.Content.ReadAsStringAsync().Result;
                var token = JsonDocument.Parse(body).RootElement.GetProperty("access_token").GetString();
                http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);

                var id = Guid.NewGuid().ToString();
                var created = $"[{{\"EventId\":\"{Guid.NewGuid()}\",\"EventType\":\"FirestationCreated\",\"EntityId\":\"{id}\","
                    + $"\"EntityType\":\"firestation\",\"Timestamp\":1,\"Data\":{{\"EntityId\":\"{id}\",\"Name\":\"{stationName}\"}}}}]";
                http.PostAsync("event", Json(created)).Result.EnsureSuccessStatusCode();
                var code = http.GetStringAsync($"member/code?firestationId={id}&name=Petr&role=member&userProfileId=0").Result;
                // For example, a body of "\"ABC:x\"" loses its quotes, giving ABC:x, and the part
                // before the first colon, ABC, is returned.
                return code.Trim('"').Split(':')[0];
            }
        }

        /// <summary>Lets the phone's main thread run until the condition holds (background HTTP
        /// posts back late), for at most ten seconds.</summary>
        internal static bool Until(Firebrigade.Device.PhoneHost host, Func<bool> done)
        {
            var clock = Stopwatch.StartNew();
            while (!done())
            {
                // The condition is checked before each Settle, so a condition that already holds
                // returns at once. After ten seconds this returns false, so the caller's
                // Assert.True fails instead of hanging.
                if (clock.Elapsed > TimeSpan.FromSeconds(10)) return false;
                host.Settle();
            }
            return true;
        }

        private static StringContent Json(string text) => new StringContent(text, Encoding.UTF8, "application/json");
    }
}
