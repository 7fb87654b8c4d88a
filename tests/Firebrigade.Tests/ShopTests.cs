/*
 * Checks the shop screen and the hide-ads preference against purchases added to the billing test
 * list. With no purchases, both donate buttons show and purchases are declined. An active
 * remove-ads purchase shows its end date and hides ads, and an expired one is consumed so ads
 * return. Purchases are cleared on dispose, and HideAds reads the stored end time in Unix
 * milliseconds, 0 when unset.
 */
using System;
using System.Threading.Tasks;
using Android.Content;
using Firestation.Shared.Implementations;
using LightInject;
using LorneVex.Core.Mobile.Interfaces;
using Plugin.InAppBilling;
using Plugin.InAppBilling.Abstractions;
using Xunit;

namespace Firebrigade.Tests
{
    public class ShopTests : PhoneHostTest, IDisposable
    {
        private static long HideAds => AppScope.GetInstance<IPreferenceStore>().GetValue("hide-ads", 0L);

        /// <summary>
        /// Adds a purchased item and returns its purchase time, so the caller can work out the
        /// expected end date from it.
        /// </summary>
        private static DateTime Bought(string productId, DateTime whenUtc)
        {
            InAppBillingImplementation.AddTestPurchase(new InAppBillingPurchase
            {
                Id = Guid.NewGuid().ToString(), ProductId = productId, PurchaseToken = "token-" + productId,
                State = PurchaseState.Purchased, TransactionDateUtc = whenUtc,
            });
            return whenUtc;
        }

        void IDisposable.Dispose()
        {
            InAppBillingImplementation.ClearTestPurchases();
            Dispose();
        }

        [Fact]
        public void TheUnpaidShopShowsBothPricesDeclinesPurchasesNeverHidesAdsAndSaysNoConnectionOffline()
        {
            Host.Start();
            Run("tap tabSettings", "menu nav_shop");
            Assert.Contains("bDonate6M Button \"Donate €1.99\"", Screen());
            Assert.Contains("bDonateYear Button \"Donate €2.99\"", Screen());
            Assert.DoesNotContain("tvNoConnection", Screen());

            Assert.Contains("[store] purchase of remove_ads_6m declined", Run("tap bDonate6M"));
            Assert.Contains("[store] purchase of remove_ads_year declined", Run("tap bDonateYear"));
            var screen = Screen();
            Assert.Contains("bDonate6M Button \"Donate €1.99\"", screen);
            Assert.DoesNotContain("viewDonateDone", screen);
            Assert.Contains("banner (blank ad, loaded)", screen);
            Assert.Equal(0L, HideAds);

            // offline on is set before the shop reopens, so the second visit shows the
            // no-connection text.
            Run("back", "offline on", "menu nav_shop");
            Assert.Contains("tvNoConnection TextView \"No internet connection\"", Screen());
            Run("back");
            // Back leaves the shop for the Settings tab it was opened from.
            Assert.Contains("== MainActivity \"Settings\" [ic_menu_black_24dp]", Screen());
        }

        [Fact]
        public void AnActiveRemoveAdsPurchaseShowsItsEndDateAndHidesAds()
        {
            // Bought a day ago, the six-month product ends six months after that time. The screen
            // shows this as a local short date, and the preference stores it in milliseconds.
            var until = Bought("remove_ads_6m", DateTime.UtcNow.AddDays(-1)).AddMonths(6);
            Host.Start();
            Run("menu nav_shop");

            var screen = Screen();
            // The d format is the current culture's short date pattern.
            Assert.Contains($"tvDonateUntil TextView \"{until.ToLocalTime():d}\"", screen);
            Assert.DoesNotContain("bDonate6M", screen);
            Assert.DoesNotContain("bannerView", screen);
            Assert.Equal(new DateTimeOffset(until).ToUnixTimeMilliseconds(), HideAds);
        }

        [Fact]
        public async Task AnExpiredRemoveAdsPurchaseIsConsumedAndAdsComeBack()
        {
            // A hide-ads time 30 days ahead is stored first, so the banner is hidden at start.
            new PreferenceStore(new Context()).SetValue("hide-ads", DateTimeOffset.UtcNow.AddDays(30).ToUnixTimeMilliseconds());
            // Bought 13 months ago, past the year this product covers.
            Bought("remove_ads_year", DateTime.UtcNow.AddMonths(-13));
            Host.Start();
            Assert.DoesNotContain("bannerView", Screen());

            Run("menu nav_shop");
            // Opening the shop consumed the expired purchase, reset hide-ads to 0 and brought the
            // banner back.
            Assert.Empty(await CrossInAppBilling.Current.GetPurchasesAsync(ItemType.InAppPurchase));
            Assert.Equal(0L, HideAds);
            Assert.Contains("bannerView", Screen());

            // Reopened, the shop offers the yearly donation again.
            Run("back", "menu nav_shop");
            Assert.Contains("bDonateYear Button \"Donate €2.99\"", Screen());
        }
    }
}
