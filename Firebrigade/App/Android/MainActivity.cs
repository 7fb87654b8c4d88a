/*
 * Main launcher screen. It hosts three tab pages (alarm messages, phone list, settings) in a view
 * pager and three secondary fragment screens (shop, edit contact, nearest fire station) in a
 * separate container. ShowScreen is the single navigation path: it switches between the pager and
 * the secondary container, sets the toolbar title and icon, and appends the screen id to
 * _historyStack. OnBackPressed and the toolbar navigation click read that stack to step back from
 * secondary screens. OnCreate starts ReceiverService, resolves stores and the ad loader from the
 * container scope, and wires the views; OnStart reloads both lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Provider;
using Android.Runtime;
using Android.Support.Design.Widget;
using Android.Support.V4.App;
using Android.Support.V4.Content;
using Android.Support.V4.View;
using Android.Support.V4.Widget;
using Android.Support.V7.App;
using Android.Support.V7.Widget;
using Android.Views;
using Android.Widget;

using Bindings.AnswersKit;
using Bindings.CrashlyticsKit;
using Bindings.FabricSdk;

using Firebrigade.App.Android.Adapters;
using Firebrigade.App.Android.Fragments;
using Firebrigade.App.Android.Helpers;
using Firebrigade.App.Android.SpecterTools;

using Firestation.App.Android;
using Firestation.Shared;
using Firestation.Shared.Helpers;
using Firestation.Shared.Models;
using Firestation.Shared.Observables;

using Plugin.CurrentActivity;
using Plugin.InAppBilling;

using LightInject;

namespace Firebrigade.App.Android {

    /// <summary>
    /// Portrait-only launcher activity. Its theme has no action bar, so OnCreate installs the
    /// layout toolbar as the support action bar.
    /// </summary>
    [Activity(
        Label = "firebrigade",
        MainLauncher = true,
        Icon = "@mipmap/icon",
        Theme = "@style/AppTheme.NoActionBar",
        ScreenOrientation = ScreenOrientation.Portrait
        )]
    public class MainActivity : AppCompatActivity, NavigationView.IOnNavigationItemSelectedListener {

        /// <summary>
        /// Request code for the contact picker started in PickFromContacts and matched in
        /// OnActivityResult.
        /// </summary>
        private const int PICK_CONTACT = 1;
        /// <summary>
        /// Uses PermissionHelper's read-contacts code so OnRequestPermissionsResult recognises the
        /// answer to the request made while picking a contact.
        /// </summary>
        private const int PERMISSION_REQ_CODE = PermissionHelper.REQUEST_READ_CONTACTS;

        /// <summary>
        /// Screen ids. Ids 0 to 2 match the pager page indices set in ShowScreen; ids 3 to 5 are
        /// the secondary screens listed in SND_SCREENS.
        /// </summary>
        private const int SCREEN_MAIN = 0;
        private const int SCREEN_PHONES = 1;
        private const int SCREEN_SETTINGS = 2;
        private const int SCREEN_SHOP = 3;
        private const int SCREEN_EDIT_CONTACT = 4;
        private const int SCREEN_FIRESTATION = 5;
        /// <summary>
        /// Screens in the order they were shown; the last entry is the current screen. ShowScreen
        /// appends unless called from back, and OnBackPressed removes the last entry only for
        /// secondary screens. For example, MAIN, PHONES, EDIT_CONTACT becomes MAIN, PHONES after
        /// back, with PHONES shown.
        /// </summary>
        private readonly List<int> _historyStack = new List<int>();

        private SpecterViewPager vpMainScreens;
        private SpecterPagerAdapter spaMainAdapter;

        private View vScreenMain;
        private View vScreenPhoneList;
        private View vSndScreens;

        private TextView tvPromo;
        private ScrollView svPromo;
        private ListView lvAlarmRecords;
        private ListView lvPhoneList;

        private AlarmsListAdapter alarmsAdapter;
        private PhoneListAdapter phoneAdapter;
        private Button bTestAlarm;

        private View tabMessages;
        private View tabPhones;
        private View tabSettings;

        private View vIndicatorMessages;
        private View vIndicatorPhones;
        private View vIndicatorSettings;
        
        private View vMainScreens;
        private Button bAddContact;

        private TextView _tvNotDisturbNotGranted;

        private global::Android.Support.V7.Widget.Toolbar _toolbar;

        private ShopFragment _fShop;
        private SettingsFragment _fSettings;
        private EditContactFragment _fEditContact;
        private FirestationFragment _fFirestation;

        /// <summary>
        /// Set from App.ContainerScope in OnCreate; every store and service in this activity is
        /// resolved from it.
        /// </summary>
        private Scope _scope;
        private Firestation.Shared.Interfaces.IPhoneNumbersStore _dsPhoneNumbers;
        private Firestation.Shared.Interfaces.IAlarmsStore dsAlarms;
        private LorneVex.Core.Mobile.Interfaces.IAnalytics _analytics;
        private LorneVex.Core.Mobile.Interfaces.IPreferenceStore _preferences;

        /// <summary>
        /// Retry action stored by PickFromContacts when the contacts permission is missing.
        /// OnRequestPermissionsResult runs it once the permission is granted.
        /// </summary>
        private Action permissionCallback;

        /// <summary>
        /// Receives the PhoneNumber built in OnActivityResult; each PickFromContacts call replaces
        /// it.
        /// </summary>
        private Action<PhoneNumber> _onContactPick;

        private Firestation.Shared.Interfaces.IPhoneNumbersStore PhoneNumberStore {
            get {
                // Resolved on first use rather than in OnCreate, then cached in _dsPhoneNumbers.
                // It needs _scope to be set first.
                return _dsPhoneNumbers ?? (_dsPhoneNumbers = _scope.GetInstance<Firestation.Shared.Interfaces.IPhoneNumbersStore>());
            }
        }

        /// <summary>
        /// Banner ad loader. Its view is resumed, paused and destroyed from the matching lifecycle
        /// methods below.
        /// </summary>
        private AdsLoader adsLoader;

        /* life cycle
           --------------------------------------------------------------- */

        protected override void OnCreate(Bundle savedInstanceState) {
            base.OnCreate(savedInstanceState);

            SetContentView(Resource.Layout.activity_main);

            // Clears the wake and lock-screen window flags so this activity's normal window does
            // not turn the screen on, show over the keyguard or keep the screen on.
            Window.ClearFlags(
                WindowManagerFlags.ShowWhenLocked
                | WindowManagerFlags.TurnScreenOn
                | WindowManagerFlags.DismissKeyguard
                | WindowManagerFlags.KeepScreenOn);

            // Registers this activity with the CurrentActivity plugin so plugin code that needs
            // the current activity can reach it.
            CrossCurrentActivity.Current.Activity = this;

            // Start Service
            var intent = new Intent(this, typeof(ReceiverService));
            // From Android O, services started from the background must be started as foreground
            // services. ReceiverService matches this by calling StartForeground in its OnCreate on
            // the same versions.
            if (Build.VERSION.SdkInt >= global::Android.OS.BuildVersionCodes.O) {
                ContextCompat.StartForegroundService(this, intent);
            } else {
                StartService(intent);
            }

            Fabric.With(this, new Crashlytics(), new Answers());

            // general

            _scope = App.ContainerScope;
            // The alarm store, analytics, preferences and ad loader are resolved eagerly here; the
            // phone store is resolved through PhoneNumberStore.
            this.dsAlarms = _scope.GetInstance<Firestation.Shared.Interfaces.IAlarmsStore>();
            this._analytics = _scope.GetInstance<LorneVex.Core.Mobile.Interfaces.IAnalytics>();
            this._preferences = _scope.GetInstance<LorneVex.Core.Mobile.Interfaces.IPreferenceStore>();
            this.adsLoader = _scope.GetInstance<AdsLoader>();

            // view objects

            vpMainScreens = FindViewById<SpecterViewPager>(Resource.Id.vpMainScreens);

            vMainScreens = FindViewById(Resource.Id.vMainScreens);
            vScreenMain = FindViewById(Resource.Id.rlScreenMain);
            vSndScreens = FindViewById(Resource.Id.vSndScreens);
            
            vScreenPhoneList = FindViewById(Resource.Id.vScreenPhoneList);

            svPromo = (ScrollView)FindViewById(Resource.Id.svPromo);
            tvPromo = (TextView)FindViewById(Resource.Id.tvPromo);

            // The alarm list is looked up inside the main screen view, not the whole activity.
            lvAlarmRecords = (ListView)vScreenMain.FindViewById(Resource.Id.lvAlarmRecords);
            lvPhoneList = (ListView)FindViewById(Resource.Id.lvPhoneList);

            tabMessages = FindViewById(Resource.Id.tabMessages);
            tabPhones = FindViewById(Resource.Id.tabPhones);
            tabSettings = FindViewById(Resource.Id.tabSettings);

            vIndicatorMessages = FindViewById(Resource.Id.vIndicatorMessages);
            vIndicatorPhones = FindViewById(Resource.Id.vIndicatorPhones);
            vIndicatorSettings = FindViewById(Resource.Id.vIndicatorSettings);

            bTestAlarm = FindViewById<Button>(Resource.Id.bAlarmTestText);
            
            _tvNotDisturbNotGranted = FindViewById<TextView>(Resource.Id.tvNotDisturbGranted);
            // Tapping the do-not-disturb warning runs the check again through PermissionHelper.
            _tvNotDisturbNotGranted.Click += (a, b) => {
                PermissionHelper.CheckDoNotDisturb(this, false);
            };
            
            bAddContact = FindViewById<Button>(Resource.Id.bAddContact);
            bAddContact.Click += (a, b) => {
                ShowScreen(SCREEN_EDIT_CONTACT);
            };

            // The delete-alarms button is always hidden on this screen.
            FindViewById<Button>(Resource.Id.bDeleteAlarms).Visibility = ViewStates.Gone;

            // fragments

            var fragmentManager = SupportFragmentManager;
            // These fragments are declared in the layout, so they can be found by id only after
            // SetContentView.
            _fShop = (ShopFragment)fragmentManager.FindFragmentById(Resource.Id.fShop);
            _fSettings = (SettingsFragment)fragmentManager.FindFragmentById(Resource.Id.fScreenSettings);
            _fEditContact = (EditContactFragment)fragmentManager.FindFragmentById(Resource.Id.fEditContact);
            _fFirestation = (FirestationFragment)fragmentManager.FindFragmentById(Resource.Id.fNearestFirestation);
            
            // adapters

            spaMainAdapter = new SpecterPagerAdapter();
            // The order of AddView sets pages 0, 1 and 2, which ShowScreen selects for
            // SCREEN_MAIN, SCREEN_PHONES and SCREEN_SETTINGS. The settings page is the fragment's
            // own view.
            spaMainAdapter.AddView(vScreenMain, vpMainScreens);
            spaMainAdapter.AddView(vScreenPhoneList, vpMainScreens);
            spaMainAdapter.AddView(_fSettings.View, vpMainScreens);
            vpMainScreens.Adapter = spaMainAdapter;
            // Page changes come from ShowScreen through SetCurrentItem.
            vpMainScreens.SetOnTouchEnabled(false);

            #region toolbar

            _toolbar = (global::Android.Support.V7.Widget.Toolbar)FindViewById(Resource.Id.toolbar);
            SetSupportActionBar(_toolbar);
            _toolbar.SetTitleTextColor(new global::Android.Graphics.Color(ContextCompat.GetColor(this, Resource.Color.colorIcons)));
            // Home-as-up is enabled so a navigation icon is shown; ShowBackButton later swaps it
            // between the menu and back drawables.
            SupportActionBar.SetDisplayHomeAsUpEnabled(true);
            _toolbar.SetNavigationIcon(Resource.Drawable.ic_menu_black_24dp);
            _toolbar.HideOverflowMenu();

            DrawerLayout drawer = FindViewById<DrawerLayout>(Resource.Id.drawer_layout);
            // The single navigation icon acts as back on secondary screens and opens the drawer on
            // tab screens. The history stack decides which.
            _toolbar.NavigationClick += (o, a) => {
                // handle back button
                if (IsBackButtonOn()) {
                    OnBackPressed();
                    return;
                }
                drawer.OpenDrawer(GravityCompat.Start);
            };

            NavigationView navigationView = FindViewById<NavigationView>(Resource.Id.nav_view);
            navigationView.SetNavigationItemSelectedListener(this);

            #endregion
            
            #region tabs

            tabMessages.Click += (a,b) => {
                ShowScreen(SCREEN_MAIN);
            };

            tabPhones.Click += (a,b) => {
                ShowScreen(SCREEN_PHONES);
            };

            tabSettings.Click += (a,b) => {
                ShowScreen(SCREEN_SETTINGS);
            };

            #endregion

            #region TEST ALARM

            bTestAlarm.Click += (a,b) => {
                TestAlarm();
            };

            #endregion

            // Runs before ad setup and the first ShowScreen.
            CheckPermissions();

            // init ads

            adsLoader.SetupCallbacks((adView) => {

                RelativeLayout.LayoutParams containerLayoutParams = new RelativeLayout.LayoutParams(ViewGroup.LayoutParams.WrapContent, ViewGroup.LayoutParams.WrapContent);
                containerLayoutParams.AddRule(LayoutRules.CenterInParent);

                if (adView.Parent != null) {
                    ((ViewGroup)adView.Parent).RemoveView(adView);
                }

                FindViewById<RelativeLayout>(Resource.Id.bannerView).AddView(adView, containerLayoutParams);
            }, (isShown) => {
                // View visibility must be changed on the UI thread, so the show/hide callback is
                // marshalled there.
                RunOnUiThread(() => {
                    FindViewById<RelativeLayout>(Resource.Id.bannerView).Visibility = isShown ? ViewStates.Visible : ViewStates.Gone;
                });
            });
            adsLoader.Init();

            // Makes MAIN the first history entry. SetupObservables comes after it so edits can be
            // matched against the stack.
            ShowScreen(SCREEN_MAIN);
            SetupObservables();
        }
        
        private void SetupObservables() {

            EditContactObservable editContactObservable = App.ContainerScope.GetInstance<EditContactObservable>();
            // When a contact edit is reported while the edit screen is current, this returns to
            // the previous screen and rebuilds the phone list so the change appears.
            editContactObservable.Subscribe("MainActivity", (phone) => {
                // changed contacts, so force reload
                if (_historyStack.LastOrDefault() == SCREEN_EDIT_CONTACT) {
                    OnBackPressed();
                    LoadPhoneList();
                }
            });
        }

        private void CheckPermissions(bool checkDoNotDisturb = true) {
            PermissionHelper.CheckPermissions(this);
        }

        /// <summary>
        /// Both lists are rebuilt each time the activity becomes visible, so data changed while it
        /// was stopped is shown.
        /// </summary>
        protected override void OnStart() {
            base.OnStart();
            
            LoadAlarmRecords();
            LoadPhoneList();
        }
        
        protected override void OnResume() {
            base.OnResume();

            adsLoader.ResumeView();
            // Settings are reloaded on every resume as well as whenever the settings tab is shown.
            _fSettings.Load();
        }

        protected override void OnPause() {
            base.OnPause();

            adsLoader.PauseView();
        }
        
        protected override void OnDestroy() {
            base.OnDestroy();

            adsLoader.DestroyView();
        }

        /// <summary>
        /// Back closes the drawer first, then steps back from a secondary screen, and otherwise
        /// finishes the activity. Back on any tab page finishes it.
        /// </summary>
        public override void OnBackPressed() {
            var drawer = (DrawerLayout)FindViewById(Resource.Id.drawer_layout);
            if (drawer.IsDrawerOpen(GravityCompat.Start)) {
                drawer.CloseDrawer(GravityCompat.Start);
                return;
            }

            int currScreen = _historyStack.LastOrDefault();
            if (SND_SCREENS.Contains(currScreen)) {
                // Shows the previous entry with isFromBack set so it is not appended again, then
                // drops the current entry.
                ShowScreen(_historyStack[_historyStack.Count - 2], true);
                _historyStack.RemoveAt(_historyStack.Count - 1);
                return;
            }

            Finish();
        }

        public override bool OnKeyDown(Keycode keyCode, KeyEvent @event) {
            // Only on versions below Eclair, where the framework does not call OnBackPressed for
            // the back key.
            if (Build.VERSION.SdkInt < BuildVersionCodes.Eclair && keyCode == Keycode.Back && @event.RepeatCount == 0) {
                OnBackPressed();
            }

            return base.OnKeyDown(keyCode, @event);
        }

        /* page events
           --------------------------------------------------------------- */

        protected override void OnActivityResult(int reqCode, Result resultCode, Intent data) {
            base.OnActivityResult(reqCode, resultCode, data);

            // handle store callback
            InAppBillingImplementation.HandleActivityResult(reqCode, resultCode, data);

            // handle contact pick
            if (reqCode == PICK_CONTACT && resultCode == Result.Ok) {
                var contactUri = data.Data;
                // Reads the picked contact row; only the first row is used.
                var query = ManagedQuery(contactUri, null, null, null, null);
                if (query.MoveToFirst()) {
                    string contactId = query.GetString(query.GetColumnIndexOrThrow(ContactsContract.Contacts.InterfaceConsts.Id));
                    var hasPhoneStr = query.GetString(query.GetColumnIndex(ContactsContract.Contacts.InterfaceConsts.HasPhoneNumber));
                    // HasPhoneNumber is "1" when the contact has at least one number. Only then
                    // are the contact's phone rows queried by contact id.
                    if (hasPhoneStr.Equals("1", StringComparison.OrdinalIgnoreCase)) {
                        var phonesQuery = ContentResolver.Query(ContactsContract.CommonDataKinds.Phone.ContentUri, null,
                                "contact_id = ?", new[] { contactId }, null);
                        // Only the first phone row is read, so a contact with several numbers
                        // yields one of them.
                        phonesQuery.MoveToFirst();
                        string phone = phonesQuery.GetString(phonesQuery.GetColumnIndex(ContactsContract.CommonDataKinds.Phone.Number));
                        phonesQuery.Close();
                        string contactName = query.GetString(query.GetColumnIndex(ContactsContract.Contacts.InterfaceConsts.DisplayName));
                        
                        if (!string.IsNullOrEmpty(phone)) {
                            // An empty display name falls back to the number. For example, an
                            // unnamed contact with "555 0101" gets Name "555 0101".
                            var contact = new PhoneNumber() {
                                Name = string.IsNullOrEmpty(contactName) ? phone : contactName,
                                Phone = phone,
                            };

                            // Does nothing when no pick callback is stored.
                            _onContactPick?.Invoke(contact);
                        }
                    }
                }
            }
        }

        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults) {
            base.OnRequestPermissionsResult(requestCode, permissions, grantResults);

            // general permissions
            if (requestCode == PERMISSION_REQ_CODE) {
                // Only the first grant result is checked, and the stored retry runs only when it
                // is Granted.
                if (grantResults.Length > 0 && grantResults[0] == Permission.Granted) {
                    permissionCallback?.Invoke();
                }
                return;
            }
        }

        #region Ui Helpers

        /// <summary>
        /// Shows the warning text when isGranted is false and removes it from the layout when true.
        /// </summary>
        public void UpdateNotDisturbNotGranted(bool isGranted) {
            _tvNotDisturbNotGranted.Visibility = isGranted ? ViewStates.Gone : ViewStates.Visible;
        }

        /// <summary>
        /// Every item closes the drawer afterwards, and the method always returns true to mark the
        /// event as handled.
        /// </summary>
        public bool OnNavigationItemSelected(IMenuItem menuItem) {
            switch (menuItem.ItemId) {
                case Resource.Id.nav_rate:
                    AppShortcuts.ShowRateApp(this);
                    break;
                case Resource.Id.nav_report: {
                    AppShortcuts.SendReport(this, "reports@mail.example",
                        Resource.String.report_to_subject, Resource.String.report_to_body);
                    break;
                }
                case Resource.Id.nav_shop:
                    ShowScreen(SCREEN_SHOP);
                    break;
                case Resource.Id.nav_quit:
                    Finish();
                    break;
            }

            DrawerLayout drawer = FindViewById<DrawerLayout>(Resource.Id.drawer_layout);
            drawer.CloseDrawer(GravityCompat.Start);

            return true;
        }
        
        #endregion

        /// <summary>
        /// If the contacts permission is already granted, this opens the system contact picker.
        /// Otherwise it stores a retry of itself for OnRequestPermissionsResult to run after the
        /// permission is granted.
        /// </summary>
        public void PickFromContacts(Action<PhoneNumber> onPick) {

            // store callback
            _onContactPick = onPick;

            var hasPermission = PermissionHelper.CheckPermissions(this, global::Android.Manifest.Permission.ReadContacts, PERMISSION_REQ_CODE);
            if (hasPermission) {
                Intent pickContactIntent = new Intent(Intent.ActionPick, ContactsContract.Contacts.ContentUri);
                StartActivityForResult(pickContactIntent, PICK_CONTACT);
            } else {
                this.permissionCallback = () => PickFromContacts(onPick);
            }
        }

        #region screen control

        /// <summary>
        /// Only the icon changes; home-as-up stays enabled so the navigation click handler keeps
        /// firing.
        /// </summary>
        private void ShowBackButton(bool show) {
            SupportActionBar.SetHomeAsUpIndicator(show ? Resource.Drawable.ic_back_24dp : Resource.Drawable.ic_menu_black_24dp);
            SupportActionBar.SetDisplayHomeAsUpEnabled(true);
        }

        /// <summary>
        /// Screens shown in the secondary container instead of the pager. Back handling and
        /// IsBackButtonOn test membership here.
        /// </summary>
        private static readonly int[] SND_SCREENS = { SCREEN_SHOP, SCREEN_EDIT_CONTACT, SCREEN_FIRESTATION };

        /// <summary>
        /// Resets to the pager first, and the secondary cases switch over through ShowSndScreen.
        /// isMain then sets the back icon and the vMainScreens visibility. An id with no case still
        /// shows the pager, uses the menu icon and is appended to the history.
        /// </summary>
        private void ShowScreen(int screen, bool isFromBack = false) {
            vpMainScreens.Visibility = ViewStates.Visible;
            vSndScreens.Visibility = ViewStates.Gone;
            bool isMain = true;
            switch (screen) {
                case SCREEN_MAIN:
                    vpMainScreens.SetCurrentItem(0, false);
                    SelectTabIndicator(0);
                    ChangeTitle(Resource.String.messages);
                    break;
                case SCREEN_PHONES:
                    vpMainScreens.SetCurrentItem(1, false);
                    SelectTabIndicator(1);
                    ChangeTitle(Resource.String.phones);
                    break;
                case SCREEN_SETTINGS:
                    vpMainScreens.SetCurrentItem(2, false);
                    SelectTabIndicator(2);
                    ChangeTitle(Resource.String.settings);
                    // Settings reload every time this tab is shown.
                    _fSettings.Load();
                    break;
                case SCREEN_SHOP:
                    ShowSndScreen(SCREEN_SHOP);
                    ChangeTitle(Resource.String.shop);
                    isMain = false;
                    break;
                case SCREEN_EDIT_CONTACT:
                    ShowSndScreen(SCREEN_EDIT_CONTACT);
                    ChangeTitle(Resource.String.new_contact);
                    isMain = false;
                    break;
                case SCREEN_FIRESTATION:
                    ShowSndScreen(SCREEN_FIRESTATION);
                    ChangeTitle(Resource.String.nearest_firestation);
                    isMain = false;
                    break;
            }

            ShowBackButton(!isMain);
            vMainScreens.Visibility = isMain ? ViewStates.Visible : ViewStates.Gone;

            if (!isFromBack) {
                _historyStack.Add(screen);
            }
        }

        private void ShowSndScreen(int screen) {
            vpMainScreens.Visibility = ViewStates.Gone;
            vSndScreens.Visibility = ViewStates.Visible;

            switch (screen) {
                case SCREEN_SHOP:
                    // Task.Run(...).Wait() runs the load on a pool thread and blocks the caller
                    // until it ends, so the shop data is ready before the fragment is shown.
                    System.Threading.Tasks.Task.Run(() => _fShop.LoadItemsInfo()).Wait();
                    break;
                case SCREEN_EDIT_CONTACT:
                    // Null prepares an empty form for a new contact. LoadPhoneList passes an
                    // existing phone afterwards to switch the form to editing.
                    _fEditContact.PrepareForm(null);
                    break;
                case SCREEN_FIRESTATION:
                    System.Threading.Tasks.Task.Run(() => _fFirestation.Load()).Wait();
                    break;
            }

            // Exactly one of the three fragment views stays visible: the one matching the screen.
            _fShop.View.Visibility = (screen == SCREEN_SHOP) ? ViewStates.Visible : ViewStates.Gone;
            _fEditContact.View.Visibility = (screen == SCREEN_EDIT_CONTACT) ? ViewStates.Visible : ViewStates.Gone;
            _fFirestation.View.Visibility = (screen == SCREEN_FIRESTATION) ? ViewStates.Visible : ViewStates.Gone;
        }

        /// <summary>
        /// Public entry so other code can open the nearest fire-station screen, with its history
        /// entry and back icon.
        /// </summary>
        public void ShowFirestationsScreen() {
            ShowScreen(SCREEN_FIRESTATION);
        }

        #endregion

        private void ChangeTitle(int resId) {
            _toolbar.Title = GetString(resId);
        }

        private void ChangeTitle(string title) {
            _toolbar.Title = title;
        }

        /// <summary>
        /// Uses the same test as OnBackPressed, so the toolbar icon and the back key agree.
        /// </summary>
        private bool IsBackButtonOn() {
            int currScreen = _historyStack.LastOrDefault();
            return SND_SCREENS.Contains(currScreen);
        }

        #region test alarm

        /// <summary>
        /// Saves the typed number as a contact named "Test", stores the returned id under the
        /// "test_message" preference, then sends a "Test alarm" SMS to that number. An empty field
        /// does nothing. Any exception, including a failed send after the save, sets the preference
        /// to -1L.
        /// </summary>
        private void TestAlarm() {
            string phone = null;
            try {
                var tPhoneNumber = FindViewById<EditText>(Resource.Id.etAlarmTestNumber);
                phone = tPhoneNumber?.Text;
                if (!string.IsNullOrEmpty(phone)) {
                    var id = PhoneNumberStore.Set(new PhoneNumber() {
                        Name = "Test",
                        Phone = phone,
                    });
                    
                    _preferences.SetValue("test_message", id);

                    var smsManager = global::Android.Telephony.SmsManager.Default;
                    smsManager.SendTextMessage(phone, null, "Test alarm", null, null);
                }
            }
            catch (Exception) {
                _preferences.SetValue("test_message", -1L);
            }
        }
        #endregion

        private void LoadPhoneList() {
            // A new adapter is built on every load. Its item callback ignores null and opens the
            // edit form for the chosen phone.
            phoneAdapter = new PhoneListAdapter(this, PhoneNumberStore.Get(), PhoneNumberStore, (phone) => {
                if (phone == null) {
                    return;
                }

                ShowScreen(SCREEN_EDIT_CONTACT);
                // Set after ShowScreen, which sets the new-contact title for the edit screen.
                ChangeTitle(Resource.String.edit_contact);

                _fEditContact.PrepareForm(phone);
            });
            lvPhoneList.Adapter = phoneAdapter;
            phoneAdapter.NotifyDataSetChanged();
        }

        public void LoadAlarmRecords() {
            // load from DB
            var alarmRecords = dsAlarms.Get();
            
            // With no records, the promo text is the novelty string and its scroll view is shown.
            // Otherwise the text takes the first record's message, but the view is hidden.
            tvPromo.Text = alarmRecords.Count == 0 ? Resources.GetString(Resource.String.novelty) : alarmRecords[0].Message;
            svPromo.Visibility = alarmRecords.Count == 0 ? ViewStates.Visible : ViewStates.Gone;

            // get name for phone numbers
            Dictionary<string, string> contacts = new Dictionary<string, string>();
            foreach (var record in alarmRecords) {

                if (record == null) {
                    continue;
                }

                if (string.IsNullOrEmpty(record.Contact)) {
                    _analytics.TrackEvent("Invalid contact", "warning", "Contact is null!");
                    continue;
                }

                // If the lookup throws, including when it returns no contact and Name is read, the
                // exception is tracked. The record keeps its current ContactName, and nothing is
                // cached, so the next record with that number tries again.
                try {
                    if (!contacts.ContainsKey(record.Contact)) {
                        var contact = PhoneNumberStore.GetByPhone(record.Contact);
                        contacts.Add(record.Contact, contact.Name);
                    }

                    record.ContactName = contacts[record.Contact];
                } catch (Exception ex) {
                    _analytics.TrackException(ex);
                    continue;
                }
            }

            // The adapter receives the same record objects, now carrying contact names where
            // found.
            alarmsAdapter = new AlarmsListAdapter(this, alarmRecords, dsAlarms);
            lvAlarmRecords.Adapter = alarmsAdapter;
            alarmsAdapter.NotifyDataSetChanged();
        }

        /// <summary>
        /// Tab indices match the pager pages. Invisible rather than Gone keeps each indicator's
        /// space in the layout.
        /// </summary>
        private void SelectTabIndicator(int tab) {
            vIndicatorMessages.Visibility = (tab == 0) ? ViewStates.Visible : ViewStates.Invisible;
            vIndicatorPhones.Visibility = (tab == 1) ? ViewStates.Visible : ViewStates.Invisible;
            vIndicatorSettings.Visibility = (tab == 2) ? ViewStates.Visible : ViewStates.Invisible;
        }
    }
}
