/*
 * Shows a full-screen alarm screen over the lock screen when started with "message" and "phone"
 * extras, stores the alarm, announces it on the bus and plays a looping sound and a repeating
 * vibration with the music stream at maximum volume. OnCreate resolves its services from
 * App.ContainerScope, wires the Yes, No and close buttons, then calls Init, which uses the static
 * IsOn and IsClosed flags to allow only one live alarm screen. The Yes and No buttons can send a
 * preset SMS, then call SilentAll to stop the sound and restore the saved ringer mode and volume,
 * and publish a MemberStatusChanged carrying the chosen status, the latest GPS fix and a SHA-256
 * hash of the message. Location updates started in OnStart republish that status on each fix, and
 * OnDestroy releases the player, wake lock, keyguard lock, location updates and interruption
 * filter.
 */
using System;
using Android;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Locations;
using Android.Media;
using Android.OS;
using Android.Text;
using Android.Views;
using Android.Widget;
using LorneVex.Core.Mobile.Interfaces;
using Firestation.Shared;
using Firestation.Shared.Enums;
using Firestation.Shared.Extensions;
using Firestation.Shared.Helpers;
using Firestation.Shared.Interfaces;
using Firestation.Shared.Models;
using MassTransit;
using Firestation.Shared.Events;
using LightInject;

namespace Firebrigade.App.Android
{
    [Activity(
        Label = "AlertActivity",
        Theme = "@style/AppTheme.NoActionBar", Immersive = true,
        StateNotNeeded = true,
        NoHistory = true,
        ScreenOrientation = ScreenOrientation.Portrait,
        ParentActivity = typeof(MainActivity))]
    public class AlertActivity : Activity, ILocationListener
    {
        /// <summary>
        /// Static, so it is shared by every instance: true from Init until CloseAll or the stop
        /// timeout clears it.
        /// </summary>
        public static bool IsOn { get; set; }
        /// <summary>
        /// Static and set by CloseAll; OnCreate consumes it once and resets it to false.
        /// </summary>
        public static bool IsClosed { get; set; }

        private ImageButton ibClose;
        private TextView tvMessage;
        private Button bYes;
        private Button bNo;

        /// <summary>
        /// Stays null when silent mode is on or sounds are off, which is why SilentAll and
        /// OnDestroy check it.
        /// </summary>
        private global::Android.Media.MediaPlayer mPlayer;

        /// <summary>
        /// Loop flag read by VibrateAction; SilentAll clears it to end the vibration loop.
        /// </summary>
        private bool isVibrate;
        /// <summary>
        /// Ringer mode and music volume read in Init before they are forced to normal and maximum;
        /// SilentAll writes them back.
        /// </summary>
        private RingerMode aRingMode;
        private int aStreamVolume;

        private IAnalytics _analytics;
        private IAlarmsStore storeAlarms;
        private IBus _bus;
        private IPhoneNumbersStore _storePhoneNumbers;
        private IPreferenceStore _preferences;
        private IAlarmFilesStore _alarmFileStore;

        private PowerManager.WakeLock wakeLock;
        private KeyguardManager.KeyguardLock keyLock;

        /// <summary>
        /// Last chosen response, reused when a location fix republishes the status; it keeps the
        /// enum's default value until a button is pressed.
        /// </summary>
        MemberResponseStatus _status;
        double _gpsLat;
        double _gpsLng;
        /// <summary>
        /// SHA-256 of the alarm text, sent with every status message.
        /// </summary>
        string _hash;

        /// <summary>
        /// Null until the first successful SetInterruptionFilter call saves the user's filter.
        /// </summary>
        InterruptionFilter? _prevInterruptionFilter;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            SetContentView(Resource.Layout.activity_alert);
            // These flags wake the screen, keep it on and let the window show above the lock
            // screen.
            Window.AddFlags(
                 WindowManagerFlags.DismissKeyguard
                | WindowManagerFlags.TurnScreenOn
                | WindowManagerFlags.KeepScreenOn
                | WindowManagerFlags.ShowWhenLocked
                );

            App.OverrideContext(this);

            var scope = App.ContainerScope;
            _preferences = scope.GetInstance<IPreferenceStore>();
            storeAlarms = scope.GetInstance<IAlarmsStore>();
            _storePhoneNumbers = scope.GetInstance<IPhoneNumbersStore>();
            _analytics = scope.GetInstance<IAnalytics>();
            _bus = scope.GetInstance<IBus>();
            _alarmFileStore = scope.GetInstance<IAlarmFilesStore>();

            // After CloseAll, a relaunch returns to MainActivity and skips Init, so no sound,
            // storage or publishing happens for that launch.
            if (IsClosed)
            {
                Finish();

                var intent = new Intent(this, typeof(MainActivity));
                intent.AddFlags(ActivityFlags.ClearTop);
                StartActivity(intent);

                IsClosed = false;
                return;
            }

            _analytics.TrackEvent("Alarm", "alarm", "Alarm has been raised!", 0);

            global::Android.Util.Log.Info("Hasici", "Alarm has been raised!");

            tvMessage = FindViewById<TextView>(Resource.Id.tvMessage);
            bYes = FindViewById<Button>(Resource.Id.bYes);
            bNo = FindViewById<Button>(Resource.Id.bNo);
            ibClose = FindViewById<ImageButton>(Resource.Id.ibClose);

            // Yes disables both buttons so the answer is sent only once, silences the alarm but
            // leaves this screen open, and publishes Ok.
            bYes.Click += (v, a) =>
            {
                var b = (View)v;

                b.SetBackgroundResource(Resource.Drawable.border_yellow);
                b.Enabled = false;

                bNo.SetBackgroundResource(Resource.Drawable.border);
                bNo.Enabled = false;

                if (_preferences.GetValue("qa_message_pos_send", false))
                    SendQuickAnswer(true);

                SilentAll();
                PublishMemberStatusChanged(MemberResponseStatus.Ok);
            };

            // No also closes the screen; Finish only schedules destruction, so the NotAvailable
            // publish after CloseAll still runs.
            bNo.Click += (v, a) =>
            {
                var b = (View)v;

                b.SetBackgroundResource(Resource.Drawable.custom_grey);
                b.Enabled = false;

                bYes.Enabled = false;

                if (_preferences.GetValue("qa_message_neg_send", false))
                    SendQuickAnswer(false);

                SilentAll();
                CloseAll();
                PublishMemberStatusChanged(MemberResponseStatus.NotAvailable);
            };

            // Closing silences and leaves without publishing any status.
            ibClose.Click += (a, b) =>
            {
                SilentAll();
                CloseAll();
            };

            Init();
        }

        protected override void OnStart()
        {
            base.OnStart();

            // Location is requested only for a signed-in user, one with a non-empty access token.
            if (!string.IsNullOrEmpty(_preferences.GetUserAccessToken()))
            {
                var locationManager = LocationManager.FromContext(this);
                var criteria = new Criteria();

                // Updates come at most every 3000 ms or after 300 m of movement, using default
                // Criteria and this activity as listener.
                locationManager.RequestLocationUpdates(3000, 300, criteria, this, null);
            }
        }

        void Init()
        {
            // Guards against a second alarm screen while one is showing; IsOn is reset by CloseAll
            // and by the alarm-stop timeout.
            if (IsOn)
            {
                Finish();
                return;
            }

            // Set before anything else, so a second launch that arrives meanwhile finishes at
            // once.
            IsOn = true;

            var extras = Intent.Extras;
            var message = extras?.GetString("message");
            var phone = extras?.GetString("phone");

            // Extras are cleared after reading; with no extras message is null and is hashed as "".
            extras?.Clear();

            _hash = HashHelper.GetSha256Hash(message ?? string.Empty);

            var alarm = new AlarmRecord
            {
                Contact = phone,
                Message = message,
                Date = DateTimeOffset.Now
            };

            // The alarm is stored whatever the sound, vibration and silent-mode settings are.
            storeAlarms.Set(alarm);

            // alarm_stop is in minutes: 5 gives 5 * 60000 = 300000 ms before auto-stop; 0 or less
            // disables it.
            var stopTime = _preferences.GetValue("alarm_stop", 0);

            if (stopTime > 0)
            {
                new Handler().PostDelayed(() => RunOnUiThread(() =>
                {
                    // A screen already closed by its buttons leaves the guard to a later alarm.
                    if (IsFinishing) return;
                    IsOn = false;
                    SilentAll();
                    Finish();
                }), stopTime * 60000);
            }

            try
            {
                // Both ids come fresh from NewId; a failure is only tracked, so the alarm still
                // sounds.
                _bus.Publish(new AlarmAppeared(NewId.NextGuid().ToString(), NewId.NextGuid().ToString())
                {
                    Content = alarm.Message
                });
            }
            catch (Exception ex)
            {
                _analytics.TrackException(ex);
            }

            // Silent mode skips volume changes, vibration and sound; the screen, wake lock and
            // keyguard handling still run.
            var silentMode = _preferences.GetValue("silent_mode", false);

            var vibrations = _preferences.GetValue("vibrations", true);
            var soundsActivated = _preferences.GetValue("sounds", true);

            tvMessage.Text = message;

            if (!silentMode)
            {
                try
                {
                    // Lifts Do Not Disturb so the alarm sound is heard.
                    SetInterruptionFilter(InterruptionFilter.All);

                    var am = (global::Android.Media.AudioManager) GetSystemService(AudioService);
                    var streamMaxVol = am.GetStreamMaxVolume(global::Android.Media.Stream.Music);

                    // Saved before any change so SilentAll can restore the user's settings.
                    aRingMode = am.RingerMode;
                    aStreamVolume = am.GetStreamVolume(global::Android.Media.Stream.Music);

                    am.RingerMode = RingerMode.Normal;
                    // Flags 0 change the volume without showing volume UI.
                    am.SetStreamVolume(global::Android.Media.Stream.Music, streamMaxVol, 0);
                }
                catch (Exception ex)
                {
                    _analytics.TrackException(ex);
                }

                if (vibrations)
                {
                    var hand = new Handler();

                    isVibrate = true;

                    // The first pulse runs on the next handler turn; each pulse then schedules the
                    // next.
                    hand.Post(() => VibrateAction(hand));
                }

                if (soundsActivated)
                {
                    // 1 selects bell, 2 pager, and any other value below 3 alert; 3 and up index
                    // the stored files with an offset of 3, so 4 picks file 1, falling back to
                    // alert when no file is found or it cannot be opened.
                    var savedAlarm = _preferences.GetSavedAlarm();

                    if (savedAlarm < 3)
                    {
                        var resId = Resource.Raw.alert;

                        if (savedAlarm == 1)
                            resId = Resource.Raw.bell;
                        else if (savedAlarm == 2)
                            resId = Resource.Raw.pager;
                        mPlayer = global::Android.Media.MediaPlayer.Create(this, resId);
                    }
                    else
                    {
                        var sound = _alarmFileStore.Get(savedAlarm - 3);

                        if (sound == null)
                        {
                            mPlayer = global::Android.Media.MediaPlayer.Create(this, Resource.Raw.alert);
                        }
                        else
                        {
                            mPlayer =
                                global::Android.Media.MediaPlayer.Create(this, global::Android.Net.Uri.Parse(sound.FilePath))
                                ?? global::Android.Media.MediaPlayer.Create(this, Resource.Raw.alert);
                        }
                    }

                    // Loops until SilentAll stops it or OnDestroy releases it.
                    mPlayer.Looping = true;
                    mPlayer.Start();
                }
            }

            // Using the same value as mask turns these flags on, adding Fullscreen to the ones set
            // in OnCreate.
            Window.SetFlags(
                WindowManagerFlags.DismissKeyguard | WindowManagerFlags.TurnScreenOn | WindowManagerFlags.ShowWhenLocked | WindowManagerFlags.Fullscreen,
                WindowManagerFlags.DismissKeyguard | WindowManagerFlags.TurnScreenOn | WindowManagerFlags.ShowWhenLocked | WindowManagerFlags.Fullscreen);

            var powerManager = (PowerManager) GetSystemService(PowerService);
            // Held until OnDestroy; AcquireCausesWakeup turns the screen on at once.
            wakeLock = powerManager.NewWakeLock(
                (WakeLockFlags.ScreenBright | WakeLockFlags.AcquireCausesWakeup),
                "TAG");

            wakeLock.Acquire();
            var keyGuard = (KeyguardManager) GetSystemService(KeyguardService);
            keyLock = keyGuard.NewKeyguardLock("TAG");
            // Reenabled in OnDestroy.
            keyLock.DisableKeyguard();

            try
            {
                // A positive test_message id names a phone-number entry that is deleted once the
                // alarm has shown; -1 means none, and failures are only tracked.
                var testContactId = _preferences.GetValue("test_message", -1L);

                if (testContactId > 0)
                {
                    _storePhoneNumbers.Delete(testContactId);
                }
            }
            catch (Exception ex)
            {
                _analytics.TrackException(ex);
            }
        }

        /// <summary>
        /// Each 500 ms pulse posts the next one 1000 ms later, so vibration repeats about once a
        /// second; a callback already posted still gives one last pulse after isVibrate is cleared.
        /// </summary>
        void VibrateAction(Handler hand)
        {
            ((Vibrator) GetSystemService(VibratorService)).Vibrate(500);

            if (isVibrate)
            {
                hand.PostDelayed(() => VibrateAction(hand), 1000);
            }
        }

        protected override void OnDestroy()
        {
            try
            {
                // The sound is stopped here too in case Finish came without SilentAll.
                if (mPlayer != null)
                {
                    mPlayer.Stop();
                    mPlayer.Release();
                }

                // wakeLock is null when the activity finished before Init reached it.
                if (wakeLock != null)
                    wakeLock.Release();

                keyLock?.ReenableKeyguard();
                LocationManager.FromContext(this).RemoveUpdates(this);

                // Puts back the user's filter saved by the first change.
                if(_prevInterruptionFilter != null)
                    SetInterruptionFilter(_prevInterruptionFilter.Value);
            }
            catch (Exception ex)
            {
                _analytics.TrackException(ex);
            }

            base.OnDestroy();
        }

        /// <summary>
        /// Back is ignored so the alarm has to be answered or closed with the on-screen buttons.
        /// </summary>
        public override void OnBackPressed()
        {
            // nothing
        }

        /// <summary>
        /// Reports every key as handled, so keys such as volume never reach their default handling
        /// here.
        /// </summary>
        public override bool OnKeyDown(Keycode keyCode, KeyEvent @event)
        {
            return true;
        }

        public override bool OnKeyUp(Keycode keyCode, KeyEvent @event)
        {
            return true;
        }

        /// <summary>
        /// Does nothing below Android 6.0 or when the user has not granted notification policy
        /// access.
        /// </summary>
        void SetInterruptionFilter(InterruptionFilter filter = InterruptionFilter.All)
        {
            // Check if the notification policy access has been granted for the app
            // This is required for android >= 6.0
            if (Build.VERSION.SdkInt >= BuildVersionCodes.M)
            {
                var nManager = (NotificationManager)GetSystemService(NotificationService);

                if (nManager.IsNotificationPolicyAccessGranted)
                {
                    // Only the first call saves the filter, so the user's own is put back in OnDestroy.
                    _prevInterruptionFilter = _prevInterruptionFilter ?? nManager.CurrentInterruptionFilter;
                    nManager.SetInterruptionFilter(filter);
                }
            }
        }

        /// <summary>
        /// Stops vibration and sound without releasing the player, which OnDestroy does, then
        /// restores the ringer mode and volume saved in Init when not in silent mode.
        /// </summary>
        void SilentAll()
        {
            isVibrate = false;

            if (mPlayer != null)
                mPlayer.Stop();

            var silentMode = _preferences.GetValue("silent_mode", false);

            var vibrations = _preferences.GetValue("vibrations", true);
            var soundsActivated = _preferences.GetValue("sounds", true);

            if (!silentMode && (soundsActivated || vibrations))
            {
                try
                {
                    // Only the first call saves a filter, so this keeps alarms audible; the user's
                    // filter is restored in OnDestroy.
                    SetInterruptionFilter(InterruptionFilter.All);

                    var am = (global::Android.Media.AudioManager) GetSystemService(AudioService);
                    am.RingerMode = aRingMode;
                    am.SetStreamVolume(global::Android.Media.Stream.Music, aStreamVolume, 0);
                }
                catch (Exception ex)
                {
                    _analytics.TrackException(ex);
                }
            }
        }

        /// <summary>
        /// NewTask with ClearTop brings MainActivity forward and clears activities stacked above
        /// it.
        /// </summary>
        void CloseAll()
        {
            // IsClosed makes the next relaunch of this activity return to the main screen instead of
            // alarming; SmsReceiver clears it for a new alarm.
            IsOn = false;
            IsClosed = true;

            Finish();

            var intent = new Intent(this, typeof(MainActivity));
            intent.AddFlags(ActivityFlags.NewTask | ActivityFlags.ClearTop);
            StartActivity(intent);
        }

        /// <summary>
        /// Returns false when qa_phone or the chosen message is empty or sending throws; the
        /// callers ignore the result.
        /// </summary>
        bool SendQuickAnswer(bool isPositive)
        {
            var phone = _preferences.GetValue("qa_phone", "");
            var msg = _preferences.GetValue(isPositive ? "qa_message_pos" : "qa_message_neg", "");

            if (string.IsNullOrEmpty(phone) || string.IsNullOrEmpty(msg))
            {
                return false;
            }

            try
            {
                var smsManager = global::Android.Telephony.SmsManager.Default;
                smsManager.SendTextMessage(phone, null, msg, null, null);
            }
            catch (Exception ex)
            {
                _analytics.TrackException(ex);

                return false;
            }

            return true;
        }

        /// <summary>
        /// A null status keeps the previous one, which location updates rely on; nothing is sent
        /// when the profile id is 0 or less, and bus errors are only tracked.
        /// </summary>
        void PublishMemberStatusChanged(MemberResponseStatus? status = default(MemberResponseStatus?))
        {
            if (status.HasValue)
                _status = status.Value;

            var memberId = _preferences.GetUserProfileId();

            if (memberId <= 0)
                return;

            try
            {
                var msg = new MemberStatusChanged(memberId.ToString())
                {
                    Status = _status,
                    GpsLat = _gpsLat,
                    GpsLng = _gpsLng,
                    Hash = _hash
                };

                _bus.Publish(msg);
            }
            catch (Exception ex)
            {
                _analytics.TrackException(ex);
            }
        }

        #region ILocationListener

        /// <summary>
        /// Each non-null fix stores its coordinates and republishes the current status with them.
        /// </summary>
        public void OnLocationChanged(Location location)
        {
            if (location != null)
            {
                _gpsLat = location.Latitude;
                _gpsLng = location.Longitude;

                PublishMemberStatusChanged();
            }
        }

        /// <summary>
        /// The other listener callbacks need no handling.
        /// </summary>
        public void OnProviderDisabled(string provider)
        {
        }

        public void OnProviderEnabled(string provider)
        {
        }

        public void OnStatusChanged(string provider, Availability status, Bundle extras)
        {
        }

        #endregion
    }
}
