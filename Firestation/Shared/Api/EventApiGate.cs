/*
 * Uploads locally recorded events to the server's event endpoint and pulls newer ones back,
 * adjusting timestamps by a clock offset taken from TimeApiGate. The offset lives in a static
 * field, so once fetched it is shared by every instance for the rest of the process; a failed
 * fetch leaves it null and the next call tries again. Publishing adds the offset to each event's
 * timestamp, posts the batch and marks the events synced in the IEventStore. Fetching subtracts
 * the offset from the last synced event's timestamp to build the query. Both directions report a
 * 401 to the AccountUnauthorizedObservable.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using LorneVex.Core.Mobile.Implementations;
using LorneVex.Core.Mobile.Interfaces;
using LorneVex.Core.Mobile.Models;
using Firestation.Shared.Observables;
using LorneVex.Core.Mobile.Observables;

namespace Firestation.Shared.Api
{
    
    public class EventApiGate
    {
        /// <summary>
        /// One client is shared by all instances, with a 45-second timeout per request.
        /// </summary>
        private static readonly HttpClient _client = new HttpClient { Timeout = TimeSpan.FromSeconds(45) };

        IAnalytics _analytics;
        Identity _identity;
        private readonly IEventStore _store;
        private readonly TimeApiGate _timeApiGate;
        private readonly IMetadataProvider _metadataProvider;
        private readonly AccountUnauthorizedObservable _unauthObs;
        /// <summary>
        /// Milliseconds added to local timestamps; null until TimeApiGate succeeds.
        /// </summary>
        private static long? _serverTimeDelta = null;

        public EventApiGate(IEventStore store, TimeApiGate timeApiGate, Identity identity, IAnalytics analytics, IMetadataProvider metadataProvider,AccountUnauthorizedObservable unauthObs)
        {
            _store = store;
            _analytics = analytics;
            _identity = identity;
            _timeApiGate = timeApiGate;
            _unauthObs = unauthObs;
            _metadataProvider = metadataProvider;
        }

        public async Task<bool> PublishEvents(IEnumerable<EventDbModel> models)
        {
            // Null or empty input counts as success without contacting the server or fetching the
            // offset.
            if (models == null || !models.Any())
            {
                return true;
            }

            await SetupServerTimeDelta();

            // Without an offset nothing is sent and timestamps are left untouched.
            if (!_serverTimeDelta.HasValue)
                return false;

            foreach (EventDbModel model in models)
            {
                // Changes the caller's objects in place; a timestamp of 1000 with an offset of
                // 4050 becomes 5050.
                model.Timestamp = model.Timestamp + _serverTimeDelta.Value;
            }

            StringContent content = new StringContent(JsonConvert.SerializeObject(models), Encoding.UTF8, "application/json");

            try
            {
                var request = new HttpRequestMessage(HttpMethod.Post, Api.ROOT_URL + "event") { Content = content };
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _identity.GetUserAccessToken());

                var response = await _client.SendAsync(request).ConfigureAwait(false);

                if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                     _unauthObs.Notify();
                }

                if (response.IsSuccessStatusCode)
                {
                    var eventSyncResponse =
                        JsonConvert.DeserializeObject<EventsSyncResponse>(await response.Content.ReadAsStringAsync());

                    // Events are marked synced only when the server lists no errors; a success
                    // status still returns true either way, leaving an errored batch unmarked.
                    if (!eventSyncResponse.Errors.Any())
                    {
                        foreach (EventDbModel model in models)
                        {
                            _store.MarkAsServerSync(model.EventId);
                        }
                    }

                    return true;
                }
            }
            catch (Exception exception)
            {
                _analytics.TrackException(exception);
            }

            return false;
        }

        /// <summary>
        /// Wraps a single event in a one-item list so it takes the same path as a batch.
        /// </summary>
        public Task<bool> PublishEvent(EventDbModel model)
        {
            var models = new List<EventDbModel>();
            models.Add(model);
            return PublishEvents(models);
        }

        public async Task<IEnumerable<EventDbModel>> GetRemoteEvents()
        {
            //skip saving up events while being signed in anonymously
            if (!_identity.IsSignInAnonymous())
            {
                // Fetched here too, because building the query needs the offset.
                await SetupServerTimeDelta();

                // If the offset could not be obtained, an empty sequence is returned instead of
                // querying.
                if (_serverTimeDelta != null)
                    return await GetRemoteEventsFromApi();
            }

            return Enumerable.Empty<EventDbModel>();
        }

        /// <summary>
        /// Has no try/catch, so send or JSON errors propagate out of GetRemoteEvents to its caller.
        /// </summary>
        private async Task<IEnumerable<EventDbModel>> GetRemoteEventsFromApi()
        {
            long time = 0;
            var lastEvent = _store.GetLastSyncedEvent();
            time = (lastEvent?.Timestamp ?? 0);

            // Zero (no synced event yet) is sent unchanged; otherwise the offset is subtracted, so
            // 10000 with an offset of 4050 queries from 5950.
            if (time>0)
                time = time - _serverTimeDelta.Value;


            // The app version code from the metadata provider goes along with every fetch.
            var endPoint = $"{Api.ROOT_URL}event?lastTimeStamp={time}&appversion={_metadataProvider.Provide().AppVersionCode}";

            var request = new HttpRequestMessage(HttpMethod.Get, endPoint);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _identity.GetUserAccessToken());


            var response = await _client.SendAsync(request).ConfigureAwait(false);

            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                    _unauthObs.Notify();
            }

            if (response.IsSuccessStatusCode)
            {
                return JsonConvert.DeserializeObject<List<EventDbModel>>(await response.Content.ReadAsStringAsync());
            }

            // A failed status gives the same empty result as having no new events.
            return Enumerable.Empty<EventDbModel>();
        }

        private async Task SetupServerTimeDelta()
        {
            // The cached offset is reused, so TimeApiGate's eight-sample measurement runs only
            // until one succeeds.
            if (_serverTimeDelta.HasValue)
                return;

            _serverTimeDelta = await _timeApiGate.GetServerTime().ConfigureAwait(false);

            // A null result is logged and left in place, so the next caller retries.
            if (!_serverTimeDelta.HasValue)
            {
                _analytics.TrackException(new Exception("Unable to get server time delta!"));
            }
        }

      
    }
}
