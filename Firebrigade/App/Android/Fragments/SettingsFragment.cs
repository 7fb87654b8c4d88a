/*
 * Settings screen for the alarm sound, silent mode, vibration, sound, quick-answer phone and
 * messages, the status icon and an alarm auto-stop time. Each setting is saved to preferences as
 * soon as its control changes. OnCreateView binds the views and attaches the saving handlers, and
 * Load then pushes the saved values back into the controls. Alarm choices share one numbering:
 * tags 0 to 2 are the built-in sounds, and a user file with store id n gets n + 3, which is the
 * value kept under ringtone and read by PlayAlarm.
 */
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Media;
using Android.OS;
using Android.Views;
using Android.Widget;
using Firebrigade.App.Android.Helpers;
using Firebrigade.App.Android.Implementations;
using Firestation.Shared;
using Firestation.Shared.Extensions;
using Firestation.Shared.Helpers;
using Firestation.Shared.Interfaces;
using Firestation.Shared.Models;
using Plugin.FilePicker;
using Plugin.FilePicker.Abstractions;
using LorneVex.Core.Mobile.Interfaces;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using LightInject;

namespace Firebrigade.App.Android.Fragments
{
    public class SettingsFragment : global::Android.Support.V4.App.Fragment
    {
        private MainActivity _activity;
        private IAnalytics _analytics;
        private IPreferenceStore _preferences;
        private IAlarmFilesStore _alarmFilesStore;
        private Identity _identity;
        private Payments _payments;

        private RadioButton rbRing1, rbRing2, rbRing3;
        private ImageButton ibPlayRing;
        private View vPermDoNotDisturb;
        private ImageView ivPermDoNotDisturb;
        private CheckBox cbSilentMode, cbVibration, cbSound;
        private EditText etQAPhone, etQAMessagePos, etQAMessageNeg;
        private CheckBox cbQAMessagePosSend, cbQAMessageNegSend;
        private Button bAlarmStop, bNewAlarm;
        private RadioGroup rgAlarms;
        private Button bFirestations;
        /// <summary>
        /// Radio buttons in display order, built-ins first, then one for each stored file;
        /// UpdateSelectedAlarm checks the one whose tag matches the chosen alarm.
        /// </summary>
        private readonly List<RadioButton> alarmRadioButtons = new List<RadioButton>();
        private CheckBox cbStatusIcon;
        /// <summary>
        /// Player, playing flag, and the ringer mode and music volume saved at start are shared
        /// between the two branches of PlayAlarm, so stopping can restore the phone's audio state.
        /// </summary>
        private MediaPlayer mPlayer = null;
        private bool isAlarmPlaying = false;
        private RingerMode aRingMode;
        private int aStreamVolume;
        private IFilePicker filePicker;

        public override View OnCreateView(global::Android.Views.LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            _activity = (MainActivity)Activity;

            var scope = App.ContainerScope;
            _analytics = scope.GetInstance<IAnalytics>();
            _preferences = scope.GetInstance<IPreferenceStore>();
            _alarmFilesStore = scope.GetInstance<IAlarmFilesStore>();
            _identity = scope.GetInstance<Identity>();
            _payments = scope.GetInstance<Payments>();
            var view = inflater.Inflate(Resource.Layout.fragment_settings, container, false);

            rbRing1 = view.FindViewById<RadioButton>(Resource.Id.rbRing1);
            rbRing2 = view.FindViewById<RadioButton>(Resource.Id.rbRing2);
            rbRing3 = view.FindViewById<RadioButton>(Resource.Id.rbRing3);
            ibPlayRing = view.FindViewById<ImageButton>(Resource.Id.ibPlayRing);
            cbSilentMode = view.FindViewById<CheckBox>(Resource.Id.cbSilentMode);
            cbVibration = view.FindViewById<CheckBox>(Resource.Id.cbVibration);
            cbSound = view.FindViewById<CheckBox>(Resource.Id.cbSound);
            etQAPhone = view.FindViewById<EditText>(Resource.Id.etQAPhone);
            etQAMessagePos = view.FindViewById<EditText>(Resource.Id.etQAMessagePos);
            etQAMessageNeg = view.FindViewById<EditText>(Resource.Id.etQAMessageNeg);
            cbQAMessagePosSend = view.FindViewById<CheckBox>(Resource.Id.cbQAMessagePosSend);
            cbQAMessageNegSend = view.FindViewById<CheckBox>(Resource.Id.cbQAMessageNegSend);
            rgAlarms = view.FindViewById<RadioGroup>(Resource.Id.rgAlarms);
            bFirestations = view.FindViewById<Button>(Resource.Id.bFirestations);
            bFirestations.Click += (a, b) => _activity.ShowFirestationsScreen();
            vPermDoNotDisturb = view.FindViewById(Resource.Id.vPermDoNotDisturb);
            vPermDoNotDisturb.Click += (a, b) => PermissionHelper.CheckDoNotDisturb(_activity, false);
            ivPermDoNotDisturb = view.FindViewById<ImageView>(Resource.Id.ivPermDoNotDisturb);
            bAlarmStop = view.FindViewById<Button>(Resource.Id.bAlarmStop);
            bAlarmStop.Click += (a, b) => ShowNumberPicker();
            bNewAlarm = view.FindViewById<Button>(Resource.Id.bAddNewAlarm);
            bNewAlarm.Click += async (a, b) => await ProceedNewAlarm();
            // Tags hold the alarm number compared in UpdateSelectedAlarm; the built-ins use 0, 1
            // and 2.
            rbRing1.Tag = 0;
            rbRing1.Click += (a, b) => SetRingAlarm(0);
            rbRing2.Tag = 1;
            rbRing2.Click += (a, b) => SetRingAlarm(1);
            rbRing3.Tag = 2;
            rbRing3.Click += (a, b) => SetRingAlarm(2);
            ibPlayRing.Click += (a, b) => PlayAlarm();
            // Silent mode forces vibration and sound off, or back on, through their own
            // handlers, which save them.
            cbSilentMode.CheckedChange += (v, arg) =>
            {
                _preferences.SetValue("silent_mode", arg.IsChecked);
                cbVibration.Enabled = !arg.IsChecked;
                cbSound.Enabled = !arg.IsChecked;
                cbVibration.Checked = !arg.IsChecked;
                cbSound.Checked = !arg.IsChecked;
            };
            cbVibration.CheckedChange += (v, arg) => _preferences.SetValue("vibrations", arg.IsChecked);
            cbSound.CheckedChange += (v, arg) => _preferences.SetValue("sounds", arg.IsChecked);
            etQAPhone.AfterTextChanged += (v, args) => _preferences.SetValue("qa_phone", args.Editable.ToString());
            cbQAMessagePosSend.CheckedChange += (v, arg) => _preferences.SetValue("qa_message_pos_send", arg.IsChecked);
            cbQAMessageNegSend.CheckedChange += (v, arg) => _preferences.SetValue("qa_message_neg_send", arg.IsChecked);
            etQAMessagePos.AfterTextChanged += (v, args) => _preferences.SetValue("qa_message_pos", args.Editable.ToString());
            etQAMessageNeg.AfterTextChanged += (v, args) => _preferences.SetValue("qa_message_neg", args.Editable.ToString());
            cbStatusIcon = view.FindViewById<CheckBox>(Resource.Id.cbStatusIcon);
            // The status icon option is hidden from Android 8.0 (API 26) on.
            cbStatusIcon.Visibility = Build.VERSION.SdkInt >= BuildVersionCodes.O ? ViewStates.Gone : ViewStates.Visible;
            // Turning the option on or off also shows or hides the app notification at once.
            cbStatusIcon.CheckedChange += (_, a) =>
            {
                _preferences.SetValue("show_status_icon", a.IsChecked);
                if (a.IsChecked)
                {
                    NotificationHelper.ShowAppNotification(_activity);
                }
                else
                {
                    NotificationHelper.HideAppNotification(_activity);
                }
            };
            filePicker = CrossFilePicker.Current;

            // The firestations button is hidden, and for German or Polish device locales the
            // add-alarm row and button are hidden too.
            bFirestations.Visibility = ViewStates.Gone;
            if (Java.Util.Locale.Default.Language == "de" || Java.Util.Locale.Default.Language == "pl")
            {
                view.FindViewById(Resource.Id.llAddAlarm).Visibility = ViewStates.Gone;
                bNewAlarm.Visibility = ViewStates.Gone;
            }

            return view;
        }

        public void Load()
        {
            // The do-not-disturb access state is passed to the activity and shown as an icon,
            // green when granted and red when not.
            var hasApiPermission = PermissionHelper.HasDoNotDisturb(_activity);
            _activity.UpdateNotDisturbNotGranted(hasApiPermission);

            ivPermDoNotDisturb.SetImageResource(hasApiPermission ? Resource.Drawable.ic_not_disturb_on_black_48dp : Resource.Drawable.ic_do_not_disturb_on_black_48dp);
            ivPermDoNotDisturb.SetColorFilter(new Color(global::Android.Support.V4.Content.ContextCompat.GetColor(_activity, hasApiPermission ? Resource.Color.green_dark : Resource.Color.red)));

            var silentModeOn = _preferences.GetValue("silent_mode", false);
            var useVibration = _preferences.GetValue("vibrations", true);
            var useSound = _preferences.GetValue("sounds", true);
            // Setting Checked fires the handlers attached in OnCreateView, which write the values
            // back. Silent mode is set first, so the saved vibration and sound values assigned
            // next override what its handler forces.
            cbSilentMode.Checked = silentModeOn;
            cbVibration.Checked = useVibration;
            cbSound.Checked = useSound;
            var qaPhone = _preferences.GetValue("qa_phone", string.Empty);
            var qaMessagePos = _preferences.GetValue("qa_message_pos", string.Empty);
            var qaMessageNeg = _preferences.GetValue("qa_message_neg", string.Empty);
            // Assigning Text also triggers the AfterTextChanged handlers, which save the same text
            // again.
            etQAPhone.Text = qaPhone;
            etQAMessagePos.Text = qaMessagePos;
            etQAMessageNeg.Text = qaMessageNeg;
            // With no saved choice, sending defaults to on only when both the phone and that
            // message are filled; for example, a phone number with an empty positive message gives
            // off.
            cbQAMessagePosSend.Checked = _preferences.GetValue("qa_message_pos_send", qaPhone.Length > 0 && qaMessagePos.Length > 0);
            cbQAMessageNegSend.Checked = _preferences.GetValue("qa_message_neg_send", qaPhone.Length > 0 && qaMessageNeg.Length > 0);
            cbStatusIcon.Checked = _preferences.GetValue("show_status_icon", false);
            UpdateAlarmStopButton();
            LoadAvailableAlarms();
        }

        /// <summary>
        /// Uses an existing purchase or asks to pay for one. The purchase is consumed only when a
        /// file was actually added, so cancelling the picker or choosing a rejected file leaves it
        /// unused.
        /// </summary>
        private async Task ProceedNewAlarm()
        {
            bool shouldPickNewAlarm = await _payments.CheckNewAlarmPurchased();
            if (!shouldPickNewAlarm)
            {
                shouldPickNewAlarm = await _payments.PayAddNewAlarm();
            }
            if (shouldPickNewAlarm)
            {
                if (await PickNewAlarmFile())
                {
                    await _payments.ConsumeAddAlarm();
                }
            }
        }

        private void LoadAvailableAlarms()
        {
            // The three built-in buttons are the first list entries and the first three children
            // of the group.
            alarmRadioButtons.Clear();
            alarmRadioButtons.Add(rbRing1);
            alarmRadioButtons.Add(rbRing2);
            alarmRadioButtons.Add(rbRing3);
            var availableAlarms = _alarmFilesStore.Get();

            // Custom rows are rebuilt whenever old ones exist or the store holds files, so deleted
            // files disappear and new ones appear.
            if (rgAlarms.ChildCount > 3 || availableAlarms.Count() > 0)
            {
                // From the last row down, so each removal leaves the rows still to remove in place.
                for (int i = rgAlarms.ChildCount - 1; i >= 3; i--)
                {
                    rgAlarms.RemoveView(rgAlarms.GetChildAt(i));
                }
                var layoutInflater = LayoutInflater.FromContext(_activity);

                foreach (var alarmItem in availableAlarms)
                {
                    var alarmView = layoutInflater.Inflate(Resource.Layout.fragment_settings_alarm_item, null);
                    var rbAlarm = alarmView.FindViewById<RadioButton>(Resource.Id.rbAlarmItem);
                    rbAlarm.Text = alarmItem.Name;
                    // Example: a stored file with id 5 gets tag 8, and choosing it saves 8 as the
                    // ringtone.
                    rbAlarm.Tag = alarmItem.Id + 3; // FirstFileIndex
                    rbAlarm.Click += (a, b) => SetRingAlarm(alarmItem.Id + 3);
                    alarmView.FindViewById<ImageButton>(Resource.Id.ibQuitFile).Click += (a, b) => DeleteAlarmFile(alarmItem.Id);
                    alarmRadioButtons.Add(rbAlarm);
                    rgAlarms.AddView(alarmView);
                }
            }

            var savedAlarm = _preferences.GetSavedAlarm();
            // A saved custom choice above 3 whose file is no longer in the store is reset to 0,
            // both in preferences and on screen; for example, saved 8 with file 5 deleted becomes
            // 0.
            if (savedAlarm > 3 && _alarmFilesStore.Get(savedAlarm - 3) == null)
            {
                _preferences.SetValue("ringtone", 0L);
                savedAlarm = 0;
            }
            UpdateSelectedAlarm(savedAlarm);
        }

        /// <summary>
        /// Does nothing if the id is unknown. Otherwise it asks for confirmation with the file's
        /// name, and on yes deletes the file and rebuilds the list, which also re-checks the saved
        /// choice.
        /// </summary>
        private void DeleteAlarmFile(long fileId)
        {
            var dirFile = _alarmFilesStore.Get(fileId);
            if (dirFile == null)
                return;
            var alert = new AlertDialog.Builder(_activity);
            alert.SetMessage(string.Format(_activity.GetString(Resource.String.confirm_delete_alarm), dirFile.Name));
            alert.SetPositiveButton(Resource.String.button_yes, (d, _) =>
            {
                _alarmFilesStore.Delete(fileId);
                (d as AlertDialog)?.Dismiss();
                LoadAvailableAlarms();
            });
            alert.SetNegativeButton(Resource.String.button_no, (d, _) => (d as AlertDialog)?.Dismiss());
            var dialog = alert.Create();
            dialog.RequestWindowFeature((int)WindowFeatures.NoTitle);
            dialog.Show();
        }

        /// <summary>
        /// Toggles a preview of the saved alarm. Starting saves the ringer mode and music volume,
        /// forces normal ringer mode and maximum volume, and loops the sound. Stopping releases the
        /// player and restores both saved values.
        /// </summary>
        private void PlayAlarm()
        {
            var audioManager = (AudioManager)_activity.GetSystemService(Context.AudioService);

            if (isAlarmPlaying)
            {
                if (mPlayer != null)
                {
                    mPlayer.Stop();
                    mPlayer.Release();
                }
                ibPlayRing.SetImageResource(Resource.Drawable.ic_play_arrow_black_24dp);
                isAlarmPlaying = false;
                audioManager.RingerMode = aRingMode;
                // Flag 0 sets the volume without showing the system volume UI.
                audioManager.SetStreamVolume(Stream.Music, aStreamVolume, 0);
            }
            else
            {
                // Store the current ringer status
                var streamMaxVol = audioManager.GetStreamMaxVolume(Stream.Music);
                aRingMode = audioManager.RingerMode;
                aStreamVolume = audioManager.GetStreamVolume(Stream.Music);
                // Set it to max volume; without do-not-disturb access a silent phone keeps its ringer
                // mode, and the preview still plays on the music stream.
                try
                {
                    audioManager.RingerMode = RingerMode.Normal;
                }
                catch (System.Exception ex)
                {
                    _analytics.TrackException(ex);
                }
                audioManager.SetStreamVolume(Stream.Music, streamMaxVol, 0);
                // Play the alarm
                var savedAlarm = _preferences.GetSavedAlarm();
                // Choices below 3 map to the built-in raw sounds: 1 and 2 pick their own, and 0 or
                // any other value below 3 uses the first. From 3 up, the file with id choice minus
                // 3 is used, and a missing file or one MediaPlayer cannot open falls back to the
                // first built-in sound.
                if (savedAlarm < 3)
                {
                    var fileId = Resource.Raw.alarm_fw;
                    if (savedAlarm == 1)
                    {
                        fileId = Resource.Raw.alarm_nw;
                    }
                    else if (savedAlarm == 2)
                    {
                        fileId = Resource.Raw.alarm_tw;
                    }
                    mPlayer = MediaPlayer.Create(_activity, fileId);
                }
                else
                {
                    var customAlarm = _alarmFilesStore.Get(savedAlarm - 3);
                    if (customAlarm == null)
                    {
                        mPlayer = MediaPlayer.Create(_activity, Resource.Raw.alarm_fw);
                    }
                    else
                    {
                        mPlayer = MediaPlayer.Create(_activity, global::Android.Net.Uri.Parse(customAlarm.FilePath))
                            ?? MediaPlayer.Create(_activity, Resource.Raw.alarm_fw);
                    }
                }
                mPlayer.SetAudioStreamType(Stream.Music);
                // Looping keeps the preview running until the button is pressed again.
                mPlayer.Looping = true;
                mPlayer.Start();
                ibPlayRing.SetImageResource(Resource.Drawable.ic_stop_black_24dp);
                isAlarmPlaying = true;
            }
        }

        /// <summary>
        /// Zero means no auto-stop and shows the not-set text; otherwise the label is the number
        /// followed by the minutes text, for example 15 minutes.
        /// </summary>
        private void UpdateAlarmStopButton()
        {
            var alarmStop = GetAlarmStop();
            bAlarmStop.Text = alarmStop == 0 ? Resources.GetString(Resource.String.not_set) : $"{alarmStop} {Resources.GetString(Resource.String.minutes)}";
        }

        private void ShowNumberPicker()
        {
            // The picker starts at the current value, and its callback saves the new value and
            // refreshes the button label.
            var numberPickerFragment = new NumberPickerFragment
            {
                AfterChange = a =>
                {
                    SetAlarmStop(a);
                    UpdateAlarmStopButton();
                }
            };
            numberPickerFragment.SetInitVal(GetAlarmStop());
            numberPickerFragment.Show(_activity.SupportFragmentManager, "NumberPicker");
        }

        /// <summary>
        /// Returns true only when a new file was stored. Cancelling, a path not ending in .mp3, a
        /// duplicate or any exception returns false, and exceptions are reported to analytics.
        /// </summary>
        private async Task<bool> PickNewAlarmFile()
        {
            var isOk = false;
            try
            {
                var pickedFile = await filePicker.PickFile();
                if (pickedFile == null)
                {
                    return false;
                }
                // The extension test ignores case, so Siren.MP3 is accepted.
                if (!pickedFile.FilePath.EndsWith(".mp3", System.StringComparison.OrdinalIgnoreCase))
                {
                    Toast.MakeText(_activity, Resource.String.alarm_file_only_mp3, ToastLength.Long).Show();
                    return false;
                }
                var alarms = _alarmFilesStore.Get();
                // A file counts as a duplicate if either its path or its file name matches a
                // stored one.
                if (alarms.Any(a => a.FilePath == pickedFile.FilePath || a.Name == pickedFile.FileName))
                {
                    Toast.MakeText(_activity, Resource.String.alarm_already_exists, ToastLength.Long).Show();
                    return false;
                }
                var file = new AlarmFile
                {
                    Name = pickedFile.FileName,
                    FilePath = pickedFile.FilePath,
                    AccountId = _identity.GetUserId()
                };
                // Success needs a positive result from the store's Set. The list is rebuilt either
                // way, so a stored file gets its row.
                isOk = _alarmFilesStore.Set(file) > 0;
                LoadAvailableAlarms();
            }
            catch (System.Exception ex)
            {
                _analytics.TrackException(ex);
            }
            return isOk;
        }

        /// <summary>
        /// Updates the checked radio button first, then saves the choice as a long under ringtone.
        /// </summary>
        private void SetRingAlarm(long alarmId)
        {
            UpdateSelectedAlarm(alarmId);
            _preferences.SetValue("ringtone", alarmId);
        }

        private void UpdateSelectedAlarm(long alarmId)
        {
            for (int i = 0; i < alarmRadioButtons.Count; i++)
            {
                alarmRadioButtons[i].Checked = (int)alarmRadioButtons[i].Tag == alarmId;
            }
        }

        private void SetAlarmStop(int minutes)
        {
            _preferences.SetValue("alarm_stop", minutes);
        }

        /// <summary>
        /// The auto-stop time is kept in minutes under alarm_stop, and reads as 0 when unset.
        /// </summary>
        private int GetAlarmStop()
        {
            return _preferences.GetValue<int>("alarm_stop", 0);
        }
    }
}
