/*
 * Estimates the offset between the server's clock and the device's clock, in milliseconds, by
 * timing eight requests to the time endpoint. Each successful sample compares the server's
 * timestamp with the midpoint of the local send and receive times. Failed samples are logged and
 * skipped.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using LorneVex.Core.Mobile.Interfaces;
using LorneVex.Core.Mobile.Models;
using Firestation.Shared.Observables;

namespace Firestation.Shared.Api
{
    public class TimeApiGate
    {
        /// <summary>
        /// Uses the default HttpClient timeout, which applies to each of the eight attempts.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient();
        private readonly IAnalytics _analytics;

        public TimeApiGate(IAnalytics analytics)
        {
            _analytics = analytics;
        }

        public async Task<long?> GetServerTime()
        {
            long? bestTimeDelta = null;
            long? bestRoundTrip = null;

            // All eight requests are always made, one after another, even after a good sample.
            for (int i = 0; i < 8; ++i)
            {
                HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, Api.ROOT_URL + "time");

                long t1 = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                try
                {
                    HttpResponseMessage response = await _httpClient.SendAsync(request).ConfigureAwait(false);
                    long t3 = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

                    if (response.IsSuccessStatusCode)
                    {
                        string content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                        ServerTime serverTime = JsonConvert.DeserializeObject<ServerTime>(content);

                        // The server is assumed to stamp the time halfway through the round trip.
                        // For example, t1=1000, t3=1200 and a server time of 5150 give a delta of
                        // 5150-1100=4050 with a round trip of 200.
                        long timeDelta = serverTime.TimestampMs - (t1 + t3) / 2L;
                        // Keeps the sample with the shortest round trip, whose midpoint is the surest.
                        if (bestRoundTrip == null || bestRoundTrip.Value > t3 - t1)
                        {
                            bestRoundTrip = t3 - t1;
                            bestTimeDelta = timeDelta;
                        }
                    }
                }
                catch (Exception exception)
                {
                    _analytics.TrackException(exception);
                }
            }

            // Null when every attempt failed; EventApiGate treats that as not having an offset.
            return bestTimeDelta;
        }

      
    }
}
