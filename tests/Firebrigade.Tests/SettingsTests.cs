/*
 * Exercises the settings tab: the do-not-disturb permission, silent mode, quick-answer texts, the
 * ringtone choice and the alarm-stop picker, their persistence across a restart, and the paid flow
 * that adds custom mp3 alarm files. Sound files are one-byte files written into the phone's data
 * folder. Purchases go into the billing test list and are cleared on dispose. Restart starts a
 * second host on the same data folder so stored values can be read back. Ringtone values 0 to 2
 * are the built-in sounds, and a custom file is saved as its id plus 3.
 */
using System;
using System.IO;
using System.Linq;
using Android.Media;
using Android.Runtime;
using Firebrigade.Device;
using Firestation.Shared;
using Firestation.Shared.Interfaces;
using Firestation.Shared.Models;
using LightInject;
using LorneVex.Core.Mobile.Interfaces;
using Plugin.InAppBilling;
using Plugin.InAppBilling.Abstractions;
using Xunit;

namespace Firebrigade.Tests
{
    public class SettingsTests : PhoneHostTest, IDisposable
    {
        /// <summary>
        /// Both are resolved from AppScope on every access rather than cached.
        /// </summary>
        private static IPreferenceStore Prefs => AppScope.GetInstance<IPreferenceStore>();
        private static IAlarmFilesStore Files => AppScope.GetInstance<IAlarmFilesStore>();

        private string Sound(string name)
        {
            // A one-byte file is enough to give the tests a real path to pass to the picker and
            // the store.
            var path = Path.Combine(Phone.DataDir, name);
            File.WriteAllBytes(path, new byte[] { 1 });
            return path;
        }

        /// <summary>
        /// PurchaseToken is set to the product id. By default the purchase is not yet consumed, and
        /// the last test passes Consumed to contrast with that.
        /// </summary>
        private static void AddPurchase(string productId, ConsumptionState state = ConsumptionState.NoYetConsumed) =>
            InAppBillingImplementation.AddTestPurchase(new InAppBillingPurchase
            {
                Id = Guid.NewGuid().ToString(), ProductId = productId, PurchaseToken = productId,
                State = PurchaseState.Purchased, ConsumptionState = state, TransactionDateUtc = DateTime.UtcNow,
            });

        /// <summary>The app closed and opened again on the same data folder.</summary>
        private PhoneHost Restart()
        {
            // Reset clears the phone, so the data folder is saved first and set back afterwards,
            // and the new host opens the same data.
            var dataDir = Phone.DataDir;
            Phone.Reset();
            Phone.DataDir = dataDir;
            // The restarted host throws its printed lines away; the test reads its Screen instead.
            var host = new PhoneHost(_ => { });
            host.Start();
            return host;
        }

        /// <summary>
        /// Clears the purchases added through the static AddTestPurchase and then calls the base
        /// Dispose, which resets the phone.
        /// </summary>
        void IDisposable.Dispose()
        {
            InAppBillingImplementation.ClearTestPurchases();
            Dispose();
        }

        [Fact]
        public void DoNotDisturbAccessShowsAndSettingsChangedOnTheTabAreKeptAcrossARestart()
        {
            Host.Start();
            Run("tap tabSettings");
            // Before access is granted, the icon carries one tint and tvNotDisturbGranted is
            // shown; tapping the row swaps the icon and tint and removes that view.
            Assert.Contains("ivPermDoNotDisturb ImageView image ic_do_not_disturb_on_black_48dp #FFD32F2F", Screen());
            Assert.Contains("tvNotDisturbGranted TextView", Screen());
            Run("tap vPermDoNotDisturb");
            Assert.Contains("ivPermDoNotDisturb ImageView image ic_not_disturb_on_black_48dp #FF1B5E20", Screen());
            Assert.DoesNotContain("tvNotDisturbGranted", Screen());

            // Silent mode on. Positive send on, negative send tapped twice so it ends off. Ring 2
            // chosen. The alarm-stop picker is set to 5 and confirmed, then set to 9 and
            // cancelled, so 5 is what must stay.
            Run("tap cbSilentMode", "type etQAPhone +420777111222", "type etQAMessagePos Coming",
                "type etQAMessageNeg \"Not today\"", "tap cbQAMessagePosSend", "tap cbQAMessageNegSend", "tap cbQAMessageNegSend", "tap rbRing2",
                "tap bAlarmStop", "type npNumber 5", "dialog bOk",
                "tap bAlarmStop", "type npNumber 9", "dialog bCancel");
            // With silent mode on, the vibration box is unchecked and disabled.
            Assert.Contains("cbVibration CheckBox \"\" [ ] (disabled)", Screen());

            // The restarted app must show every value set above.
            var host = Restart();
            host.Execute("tap tabSettings");
            var screen = host.Screen();
            Assert.Contains("cbSilentMode CheckBox \"\" [x]", screen);
            Assert.Contains("cbVibration CheckBox \"\" [ ] (disabled)", screen);
            Assert.Contains("cbSound CheckBox \"\" [ ] (disabled)", screen);
            Assert.Contains("etQAPhone EditText \"+420777111222\"", screen);
            Assert.Contains("etQAMessagePos EditText \"Coming\"", screen);
            Assert.Contains("cbQAMessagePosSend CheckBox \"\" [x]", screen);
            Assert.Contains("etQAMessageNeg EditText \"Not today\"", screen);
            Assert.Contains("cbQAMessageNegSend CheckBox \"\" [ ]", screen);
            Assert.Contains("rbRing2 RadioButton \"\" [x]", screen);
            Assert.Contains("bAlarmStop Button \"5 minutes\"", screen);
            // Read from the restarted app's preferences: silent_mode is true, and alarm_stop holds
            // the confirmed 5, not the cancelled 9.
            Assert.True(Prefs.GetValue("silent_mode", false));
            Assert.Equal(5, Prefs.GetValue("alarm_stop", 0));
        }

        [Fact]
        public void APaidNewAlarmAddsAnMp3OnlyOnceAndItIsDeletedAfterTheConfirm()
        {
            Host.Start();
            var mp3 = Sound("siren.mp3");
            // One unconsumed new_alarm purchase is what lets the picker open.
            AddPurchase("new_alarm");

            // The .wav pick is refused with a toast, and the purchase is not used up.
            var output = Run("tap tabSettings", "tap bAddNewAlarm", $"file {Sound("siren.wav")}");
            Assert.Contains("[file picker] open", output);
            Assert.Contains("[toast] Only mp3 files can be used", output);

            // The refused pick kept the purchase: the picker opens again, and the stored sound uses it up.
            output = Run("tap bAddNewAlarm", $"file {mp3}");
            Assert.Contains("[file picker] open", output);
            Assert.Contains("rbAlarmItem RadioButton \"siren.mp3\" [ ]", Screen());
            // The stored file keeps the exact path that was picked.
            Assert.Equal(mp3, Files.Get().Single().FilePath);
            // The purchase is now used up, so a further tap opens no picker.
            Assert.DoesNotContain("[file picker] open", Run("tap bAddNewAlarm"));

            // A new purchase opens the picker again, but the same path is refused as a duplicate
            // and the store still holds one file.
            AddPurchase("new_alarm");
            Assert.Contains("[toast] This alarm already exists", Run("tap bAddNewAlarm", $"file {mp3}"));
            Assert.Single(Files.Get());

            // Answering no to the delete dialog keeps the file; the yes below deletes it and
            // removes its row.
            Run("tap ibQuitFile", "dialog no");
            Assert.Single(Files.Get());
            Run("tap ibQuitFile");
            Assert.Contains("dialog \"Delete the alarm siren.mp3?\"", Screen());
            Run("dialog yes");
            Assert.Empty(Files.Get());
            Assert.DoesNotContain("rbAlarmItem", Screen());
        }

        [Fact]
        public void BuiltInSoundsAreRingtones0To2AndEachFileIsOfferedOnceAsItsIdPlus3()
        {
            Host.Start();
            // Stored straight into the store under the signed-in user id, bypassing the purchase
            // flow; Set fills in file.Id, and the next file gets the following id.
            var file = new AlarmFile { Name = "horn.mp3", FilePath = Sound("horn.mp3"), AccountId = AppScope.GetInstance<Identity>().GetUserId() };
            Files.Set(file);
            var bellId = Files.Set(new AlarmFile { Name = "bell.mp3", FilePath = Sound("bell.mp3"), AccountId = file.AccountId });
            Assert.Equal(file.Id + 1L, bellId);

            Run("tap tabSettings", "tap rbAlarmItem");
            // Choosing the first custom row saves its id plus 3; an id of 1 would give 4, clear of
            // the built-in 0 to 2.
            Assert.Equal(file.Id + 3L, Prefs.GetValue("ringtone", 0L));
            Assert.Contains("rbAlarmItem RadioButton \"horn.mp3\" [x]", Screen());
            Assert.Contains("rbRing1 RadioButton \"\" [ ]", Screen());
            // The preview loops the file's own path; a second tap stops it.
            Assert.Contains($"[sound] playing {file.FilePath} (looping)", Run("tap ibPlayRing"));
            Assert.Contains("[sound] stopped", Run("tap ibPlayRing"));

            Run("tap rbRing3");
            // rbRing3 is built-in sound 2, saved as 2, and choosing it unselects the custom row.
            Assert.Equal(2L, Prefs.GetValue("ringtone", 0L));
            Assert.Contains("rbAlarmItem RadioButton \"horn.mp3\" [ ]", Screen());
            var output = Run("tap ibPlayRing");
            Assert.Contains("[sound] playing alarm_tw (looping)", output);
            // Previewing a built-in sound sets the music volume to 15; stopping sets the ringer to
            // vibrate and the volume to 5.
            Assert.Contains("[audio] Music volume 15", output);
            output = Run("tap ibPlayRing");
            Assert.Contains("[sound] stopped alarm_tw", output);
            Assert.Contains("[audio] ringer Vibrate", output);
            Assert.Contains("[audio] Music volume 5", output);

            Run("tap tabMessages", "tap tabSettings");
            // Splitting and subtracting one counts the rbAlarmItem rows: two files give two rows
            // even after the tab has loaded twice.
            Assert.Equal(2, Screen().Split("rbAlarmItem").Length - 1);
        }

        [Fact]
        public void AMissingCustomFileFallsBackToSound0()
        {
            Host.Start();
            var file = new AlarmFile { Name = "horn.mp3", FilePath = Sound("horn.mp3"), AccountId = AppScope.GetInstance<Identity>().GetUserId() };
            Files.Set(file);
            Run("tap tabSettings", "tap rbAlarmItem");

            // Gone from the store while chosen: the preview plays the first built-in sound.
            Files.Delete(file.Id);
            // The preference still holds the custom value; only the store row is gone.
            Assert.Contains("[sound] playing alarm_fw", Run("tap ibPlayRing"));
            // The second tap stops the preview.
            Run("tap ibPlayRing");

            // And the next load of the tab puts the choice back on sound 0 and saves it.
            Run("tap tabMessages", "tap tabSettings");
            // Reading with a default of -1 shows that 0 was actually written, not merely
            // defaulted.
            Assert.Contains("rbRing1 RadioButton \"\" [x]", Screen());
            Assert.Equal(0L, Prefs.GetValue("ringtone", -1L));
        }

        [Fact]
        public void OnASilentPhoneWithTheChosenFileGoneThePreviewAndTheAlarmPlayTheFirstBuiltInSound()
        {
            Host.Start();
            var file = new AlarmFile { Name = "horn.mp3", FilePath = Sound("horn.mp3"), AccountId = AppScope.GetInstance<Identity>().GetUserId() };
            Files.Set(file);
            // The contact is saved so the SMS from the same number below raises an alarm; ringer
            // silent sets the device's ringer mode to silent.
            Run("tap tabPhones", "tap bAddContact", "type etPhone +420777111222", "tap bAdd", "tap tabSettings", "tap rbAlarmItem", "ringer silent");
            // The store keeps its row, but the file on disk is gone.
            File.Delete(file.FilePath);

            var output = Run("tap ibPlayRing");
            Assert.Contains("[sound] playing alarm_fw (looping)", output);
            Assert.Contains("[audio] Music volume 15", output);
            Assert.Contains("[audio] Music volume 5", Run("tap ibPlayRing"));
            // After the preview the ringer is still silent.
            Assert.Contains("ringer Silent", Screen());

            // The SMS from the saved number raises the alert, which plays a looping sound even
            // with the ringer silent.
            Run("sms +420777111222 Fire");
            Assert.Contains("sound alert (looping)", Screen());
        }

        [Fact]
        public void WithoutAnUnusedNewAlarmPurchaseNoPickerOpensAndNothingIsAdded()
        {
            Host.Start();
            var mp3 = Sound("siren.mp3");
            Run("tap tabSettings");

            // Three cases that must each be declined: no purchase, only a remove-ads purchase, and
            // a new_alarm purchase already consumed. Nothing clears the purchases between
            // iterations, so they pile up.
            foreach (var purchase in new Action[] { () => { }, () => AddPurchase("remove_ads_6m"), () => AddPurchase("new_alarm", ConsumptionState.Consumed) })
            {
                purchase();
                var output = Run("tap bAddNewAlarm", $"file {mp3}");
                // The purchase is declined, so the file command that follows has no picker to land
                // in.
                Assert.Contains("[store] purchase of new_alarm declined", output);
                Assert.DoesNotContain("[file picker] open", output);
                Assert.Empty(Files.Get());
                Assert.DoesNotContain("rbAlarmItem", Screen());
            }
        }
    }
}
