/*
 * Wraps the in-app billing plugin for the two remove-ads products and the add-alarm product. Every
 * method connects, performs its store calls and disconnects in a finally block, so the connection
 * is released on success, on early return and on exception alike. Exceptions are reported to
 * analytics and turned into false or empty results instead of being rethrown. Completed remove-ads
 * and add-alarm purchases push their outcome into the RemoveAdsObservable passed to the
 * constructor.
 */
using Plugin.InAppBilling;
using Plugin.InAppBilling.Abstractions;
using System;
using System.Linq;
using System.Threading.Tasks;
using LorneVex.Core.Mobile.Observables;
using LorneVex.Core.Mobile.Interfaces;

namespace Firebrigade.App.Android.Implementations
{
    public class Payments
    {
        /// <summary>
        /// Product ids sent to the store. CheckProducts maps the year id to 12 months and the other
        /// ad id to 6.
        /// </summary>
        public const string PRODUCT_ID_REMOVE_ADS_6M = "remove_ads_6m";
        public const string PRODUCT_ID_REMOVE_ADS_YEAR = "remove_ads_year";
        public const string PRODUCT_ID_ADD_ALARM = "new_alarm";

        private readonly IAnalytics _analytics;
        private readonly RemoveAdsObservable _removeAdsObs;

        /// <summary>
        /// Purchase states counted as paid when notifying the observable; any other state notifies
        /// false.
        /// </summary>
        private static readonly PurchaseState[] SUCCESS_PAYMENT_STATES = new[] { PurchaseState.Purchased, PurchaseState.Restored };

        public Payments(IAnalytics analytics, RemoveAdsObservable removeAdsObs)
        {
            _analytics = analytics;
            _removeAdsObs = removeAdsObs;
        }


        /// <summary>
        /// Remove Ads payment.
        /// </summary>
        /// <returns>Is payed success.</returns>
        /// <param name="months">6 or 12 months pay.</param>
        public async Task<bool> PayRemoveAds(int months = 6)
        {
            // Any months value other than 12 selects the 6-month product, so both 3 and 24 buy the
            // 6-month item.
            string pid = PRODUCT_ID_REMOVE_ADS_6M;
            if (months == 12)
            {
                pid = PRODUCT_ID_REMOVE_ADS_YEAR;
            }

            try
            {
                // A failed connection returns false, and the finally block still disconnects.
                if (!await CrossInAppBilling.Current.ConnectAsync())
                {
                    return false;
                }
                var purchase = await CrossInAppBilling.Current.PurchaseAsync(pid, ItemType.InAppPurchase, "apppayload", null);
                // A null purchase is tracked as failed, yet the method still returns true. The
                // result tells whether the flow finished without an exception, not whether
                // anything was bought.
                if (purchase == null)
                {
                    _analytics.TrackPurchase(pid, "remove_ads", pid, false, 1, null);
                    //no purchases available for the product Id, we can not complete the purchase
                }
                else
                {
                    // The first argument is true only for Purchased or Restored; every other state
                    // notifies false.
                    _removeAdsObs.Notify(SUCCESS_PAYMENT_STATES.Contains(purchase.State), false);
                    _analytics.TrackPurchase(pid, "remove_ads", pid, true, 1, null);
                }
            }
            catch (Exception ex)
            {
                _analytics.TrackException(ex);
                return false;
            }
            finally
            {
                await CrossInAppBilling.Current.DisconnectAsync();
            }
            return true;
        }

        /// <summary>
        /// Payment for adding a new alarm.
        /// </summary>
        /// <returns>A payment async.</returns>
        public async Task<bool> PayAddNewAlarm()
        {
            try
            {
                if (!await CrossInAppBilling.Current.ConnectAsync())
                {
                    return false;
                }
                // Same flow as PayRemoveAds but for the add-alarm product, and its outcome is also
                // sent to the remove-ads observable.
                var purchase = await CrossInAppBilling.Current.PurchaseAsync(PRODUCT_ID_ADD_ALARM, ItemType.InAppPurchase, "apppayload", null);
                if (purchase == null)
                {
                    _analytics.TrackPurchase(PRODUCT_ID_ADD_ALARM, "add_alarm", PRODUCT_ID_ADD_ALARM, false, 1, null);
                    //no purchases available for the product Id, we can not complete the purchase
                }
                else
                {
                    _removeAdsObs.Notify(SUCCESS_PAYMENT_STATES.Contains(purchase.State), false);
                    _analytics.TrackPurchase(PRODUCT_ID_ADD_ALARM, "add_alarm", PRODUCT_ID_ADD_ALARM, true, 1, null);
                }
            }
            catch (Exception ex)
            {
                _analytics.TrackException(ex);
                return false;
            }
            finally
            {
                await CrossInAppBilling.Current.DisconnectAsync();
            }
            return true;
        }

        /// <summary>
        /// Consume new alarm product after adding a new alarm
        /// </summary>
        /// <returns>Task result is result is ok or not.</returns>
        public async Task<bool> ConsumeAddAlarm()
        {
            var billing = CrossInAppBilling.Current;
            var isOk = false;
            try
            {
                if (await billing.ConnectAsync())
                {
                    // A null result throws on the next line, lands in the general catch and leaves
                    // isOk false.
                    var purchase = await billing.ConsumePurchaseAsync(PRODUCT_ID_ADD_ALARM, ItemType.InAppPurchase, "apppayload", null);

                    // Only a Consumed state counts as success; any other state returns false.
                    isOk = purchase.ConsumptionState == ConsumptionState.Consumed;
                }
            }
            catch (InAppBillingPurchaseException ex)
            {
                _analytics.TrackException(ex);
            }
            catch (Exception ex)
            {
                _analytics.TrackException(ex);
            }
            finally
            {
                await billing.DisconnectAsync();
            }

            return isOk;
        }

        /// <summary>
        /// Check if new alarm has been payed
        /// </summary>
        /// <returns>TRUE if purchased and not yet consumed else FALSE</returns>
        public async Task<bool> CheckNewAlarmPurchased()
        {
            var billing = CrossInAppBilling.Current;
            bool isPurgased = false;
            try
            {
                if (await billing.ConnectAsync())
                {
                    var purchases = await billing.GetPurchasesAsync(ItemType.InAppPurchase, null);
                    // Only the first add-alarm purchase is examined. If none exists, the
                    // null-conditional comparison yields false.
                    var product = purchases.FirstOrDefault(x => x.ProductId == PRODUCT_ID_ADD_ALARM);
                    isPurgased = product?.ConsumptionState == ConsumptionState.NoYetConsumed;
                }
            }
            catch (InAppBillingPurchaseException ex)
            {
                _analytics.TrackException(ex);
            }
            catch (Exception ex)
            {
                _analytics.TrackException(ex);
            }
            finally
            {
                await billing.DisconnectAsync();
            }
            return isPurgased;
        }

        /// <summary>
        /// Checking the products
        /// </summary>
        /// <returns>The products async.</returns>
        public async Task<(string Products, DateTime Date, InAppBillingPurchase PurchasedRemAds)> CheckProducts()
        {
            var billing = CrossInAppBilling.Current;
            try
            {
                if (!await billing.ConnectAsync())
                {
                    // With no connection, or no remove-ads purchase, the product and purchase come
                    // back null and the date is the local current time.
                    return (null, DateTime.Now, null);
                }
                var purchases = await billing.GetPurchasesAsync(ItemType.InAppPurchase, null);
                // If both ad products were bought, whichever the store lists first is used.
                var purchase = purchases.FirstOrDefault(x => x.ProductId == PRODUCT_ID_REMOVE_ADS_YEAR || x.ProductId == PRODUCT_ID_REMOVE_ADS_6M);
                if (purchase == null)
                {
                    return (null, DateTime.Now, null);
                }
                int months = 6;
                if (purchase.ProductId == PRODUCT_ID_REMOVE_ADS_YEAR)
                {
                    months = 12;
                }

                // The paid-until date is the UTC transaction time plus 6 or 12 months, so a year
                // product bought at time T yields T + 12 months.
                var payedDate = purchase.TransactionDateUtc.AddMonths(months);
                return (purchase.ProductId, payedDate, purchase);
            }
            catch (InAppBillingPurchaseException ex)
            {
                _analytics.TrackException(ex);
            }
            catch (Exception ex)
            {
                _analytics.TrackException(ex);
            }
            finally
            {
                await billing.DisconnectAsync();
            }

            // Reached only after an exception, because every path through the try returns.
            return (null, DateTime.Now, (InAppBillingPurchase)null);
        }

        /// <summary>
        /// Check products and there state in dev store. 
        /// </summary>
        /// <returns></returns>
        public async Task<(System.Collections.Generic.List<InAppBillingProduct> products , bool status)> GetItemsDesc()
        {
            var billing = CrossInAppBilling.Current;
            // A single tuple holding a new empty list, returned with status false on every failure
            // path.
            var emptyResult = (new System.Collections.Generic.List<InAppBillingProduct>(), false);
            try
            {
                var productIds = new[] { PRODUCT_ID_REMOVE_ADS_6M, PRODUCT_ID_REMOVE_ADS_YEAR };
                if (!await billing.ConnectAsync())
                {
                    return emptyResult;
                }
                    
                // Both ad ids are queried as in-app items and as subscriptions. A null answer
                // becomes an empty sequence, and Union drops entries that compare equal.
                var consumable = await billing.GetProductInfoAsync(ItemType.InAppPurchase, productIds) ?? Enumerable.Empty<InAppBillingProduct>();
                var subscription = await billing.GetProductInfoAsync(ItemType.Subscription, productIds) ?? Enumerable.Empty<InAppBillingProduct>();
                return (consumable.Union(subscription).ToList(), true);
            }
            catch (InAppBillingPurchaseException ex)
            {
                _analytics.TrackException(ex);
            }
            catch (Exception ex)
            {
                _analytics.TrackException(ex);
            }
            finally
            {
                await billing.DisconnectAsync();
            }

            return emptyResult;
        }


        public async Task<bool> Consume(InAppBillingPurchase purchase)
        {
            var billing = CrossInAppBilling.Current;
            try
            {
                // A purchase in any other state returns false without connecting, although the
                // finally block still calls DisconnectAsync. A null purchase throws here and is
                // caught, which also returns false.
                if (purchase.State == PurchaseState.Purchased)
                {
                    if (!await billing.ConnectAsync())
                    {
                        return false;
                    }
                    //consume the item (does not need to be developer payload)
                    var consumed = await CrossInAppBilling.Current.ConsumePurchaseAsync(purchase.ProductId, purchase.PurchaseToken);
                    // A non-null result counts as consumed, and a null result falls through to
                    // false.
                    if (consumed != null)
                    {
                        return true;
                    }
                    //something went wrong consuming the item
                    //you can try to re-consume the item later using CrossInAppBilling.Current.ConsumePurchaseAsync()
                }
            }
            catch (Exception ex)
            {
                _analytics.TrackException(ex);
            }
            finally
            {
                await billing.DisconnectAsync();
            }
            return false;
        }
    }
}
