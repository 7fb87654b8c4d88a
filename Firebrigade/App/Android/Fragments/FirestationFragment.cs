/*
 * Shows the fire stations the member is paired with and lets them pair with a new one by entering
 * a code. OnCreateView resolves the shared services and wires the confirm button and the unpair
 * notification, and both of these end in Load. Load first reads a cached JSON map of station id to
 * name from preferences. It replaces that map with the server list when a connection is available,
 * writes the new list back to the cache, and then fills or clears the list view. TryConfirmPairing
 * sends the entered code, stores the returned token and profile id, and reloads on success.
 */
using Android.OS;
using Android.Text;
using Android.Views;
using Android.Widget;
using Firebrigade.App.Android.Adapters;
using Firestation.Shared;
using Firestation.Shared.Api;
using Firestation.Shared.Extensions;
using Firestation.Shared.Observables;
using Firestation.Shared.ViewModels;
using Newtonsoft.Json;
using LorneVex.Core.Mobile.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Firebrigade.App.Android.Helpers;
using LightInject;

namespace Firebrigade.App.Android.Fragments
{
    public class FirestationFragment : global::Android.Support.V4.App.Fragment
    {
        /// <summary>
        /// Preference key for the cached station map, stored as JSON of entity id to station name.
        /// </summary>
        private const string PREFS_STATIONS = "MyFirestations";

        private MainActivity _activity;
        private IAnalytics _analytics;
        private FsMemberApiGate _apiGate;
        private IPreferenceStore _preferences;
        private IBus _bus;

        private TextView tvNoPairedStations;
        private global::Android.Support.V7.Widget.RecyclerView rvPairedStations;
        private global::Android.Support.Design.Widget.TextInputLayout tilPairCode;
        private EditText etPairCode;
        private Button bPairConfirm;

        private MyFirestationsAdapter _stationsAdapter;
        private FirestationUnpairedObservable _unpairedObservable;

        /// <summary>
        /// Must run before Load or TryConfirmPairing, because both use the services and views
        /// assigned here.
        /// </summary>
        public override View OnCreateView(global::Android.Views.LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            _activity = (MainActivity)Activity;

            var scope = App.ContainerScope;
            _analytics = scope.GetInstance<IAnalytics>();
            _apiGate = scope.GetInstance<FsMemberApiGate>();
            _preferences = scope.GetInstance<IPreferenceStore>();
            _bus = scope.GetInstance<IBus>();
            _unpairedObservable = scope.GetInstance<FirestationUnpairedObservable>();

            var view = inflater.Inflate(Resource.Layout.fragment_firestations, container, false);

            tvNoPairedStations = view.FindViewById<TextView>(Resource.Id.tvNoPairedStations);
            rvPairedStations = view.FindViewById<global::Android.Support.V7.Widget.RecyclerView>(Resource.Id.rvPairedStations);
            etPairCode = view.FindViewById<EditText>(Resource.Id.etPairCode);
            tilPairCode = view.FindViewById<global::Android.Support.Design.Widget.TextInputLayout>(Resource.Id.tilPairCode);
            bPairConfirm = view.FindViewById<Button>(Resource.Id.bPairConfirm);
            bPairConfirm.Click += async (a, b) => await TryConfirmPairing();
            // Every unpair event reloads the whole list; the station id it carries is not used.
            _unpairedObservable.Subscribe("FirestationFragment", async (fid) => await Load());
            return view;
        }

        public async Task Load()
        {
            // Any earlier pairing error and the typed code are cleared before loading.
            Activity.RunOnUiThread(() =>
            {
                tilPairCode.Error = string.Empty;
                tilPairCode.ErrorEnabled = false;
                etPairCode.Text = string.Empty;
            });
            var myStations = new Dictionary<string, string>();
            // The cached map is the fallback: it stays in use when offline or when the server call
            // throws, so the last known stations still show.
            var data = _preferences.GetValue(PREFS_STATIONS, string.Empty);
            if (!string.IsNullOrEmpty(data))
            {
                myStations = JsonConvert.DeserializeObject<Dictionary<string, string>>(data);
            }
            try
            {
                if (ConnectionHelper.IsConnected(_activity))
                {
                    myStations = await _apiGate.GetMyPairedFirestationsAsAnonym();
                    // The cache is only rewritten after a fetch that did not throw.
                    _preferences.SetValue(PREFS_STATIONS, JsonConvert.SerializeObject(myStations));
                }
            }
            catch (Exception ex)
            {
                _analytics.TrackException(ex);
            }
            if (myStations.Any())
            {
                Activity.RunOnUiThread(() => tvNoPairedStations.Visibility = ViewStates.Gone);
                var mapped = myStations.Select(x => new MyFirestationViewModel
                {
                    EntityId = x.Key,
                    Name = x.Value
                }).ToList();
                // The adapter and its vertical layout manager are created once; later loads swap
                // the adapter's rows in place and notify it.
                if (_stationsAdapter == null)
                {
                    _stationsAdapter = new MyFirestationsAdapter(_activity, _bus, mapped);
                    rvPairedStations.SetAdapter(_stationsAdapter);

                    var layoutManager = new global::Android.Support.V7.Widget.LinearLayoutManager(Activity, global::Android.Support.V7.Widget.LinearLayoutManager.Vertical, false);
                    rvPairedStations.SetLayoutManager(layoutManager);
                }
                else
                {
                    Activity.RunOnUiThread(() =>
                    {
                        _stationsAdapter.Data.Clear();
                        _stationsAdapter.Data.AddRange(mapped);
                    });
                }
                Activity.RunOnUiThread(() => _stationsAdapter.NotifyDataSetChanged());
            }
            else
            {
                // On an empty list the adapter drops its old rows and the empty-list label is shown.
                Activity.RunOnUiThread(() =>
                {
                    tvNoPairedStations.Visibility = ViewStates.Visible;
                    _stationsAdapter?.Data.Clear();
                    _stationsAdapter?.NotifyDataSetChanged();
                });
            }
        }

        /// <summary>
        /// Empty input only flags the field. Otherwise the previous pairing code is kept so it can
        /// be put back if no token comes back. Example: saved code A, the user enters B and the
        /// token is empty, so A is stored again and an invalid-code error is shown.
        /// </summary>
        private async Task TryConfirmPairing()
        {
            var code = etPairCode.Text;
            if (string.IsNullOrEmpty(code))
            {
                Activity.RunOnUiThread(() =>
                {
                    tilPairCode.ErrorEnabled = true;
                    tilPairCode.Error = _activity.GetString(Resource.String.error_field_required);
                });
                return;
            }
            var lastCode = _preferences.GetLastPairingCode();
            _preferences.SetLastPairingCode(code);
            var result = await _apiGate.SetMemberCode(code);
            // Item1 is the access token and Item2 the profile id; an empty token is handled as a
            // failed pairing.
            var token = result.Item1;
            if (!string.IsNullOrEmpty(token))
            {
                _preferences.SetUserAccessToken(token);
                _preferences.SetUserProfileId(result.Item2);
                // Reloading after a successful pairing refreshes the station list and clears the
                // code field.
                await Load();
            }
            else
            {
                _preferences.SetLastPairingCode(lastCode);
                Activity.RunOnUiThread(() =>
                {
                    tilPairCode.ErrorEnabled = true;
                    tilPairCode.Error = _activity.GetString(Resource.String.invalid_pairing_code);
                });
            }
        }
    }
}
