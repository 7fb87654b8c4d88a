/*
 * Loads a smart banner into an AdView and reports ad visibility through callbacks. The hide-ads
 * preference stores Unix milliseconds until which ads stay hidden, with 0 meaning shown.
 * SetupCallbacks has to run before Init, because OnAdLoaded invokes callback without a null check;
 * PauseView, ResumeView and DestroyView pass the lifecycle on to the view.
 */
using System;
using Android.Content;
using Android.Gms.Ads;
using Android.Provider;
using Android.Runtime;
using LorneVex.Core.Mobile.Interfaces;

namespace Firestation.App.Android
{
    public class AdsLoader : AdListener
    {
        private const string AD_MOB_ID = "ca-app-pub-XXXXXXXXXXXXXXXX/XXXXXXXXXX";
        private const string TEST_DEVICE_ID = "TEST_DEVICE_ID_PLACEHOLDER";

        private const string PREFS_HIDE_ADS = "hide-ads";

        private AdView adView;
        private Action<AdView> callback;

        private readonly IPreferenceStore _prefs;

        private Action<bool> onVisibilityChangeCallback;

        public AdsLoader(Context context, IPreferenceStore prefs)
        {
            _prefs = prefs;

            adView = new AdView(context);
            adView.AdSize = AdSize.SmartBanner;
            adView.AdUnitId = AD_MOB_ID;
        }

        internal void SetupCallbacks(Action<AdView> callback, Action<bool> onVisibilityChangeCallback)
        {
            this.onVisibilityChangeCallback = onVisibilityChangeCallback;
            this.callback = callback;
        }

        internal void Init(bool fullOnly = false)
        {
            // While ads are hidden it reports false and loads nothing; fullOnly true skips the
            // banner load.
            if (IsAdHidden())
            {
                onVisibilityChangeCallback?.Invoke(false);
                return;
            }

            if (!fullOnly)
            {
                var adRequestBuilder = new AdRequest.Builder();

                adView.AdListener = this;
                adView.LoadAd(adRequestBuilder.Build());
            }

            var adFullBuilder = new AdRequest.Builder();
        }

        public override void OnAdOpened()
        {
            base.OnAdOpened();
        }

        private bool IsAdHidden()
        {
            var ms = _prefs.GetValue(PREFS_HIDE_ADS, 0L);

            if (ms == 0)
                return false;

            // Inclusive check: a stored time in the future hides ads, and a past one shows them
            // even though the value stays stored.
            return DateTimeOffset.UtcNow <= DateTimeOffset.FromUnixTimeMilliseconds(ms);
        }

        public DateTimeOffset? GetAdsHiddenUntil()
        {
            var ms = _prefs.GetValue(PREFS_HIDE_ADS, 0L);

            if (ms != 0)
                return DateTimeOffset.FromUnixTimeMilliseconds(ms);

            return null;
        }

        public void SetAdsHidden(DateTimeOffset? hideUntil = null)
        {

            // Null stores 0, which clears hiding; the visibility callback receives true only in
            // that case.
            var l = hideUntil?.ToUnixTimeMilliseconds() ?? 0;

            _prefs.SetValue(PREFS_HIDE_ADS, l);

            onVisibilityChangeCallback?.Invoke(l == 0);
        }

        internal void DestroyView()
        {
            adView.Destroy();
        }

        internal void PauseView()
        {
            adView.Pause();
        }

        internal void ResumeView()
        {
            adView.Resume();

            // Each resume re-checks the stored time, so ads come back once it has passed.
            onVisibilityChangeCallback?.Invoke(!IsAdHidden());
        }

        public override void OnAdLoaded()
        {
            base.OnAdLoaded();
            // Hands the loaded view to the owner.
            callback(adView);
        }
    }
}
