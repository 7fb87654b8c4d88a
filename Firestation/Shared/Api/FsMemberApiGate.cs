/*
 * Client for the member API: issuing and redeeming member codes, checking a member's status,
 * listing and unpairing paired fire stations, reading members' alert status, and looking up an
 * account id by email. Every call follows one pattern on a shared HttpClient: build the URL,
 * attach the user's bearer token, send, notify the AccountUnauthorizedObservable on 401, and
 * deserialize the body on success. Failures never throw to the caller: exceptions go to
 * IAnalytics, and each method returns a neutral value instead, such as ("", 0), null, 0, false or
 * an empty collection. The anonymous variants send no Authorization header and pass the token from
 * IPreferenceStore as a query or body field.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using LorneVex.Core.Mobile.Implementations;
using LorneVex.Core.Mobile.Interfaces;
using LorneVex.Core.Mobile.Observables;
using Firestation.Shared.Extensions;
using Firestation.Shared.Models;
using Firestation.Shared.ViewModels;

namespace Firestation.Shared.Api
{
    public class FsMemberApiGate
    {
        /// <summary>
        /// One client is shared by all instances, with a 45-second timeout per request.
        /// </summary>
        private static readonly HttpClient _client = new HttpClient { Timeout = TimeSpan.FromSeconds(45) };

        private readonly Identity _identity;
        private readonly IAnalytics _analytics;
        private readonly IPreferenceStore _preferences;
        private readonly AccountUnauthorizedObservable _unauthObs;

        public FsMemberApiGate(Identity identity, IAnalytics analytics, IPreferenceStore preferences, AccountUnauthorizedObservable unauthObs)
        {
            _identity = identity;
            _analytics = analytics;
            _unauthObs = unauthObs;
            _preferences = preferences;
        }

        /// <summary>
        /// Returns the code and its expiry; ("", 0) means failure. Name, role and phone are URL
        /// encoded.
        /// </summary>
        public async Task<(string code, long expireTime)> GetMemberCode(string firestationServerId, string name, string role, string phone = null, long userProfileId = 0)
        {
            try
            {
                // userProfileId is always sent, as 0 when the caller gives none.
                var endpoint = $"{Api.ROOT_URL}member/code?firestationId={firestationServerId}&name={WebUtility.UrlEncode(name)}&role={WebUtility.UrlEncode(role)}&userProfileId={userProfileId}";
                // The phone parameter is only appended when a number was given.
                if (!string.IsNullOrEmpty(phone))
                {
                    endpoint += $"&phone={WebUtility.UrlEncode(phone)}";
                }

                var request = new HttpRequestMessage(HttpMethod.Get, endpoint);
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _identity.GetUserAccessToken());

                var response = await _client.SendAsync(request).ConfigureAwait(false);

                if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                     _unauthObs.Notify();
                }

                if (response.IsSuccessStatusCode)
                {
                    // The body is a JSON string of the form "code:expiry"; the quotes are stripped
                    // and the text is split on ':', so "\"X7:900\"" yields ("X7", 900).
                    var code = (await response.Content.ReadAsStringAsync()).Replace("\"", string.Empty).Split(':');
                    // A body without ':' or with a non-numeric expiry throws here; the catch below
                    // turns that into ("", 0).
                    return (code[0], long.Parse(code[1]));
                }
            }
            catch (Exception exception)
            {
                _analytics.TrackException(exception);
            }

            return (string.Empty, 0);
        }

        /// <summary>
        /// Sends a code to the server and parses the reply in the same "code:expiry" form that
        /// GetMemberCode uses.
        /// </summary>
        public async Task<(string code, long expireTime)> SetMemberCode(string code)
        {
            try
            {
                var endpoint = $"{Api.ROOT_URL}member/code";

                // The code is posted as the JSON object {"code": ...}.
                var request = new HttpRequestMessage(HttpMethod.Post, endpoint)
                {
                    Content = new StringContent(JsonConvert.SerializeObject(new { code = code }), Encoding.UTF8, "application/json")
                };

                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _identity.GetUserAccessToken());

                var response = await _client.SendAsync(request).ConfigureAwait(false);

                // Because of the else-if, a 401 skips straight to the failure value after
                // notifying.
                if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                     _unauthObs.Notify();
                }
                else if (response.IsSuccessStatusCode)
                {
                    var gen = (await response.Content.ReadAsStringAsync()).Replace("\"", string.Empty).Split(':');
                    return (gen[0], long.Parse(gen[1]));
                }
            }
            catch (Exception exception)
            {
                _analytics.TrackException(exception);
            }

            return (string.Empty, 0);
        }

        /// <summary>
        /// Returns the member's profile as the server describes it for that station, or null on any
        /// failure.
        /// </summary>
        public async Task<UserProfile> GetMemberStatus(string firestationServerId, long userProfileId)
        {
            try
            {
                var endpoint = $"{Api.ROOT_URL}member/status?firestationId={firestationServerId}&userProfileId={userProfileId}";

                var request = new HttpRequestMessage(HttpMethod.Get, endpoint);
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _identity.GetUserAccessToken());

                var response = await _client.SendAsync(request).ConfigureAwait(false);

                if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                     _unauthObs.Notify();
                }

                if (response.IsSuccessStatusCode)
                {
                    return JsonConvert.DeserializeObject<UserProfile>(await response.Content.ReadAsStringAsync());
                }
            }
            catch (Exception exception)
            {
                _analytics.TrackException(exception);
            }

            return null;
        }

        /// <summary>
        /// Passes no phone number, so GetUserByProperty takes its email branch.
        /// </summary>
        public Task<long> GetUserIdByEmail(string email)
        {
            return GetUserByProperty(null, email);
        }

        /// <summary>
        /// Anonymous counterpart of GetMyPairedFirestations: no bearer header, with the stored
        /// token carried in the query instead.
        /// </summary>
        public async Task<Dictionary<string, string>> GetMyPairedFirestationsAsAnonym()
        {
            try
            {
                // The token goes into the URL as the "t" parameter without URL encoding.
                var endpoint = $"{Api.ROOT_URL}member/fire-stations/anonym?t={_preferences.GetUserAccessToken()}";

                var request = new HttpRequestMessage(HttpMethod.Get, endpoint);

                var response = await _client.SendAsync(request).ConfigureAwait(false);

                if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    _unauthObs.Notify();
                }

                if (response.IsSuccessStatusCode)
                {
                    return JsonConvert.DeserializeObject<Dictionary<string, string>>(
                        await response.Content.ReadAsStringAsync());
                }
            }
            catch (Exception exception)
            {
                _analytics.TrackException(exception);
            }

            // An empty dictionary on failure looks the same as having no paired stations.
            return new Dictionary<string, string>();
        }

        /// <summary>
        /// Deserializes the body straight into a string-to-string dictionary; its keys and values
        /// are whatever the server sends.
        /// </summary>
        public async Task<Dictionary<string, string>> GetMyPairedFirestations()
        {
            try
            {
                var endpoint = $"{Api.ROOT_URL}member/fire-stations";

                var request = new HttpRequestMessage(HttpMethod.Get, endpoint);
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _identity.GetUserAccessToken());

                var response = await _client.SendAsync(request).ConfigureAwait(false);

                if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    _unauthObs.Notify();
                }

                if (response.IsSuccessStatusCode)
                {
                    return JsonConvert.DeserializeObject<Dictionary<string, string>>(
                        await response.Content.ReadAsStringAsync());
                }
            }
            catch (Exception exception)
            {
                _analytics.TrackException(exception);
            }

            return new Dictionary<string, string>();
        }

        /// <summary>
        /// Anonymous counterpart of UnpairFirestation, authenticating through the token in the body
        /// rather than a header.
        /// </summary>
        public async Task<bool> UnpairFirestationAsAnonym(string firestationServerId)
        {
            try
            {
                var endpoint = $"{Api.ROOT_URL}member/unpair/anonym";

                // The stored token travels as the "t" field beside FirestationId in the JSON body.
                var request = new HttpRequestMessage(HttpMethod.Post, endpoint)
                {
                    Content = new StringContent(JsonConvert.SerializeObject(new { FirestationId = firestationServerId, t = _preferences.GetUserAccessToken() }), Encoding.UTF8, "application/json")
                };

                var response = await _client.SendAsync(request).ConfigureAwait(false);

                if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    _unauthObs.Notify();
                }

                // Success is the status code alone; the response body is not read.
                return

                response.IsSuccessStatusCode;
            }
            catch (Exception exception)
            {
                _analytics.TrackException(exception);
            }

            return false;
        }

        /// <summary>
        /// Posts the station id as JSON under the bearer token and reports only whether the status
        /// was a success.
        /// </summary>
        public async Task<bool> UnpairFirestation(string firestationServerId)
        {
            try
            {
                var endpoint = $"{Api.ROOT_URL}member/unpair";

                var request = new HttpRequestMessage(HttpMethod.Post, endpoint)
                {
                    Content = new StringContent(JsonConvert.SerializeObject(new { FirestationId = firestationServerId }), Encoding.UTF8, "application/json")
                };

                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _identity.GetUserAccessToken());

                var response = await _client.SendAsync(request).ConfigureAwait(false);

                if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    _unauthObs.Notify();
                }

                return response.IsSuccessStatusCode;
            }
            catch (Exception exception)
            {
                _analytics.TrackException(exception);
            }

            return false;
        }

        /// <summary>
        /// Looks up alert status by a hash and a station id; both are put in the query unencoded.
        /// </summary>
        public async Task<IEnumerable<AlertMemberViewModel>> GetMembersAlertStatus(string hash, string firestationId)
        {
            try
            {
                var endpoint = $"{Api.ROOT_URL}member/alert/status?h={hash}&fid={firestationId}";

                var request = new HttpRequestMessage(HttpMethod.Get, endpoint);
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _identity.GetUserAccessToken());

                var response = await _client.SendAsync(request).ConfigureAwait(false);

                if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                     _unauthObs.Notify();
                }

                if (response.IsSuccessStatusCode)
                {
                    return JsonConvert.DeserializeObject<List<AlertMemberViewModel>>(await response.Content.ReadAsStringAsync());
                }
            }
            catch (Exception exception)
            {
                _analytics.TrackException(exception);
            }

            // An empty list on failure looks the same as no members.
            return new List<AlertMemberViewModel>();
        }

        /// <summary>
        /// The phone number takes precedence: the email is only used when the phone is null or
        /// empty. If both are empty, the request goes to the bare "member/" path.
        /// </summary>
        private async Task<long> GetUserByProperty(string phone, string email)
        {
            try
            {
                var endpoint = $"{Api.ROOT_URL}member/";
                if (!string.IsNullOrEmpty(phone))
                {
                    endpoint += $"phone?phone={WebUtility.UrlEncode(phone)}&";
                }
                else if (!string.IsNullOrEmpty(email))
                {
                    endpoint += $"email?email={WebUtility.UrlEncode(email)}";
                }

                var request = new HttpRequestMessage(HttpMethod.Get, endpoint);
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _identity.GetUserAccessToken());

                var response = await _client.SendAsync(request).ConfigureAwait(false);

                if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                     _unauthObs.Notify();
                }

                if (response.IsSuccessStatusCode)
                {
                    // Only AccountId is taken from the reply; 0 is the failure value.
                    return JsonConvert.DeserializeObject<UserResponse>(await response.Content.ReadAsStringAsync()).AccountId;
                }
            }
            catch (Exception exception)
            {
                _analytics.TrackException(exception);
            }

            return 0;
        }

        /// <summary>
        /// Shape of the lookup reply; in this class only AccountId is read.
        /// </summary>
        private class UserResponse
        {
            public long AccountId { get; set; }
            public string FirstName { get; set; }
            public string LastName { get; set; }
            public string Email { get; set; }
            public string Phone { get; set; }
        }
    }
}
