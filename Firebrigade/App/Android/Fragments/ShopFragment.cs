/*
 * Shows the ad-removal donation screen. OnCreateView resolves payments, analytics and the
 * remove-ads observable from the app container, finds the views, and wires two buttons that buy
 * with 6 or 12. LoadItemsInfo checks existing purchases and the stored hidden-until date and
 * chooses between the donate panel and the done panel. It then shows the end date and clears or
 * rewrites the hidden-until date in AdsLoader. When no purchased products exist, it loads store
 * prices onto the buttons.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Android.Content;
using Android.Views;
using Android.Widget;
using Android.Support.V4.App;
using Firebrigade.App.Android.Implementations;
using Firestation.App.Android;
using Plugin.InAppBilling.Abstractions;
using LorneVex.Core.Mobile.Interfaces;
using LorneVex.Core.Mobile.Observables;
using LightInject;

namespace Firebrigade.App.Android.Fragments
{
    public class ShopFragment : Fragment
    {
        private MainActivity _activity;
        private IAnalytics _analytics;
        private View _vDonateDone;
        private View _vDonate;
        private TextView _tvDonateUntil;
        private Payments _payments;
        private Button _bDonate6M;
        private Button _bDonateYear;
        private RemoveAdsObservable _removeAdsObservable;
        private TextView _tvNoConnection;

        public override global::Android.Views.View OnCreateView(global::Android.Views.LayoutInflater inflater, global::Android.Views.ViewGroup container, global::Android.OS.Bundle savedInstanceState)
        {
            _activity = (MainActivity)Activity;
            _analytics = App.ContainerScope.GetInstance<IAnalytics>();
            _payments = App.ContainerScope.GetInstance<Payments>();
            _removeAdsObservable = App.ContainerScope.GetInstance<RemoveAdsObservable>();

            View v = inflater.Inflate(Resource.Layout.Shop, container, false);
            _vDonate = v.FindViewById(Resource.Id.viewDonate);
            _vDonateDone = v.FindViewById(Resource.Id.viewDonateDone);
            _tvDonateUntil = v.FindViewById<TextView>(Resource.Id.tvDonateUntil);
            _bDonate6M = v.FindViewById<Button>(Resource.Id.bDonate6M);
            _bDonateYear = v.FindViewById<Button>(Resource.Id.bDonateYear);
            _tvNoConnection = v.FindViewById<TextView>(Resource.Id.tvNoConnection);

            // Passes 6 to PayRemoveAds; only a true result reloads the purchase state and the
            // prices.
            _bDonate6M.Click += async (a, b) =>
            {
                var purchase = await _payments.PayRemoveAds(6);

                if (purchase)
                {
                    await this.LoadItemsInfo();
                }
            };

            _bDonateYear.Click += async (a, b) =>
            {
                var purchase = await _payments.PayRemoveAds(12);

                if (purchase)
                {
                    await this.LoadItemsInfo();
                }
            };


            return v;
        }

        public async Task LoadItemsInfo()
        {
            // Does nothing until OnCreateView has resolved the payments service and found the
            // views.
            if (_payments != null && _tvNoConnection != null)
            {
                var purchasedRemAds = await _payments.CheckProducts();
                

                // Resolved after CheckProducts; its hidden-until date is read and updated further
                // down.
                var adsLoader = App.ContainerScope.GetInstance<AdsLoader>();

                // First pass: offline shows the no-connection text and hides both panels, while
                // online shows the donate panel. Posts run in order, so the panel choice below is
                // applied after this one.
                this.Activity.RunOnUiThread(() => {
                    if (!Helpers.ConnectionHelper.IsConnected(this.Activity) )
                    {
                        _tvNoConnection.Visibility = global::Android.Views.ViewStates.Visible;
                        _vDonate.Visibility = global::Android.Views.ViewStates.Gone;
                        _vDonateDone.Visibility = global::Android.Views.ViewStates.Gone;


                    }
                    else
                    {
                        _vDonate.Visibility = global::Android.Views.ViewStates.Visible;
                        _tvNoConnection.Visibility = global::Android.Views.ViewStates.Gone;
                        _vDonateDone.Visibility = global::Android.Views.ViewStates.Gone;
                    }
                });

                // Failures from here on go to analytics; an exception from CheckProducts above is
                // not caught by this block.
                try
                {
                    DateTimeOffset?dDate = adsLoader.GetAdsHiddenUntil();

                    // No purchased products and no stored date shows the donate panel; either one
                    // of them shows the done panel.
                    var noDonate = purchasedRemAds.Products == null && dDate == null;

                    this.Activity.RunOnUiThread(() => {
                        if (noDonate)
                        {
                            _vDonate.Visibility = global::Android.Views.ViewStates.Visible;
                            _vDonateDone.Visibility = global::Android.Views.ViewStates.Gone;
                        }
                        else
                        {
                            _vDonate.Visibility = global::Android.Views.ViewStates.Gone;
                            _vDonateDone.Visibility = global::Android.Views.ViewStates.Visible;
                        }
                    });

                    if (!noDonate)
                    {
                        // Starts from the stored date and is replaced by the purchase date when
                        // products exist. It always has a value here, because noDonate being false
                        // needs one of the two.
                        var dateUntil = dDate;

                        if (purchasedRemAds.Products != null)
                        {
                            var date = new DateTimeOffset(purchasedRemAds.Date);
                            dateUntil = date;
                        }

                        this.Activity.RunOnUiThread(() => {                     
                            // Formatted with the device's locale date format.
                            _tvDonateUntil.Text = global::Android.Text.Format.DateFormat.GetDateFormat(_activity).Format(new Java.Util.Date(dateUntil.Value.ToUnixTimeMilliseconds()));

                        });

                      

                        // Example: a stored date in the past with no products clears the
                        // hidden-until date, while a future date is written back unchanged. A
                        // purchase whose date has passed is consumed first.
                        if (dateUntil < DateTimeOffset.Now)
                        {
                            if (purchasedRemAds.Products != null)
                            {
                                await _payments.Consume(purchasedRemAds.PurchasedRemAds);
                            }

                            adsLoader.SetAdsHidden(null);
                        }
                        else
                        {
                            adsLoader.SetAdsHidden(dateUntil);
                        }
                    }

                    // When a purchase exists, the price buttons are left as they are.
                    if (purchasedRemAds.Products != null)
                    {
                        return;
                    }

                    var items = await _payments.GetItemsDesc();

                    // A false Item2 ends here without touching the buttons.
                    if (!items.Item2)
                    {
                        return;
                    }

                    // Prices are matched by product id; a product missing from the store result
                    // hides its button.
                    var removeAdsSubYear = items.Item1.FirstOrDefault(p => p.ProductId == "remove_ads_year");
                    var removeAdsSub6m = items.Item1.FirstOrDefault(p => p.ProductId == "remove_ads_6m");

                    var donateStr = this.Resources.GetString(Resource.String.donate);

                    this.Activity.RunOnUiThread(() => {
                        if (removeAdsSub6m != null)
                        {
                            _bDonate6M.Visibility = global::Android.Views.ViewStates.Visible;
                            _bDonate6M.Text = donateStr + " " + removeAdsSub6m.LocalizedPrice;
                        }
                        else
                        {
                            _bDonate6M.Visibility = global::Android.Views.ViewStates.Gone;
                        }

                        if (removeAdsSubYear != null)
                        {
                            _bDonateYear.Visibility = global::Android.Views.ViewStates.Visible;
                            _bDonateYear.Text = donateStr + " " + removeAdsSubYear.LocalizedPrice;
                        }
                        else
                        {
                            _bDonateYear.Visibility = global::Android.Views.ViewStates.Gone;
                        }

                    });

                    
                }
                catch (Exception e)
                {
                    _analytics.TrackException(e);
                }
            }
        }
    }
}
