/*
 * Checks the app's main screen as the phone host renders it. The tests cover what a fresh start
 * shows, how tabs, the drawer, a secondary screen and back move between views, and that a hide-ads
 * time still ahead keeps the banner away. Each test starts the host and inspects Screen() or the
 * output Run returns.
 */
using System;
using Android.Content;
using Firestation.Shared.Implementations;
using Xunit;

namespace Firebrigade.Tests
{
    public class PhoneTests : PhoneHostTest
    {
        [Fact]
        public void StartShowsTheMessagesTabWithPromoTabsBannerAndTheServiceNotification()
        {
            Host.Start();

            var screen = Screen();
            Assert.Contains("== MainActivity \"Messages\"", screen);
            Assert.Contains("tvPromo TextView \"No alarms yet.", screen);
            Assert.Contains("vIndicatorMessages", screen);
            Assert.Contains("tabPhones", screen);
            Assert.Contains("tabSettings", screen);
            Assert.Contains("banner (blank ad, loaded)", screen);
            Assert.Contains("foreground service ReceiverService", screen);
        }

        [Fact]
        public void TabsDrawerSecondaryScreenAndBackNavigate()
        {
            Host.Start();

            Run("tap tabPhones");
            // A tab shows its title with the menu icon; the secondary Shop screen below swaps it
            // for the back icon.
            Assert.Contains("\"Phones\" [ic_menu_black_24dp]", Screen());
            Assert.Contains("vIndicatorPhones", Screen());
            Assert.DoesNotContain("vIndicatorMessages", Screen());

            Run("nav");
            Assert.Contains("drawer open", Screen());
            // Back first closes an open drawer rather than leaving the screen.
            Run("back");
            Assert.Contains("drawer closed", Screen());

            Run("menu nav_shop");
            Assert.Contains("\"Shop\" [ic_back_24dp]", Screen());
            // On the secondary screen nav acts as up and returns to the Phones tab.
            Run("nav");
            Assert.Contains("\"Phones\" [ic_menu_black_24dp]", Screen());

            Assert.Contains("market://details", Run("menu nav_rate"));
            Run("back");
            // Back from the main screen leaves the app for the home screen.
            Assert.Contains("home screen", Screen());
        }

        [Fact]
        public void BannerStaysHiddenWhileTheHideAdsDateLiesAhead()
        {
            // Written before Host.Start through a PreferenceStore on a new Context, one day ahead
            // in Unix milliseconds, so the key is already set when the app starts.
            new PreferenceStore(new Context()).SetValue("hide-ads", DateTimeOffset.UtcNow.AddDays(1).ToUnixTimeMilliseconds());

            Host.Start();

            Assert.DoesNotContain("bannerView", Screen());
        }
    }
}
