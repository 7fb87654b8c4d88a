/*
 * Fetches a fire station's survey from the API as raw response text, using the user's bearer token
 * and reporting a 401 to the AccountUnauthorizedObservable.
 */
using Firestation.Shared.Observables;
using Newtonsoft.Json;
using LorneVex.Core.Mobile.Implementations;
using LorneVex.Core.Mobile.Interfaces;
using LorneVex.Core.Mobile.Models;
using LorneVex.Core.Mobile.Observables;
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace Firestation.Shared.Api
{
    public class FirestationApiGate
    {
        /// <summary>
        /// Shared by every instance, with a 45-second timeout per request.
        /// </summary>
        private static readonly HttpClient _client = new HttpClient { Timeout = TimeSpan.FromSeconds(45) };

        private readonly Identity _identity;
        private readonly IAnalytics _analytics;
        private readonly AccountUnauthorizedObservable _unauthObs;

        public FirestationApiGate(Identity identity, IAnalytics analytics, AccountUnauthorizedObservable unauthObs)
        {
            _identity = identity;
            _analytics = analytics;
            _unauthObs = unauthObs;
        }

        public async Task<string> Survey(string firestationServerId)
        {
            try
            {
                // The server id goes into the path as given, without encoding.
                var endPoint = $"{Api.ROOT_URL}firestation/{firestationServerId}/survey";

                var request = new HttpRequestMessage(HttpMethod.Get, endPoint);
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _identity.GetUserAccessToken());

                var response = await _client.SendAsync(request).ConfigureAwait(false);

                if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                     _unauthObs.Notify();
                }

                if (response.IsSuccessStatusCode)
                {
                    // The body is returned unparsed; reading it as JSON or anything else is up to
                    // the caller.
                    return await response.Content.ReadAsStringAsync();
                }

            }
            catch (Exception exception)
            {
                _analytics.TrackException(exception);
            }

            // Non-success statuses, including 401, and caught exceptions all end here, so an empty
            // string means no survey was obtained.
            return string.Empty;
        }
    }


}
