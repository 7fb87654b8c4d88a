/*
 * Drives the phone host through scripted commands (taps, typed text, incoming SMS, GPS fixes and
 * waits) and checks the alarm screen through screen dumps and printed output. Each test first
 * seeds preferences and saves a station contact through the phone tab, so an SMS from that number
 * can raise the alarm. The tests then check which alarms open a screen, the sound, ringer and
 * keyguard state it sets, and the answer SMS and status events. They also cover the timed close,
 * the do-not-disturb filter it puts back, and the saved message list. The last test writes raw
 * rows into the alarms table and checks how each stored date form is read back.
 */
using System;
using System.Linq;
using Android.Content;
using Android.Runtime;
using Firestation.Shared;
using Firestation.Shared.Implementations;
using Firestation.Shared.Interfaces;
using LightInject;
using LorneVex.Core.Mobile.Interfaces;
using Xunit;

namespace Firebrigade.Tests
{
    public class AlarmTests : PhoneHostTest
    {
        /// <summary>
        /// The number saved as the station contact and used as the sender of every alarm SMS.
        /// </summary>
        private const string StationNumber = "+420777111222";

        /// <summary>
        /// The preferences are written before the host starts, so they are already in place when
        /// the app starts. The contact is then added through the UI, the same way a user adds one.
        /// </summary>
        private void StartWithStationSaved(params (string key, object value)[] preferences)
        {
            var prefs = new PreferenceStore(new Context());
            foreach (var (key, value) in preferences) prefs.SetValue(key, value);
            Host.Start();
            Run("tap tabPhones", "tap bAddContact", "type etName Station", $"type etPhone {StationNumber}", "tap bAdd");
        }

        /// <summary>
        /// Screens that are already finishing are not counted, so a closed alarm still being torn
        /// down reads as zero.
        /// </summary>
        private static int AlarmScreens => Phone.Activities.Count(a => a is Firebrigade.App.Android.AlertActivity && !a.IsFinishing);

        [Fact]
        public void AnSmsFromASavedNumberRaisesOneAlarmThatTheMessagesListKeeps()
        {
            StartWithStationSaved();

            // An SMS from a number that is not saved must not raise an alarm.
            Run("sms +420999000000 spam");
            Assert.Equal(0, AlarmScreens);

            // A second SMS from the station arrives two seconds later while the screen is still
            // open. The assertions below show it opens no second screen and leaves the first
            // message on display.
            var printed = Run($"sms {StationNumber} \"Fire at the mill\"", "wait 2", $"sms {StationNumber} again");
            Assert.Equal(1, AlarmScreens);
            var screen = Screen();
            Assert.Contains("tvMessage TextView \"Fire at the mill\"", screen);
            Assert.Contains("ringer Normal, music volume 15, sound alert (looping), vibrated 3x, wake lock held, keyguard off", screen);
            Assert.Contains("[answers] Alarm", printed);
            Assert.IsType<Firebrigade.App.Android.AlertActivity>(Plugin.CurrentActivity.CrossCurrentActivity.Current.Activity);

            // Closing the alarm turns the keyguard back on and adds a record with today's date and
            // the contact's name to the messages list.
            Run("tap ibClose");
            Assert.Contains("keyguard on", Screen());
            Assert.Contains($"tvRecContact TextView \"{DateTime.Now:dd.MM.yyyy} - {StationNumber} (Station)\"", Screen());
            Assert.Contains("tvRecContent TextView \"Fire at the mill\"", Screen());

            // Once the first screen is closed, a new SMS opens a fresh screen showing the new
            // text.
            Run($"sms {StationNumber} \"Second fire\"");
            Assert.Equal(1, AlarmScreens);
            Assert.Contains("tvMessage TextView \"Second fire\"", Screen());
        }

        [Fact]
        public void YesSilencesSendsThePositiveAnswerAndPublishesTheStatusWithEachFix()
        {
            // The token and profile id make the phone count as paired, which is needed for
            // statuses to be published. The qa_ keys give the answer number and the positive text,
            // and turn on sending it.
            StartWithStationSaved(("user_access_token", "paired"), ("user_profile_id", 42L),
                ("qa_phone", "+420600111222"), ("qa_message_pos", "Coming"), ("qa_message_pos_send", true));
            Run($"sms {StationNumber} Fire");

            // Tapping Yes sends the answer, disables the button and drops the ringer to vibrate
            // with the sound off.
            var printed = Run("tap bYes");
            Assert.Contains("[sms] sent to +420600111222: Coming", printed);
            Assert.Contains("bYes Button \"Yes\" (disabled)", Screen());
            Assert.Contains("ringer Vibrate, music volume 5, sound off", Screen());

            // The first status (Status 1) comes from Yes, and this GPS fix adds a second one
            // carrying its latitude. After the close below, a further fix adds nothing, so the
            // count stays at 2.
            Run("gps 49.5 17.25");
            var statuses = Events("data", "MemberStatusChanged");
            Assert.Equal(2, statuses.Count);
            Assert.Contains("\"Status\":1", statuses[0]);
            Assert.Contains("\"GpsLat\":49.5", statuses[1]);

            Run("tap ibClose", "gps 50.1 14.4");
            Assert.Equal(2, Events("data", "MemberStatusChanged").Count);
        }

        [Fact]
        public void NoSendsTheNegativeAnswerAndClosesToTheMainScreen()
        {
            StartWithStationSaved(("qa_phone", "+420600111222"), ("qa_message_neg", "Cannot"), ("qa_message_neg_send", true));
            Run($"sms {StationNumber} Fire");

            // Tapping No sends the negative text, returns to MainActivity and turns the sound off.
            Assert.Contains("[sms] sent to +420600111222: Cannot", Run("tap bNo"));
            Assert.Contains("== MainActivity", Screen());
            Assert.Contains("sound off", Screen());
        }

        [Fact]
        public void SilentModeRaisesTheScreenWithoutSoundOrVibration()
        {
            StartWithStationSaved(("silent_mode", true));
            Run($"sms {StationNumber} Fire", "wait 3");

            Assert.Contains("sound off, vibrated 0x", Screen());
            Assert.Contains("tvMessage TextView \"Fire\"", Screen());
        }

        [Fact]
        public void TheAlarmStopTimeClosesTheScreen()
        {
            // With alarm_stop set to 1, the screen is still open at 59 seconds and gone by 61. So
            // the value acts as minutes.
            StartWithStationSaved(("alarm_stop", 1));
            Run($"sms {StationNumber} Fire", "wait 59");
            Assert.Equal(1, AlarmScreens);

            Run("wait 2");
            Assert.Equal(0, AlarmScreens);
            var silenced = Screen();
            Assert.Contains("ringer Vibrate, music volume 5, sound off", silenced);
            // Three more seconds leave the screen dump unchanged, so the timed close is not
            // applied again.
            Run("wait 3");
            Assert.Equal(silenced, Screen());

            Run($"sms {StationNumber} Second");
            Assert.Equal(1, AlarmScreens);
            Assert.Contains("tvMessage TextView \"Second\"", Screen());
        }

        [Fact]
        public void TheUsersDoNotDisturbFilterIsPutBackAfterAnAnsweredAlarm()
        {
            StartWithStationSaved();
            // Access to the do-not-disturb policy is granted first, then the filter is set to
            // Priority. The alarm raises the filter to All, and answering and closing put Priority
            // back.
            Run("tap tvNotDisturbGranted");
            ((Android.App.NotificationManager)Phone.Application.GetSystemService(Context.NotificationService)).SetInterruptionFilter(Android.App.InterruptionFilter.Priority);

            Run($"sms {StationNumber} Fire");
            Assert.Contains("do not disturb filter All", Screen());
            Run("tap bYes", "tap ibClose");
            Assert.Contains("do not disturb filter Priority", Screen());
        }

        [Fact]
        public void AnAlarmScreenStartedWithoutExtrasStillRings()
        {
            StartWithStationSaved();
            // The activity is started directly, with no message extras, and must still ring.
            Phone.StartActivity(Phone.Application, new Intent(Phone.Application, typeof(Firebrigade.App.Android.AlertActivity)));

            Assert.Equal(1, AlarmScreens);
            Assert.Contains("sound alert (looping)", Screen());
        }

        [Fact]
        public void TheTestAlarmComesBackFromTheOwnNumberAndRemovesOnlyTheTestContact()
        {
            StartWithStationSaved();

            // A test alarm sent to the phone's own number comes back as an SMS and raises the
            // screen. Afterwards only the station contact is left in the store.
            Run("tap tabSettings", $"type etAlarmTestNumber {Phone.OwnNumber}", "tap bAlarmTestText");

            Assert.Contains("tvMessage TextView \"Test alarm\"", Screen());
            var numbers = AppScope.GetInstance<IPhoneNumbersStore>().Get();
            Assert.Equal(new[] { StationNumber }, numbers.Select(n => n.Phone));
        }

        [Fact]
        public void MessagesListNewestFirstAndDeletingTheLastShowsThePromoAgain()
        {
            StartWithStationSaved();
            Run($"sms {StationNumber} First", "tap ibClose");
            Run($"sms {StationNumber} Second", "tap ibClose");

            var screen = Screen();
            // The index of Second lies between 0 and the index of First, so Second is present and
            // listed above First (newest first).
            Assert.InRange(screen.IndexOf("\"Second\""), 0, screen.IndexOf("\"First\""));
            // Deleting the entry at index 1 twice empties the list, which brings the promo back.
            Run("tap bDelete 1", "tap bDelete 1");
            Assert.Contains("tvPromo", Screen());
        }

        [Fact]
        public void StoredAlarmDatesAreReadInEachFormTheyWereWrittenIn()
        {
            // The device's zone is not UTC.
            Environment.SetEnvironmentVariable("TZ", "Europe/Prague");
            // The cached zone data is cleared so that TimeZoneInfo.Local picks up the TZ value.
            // The finally block clears it again after unsetting TZ, so later tests see the default
            // zone.
            TimeZoneInfo.ClearCachedData();
            try
            {
                ReadStoredAlarmDates();
            }
            finally
            {
                Environment.SetEnvironmentVariable("TZ", null);
                TimeZoneInfo.ClearCachedData();
            }
        }

        private static void ReadStoredAlarmDates()
        {
            var scope = new Firebrigade.App.Android.AndroidContainerSetup(new Context()).CreateContainer().BeginScope();
            var db = scope.GetInstance<SQLiteHelper>().WritableDatabase;
            // Each date string is also stored as the message, so its parsed date can be looked up
            // by the original text.
            foreach (var date in new[] { "1136214245000", "Mon Jan 02 15:04:05 2006", "Mon Jan 02 15:04:05 Eastern Standard Time 2006", "2006-01-02", "yesterday" })
            {
                var values = new ContentValues();
                values.Put("date", date);
                values.Put("message", date);
                db.Insert("alarms", null, values);
            }

            var dates = scope.GetInstance<IAlarmsStore>().Get().ToDictionary(a => a.Message, a => a.Date);

            // Epoch milliseconds, a date without a zone read as a local wall-clock time, and a
            // named Eastern zone read with a -5 hour offset are all checked. A bare ISO date reads
            // back as that local date. The row whose date cannot be parsed is left out of the
            // results.
            Assert.Equal(DateTimeOffset.FromUnixTimeMilliseconds(1136214245000), dates["1136214245000"]);
            Assert.Equal(new DateTime(2006, 1, 2, 15, 4, 5), dates["Mon Jan 02 15:04:05 2006"].DateTime);
            Assert.Equal(new DateTimeOffset(2006, 1, 2, 15, 4, 5, TimeSpan.FromHours(-5)), dates["Mon Jan 02 15:04:05 Eastern Standard Time 2006"]);
            Assert.Equal(new DateTime(2006, 1, 2), dates["2006-01-02"].LocalDateTime.Date);
            Assert.False(dates.ContainsKey("yesterday"));
        }
    }
}
