/*
 * Sends app events to Answers custom events and to Firebase Analytics, and records exceptions with
 * Crashlytics. The UX and backend helpers all funnel into TrackEvent, each with a fixed category
 * string. An API failure becomes a backend event whose url, params, code and response are folded
 * into one data string. Errors raised while sending events or exceptions are caught and written to
 * the Android log instead of being thrown to the caller.
 */
using System.Collections.Generic;
using Android.Content;
using Android.OS;
using Android.Util;
using Firebase.Analytics;
using Java.Util;
using LorneVex.Core.Mobile.Interfaces;

namespace Firebrigade.App.Android.Implementations
{
	public class Analytics : IAnalytics
	{
        Context _context;

        FirebaseAnalytics _firebaseAnalytics;

        public Analytics(Context context)
		{
            _context = context;

            // The Firebase instance is fetched once per Analytics object and reused by every
            // TrackEvent call.
            _firebaseAnalytics = FirebaseAnalytics.GetInstance(context);
        }

        public void TrackUXEvent(string eventName, string data)
        {
            TrackEvent(eventName, "UX", data, LogPriority.Info);
        }

        public void TrackApiFailure(string url, string @params, int code, string response)
        {
            // Example: url "/x" and code 500 give the data string "url: /x, params:…, code: 500,
            // response:…" under the event name "API failure".
            TrackBackendEvent("API failure", $"url: {url}, params:{@params}, code: {code}, response:{response}");
        }

        public void TrackBackendEvent(string eventName, string data)
        {
            TrackEvent(eventName, "Backend", data, LogPriority.Info);
        }

        public void TrackException(System.Exception ex)
        {
            // The message goes to logcat before Crashlytics is called, so it is logged even if
            // recording throws.
            Log.Error("Hasici", ex.Message);

            try
            {
                // The .NET exception is wrapped as a Java Throwable so the Java-side crash library
                // can record it.
                Bindings.CrashlyticsKit.Crashlytics.Instance.RecordException(Java.Lang.Throwable.FromException(ex));
            }
            catch(System.Exception e)
            {
                Log.Error("Analytics", e?.Message ?? string.Empty);
            }
        }

        public void TrackPurchase(string itemName, string itemType, string itemId, bool success = true, decimal price = 1, string currency = null)
        {
            // A null currency falls back to the ISO code for the device locale's country, e.g. a
            // US locale gives "USD". Unlike TrackEvent, this method has no try/catch.
            currency = currency ?? Currency.GetInstance(Locale.Default).CurrencyCode;
            Bindings.AnswersKit.Answers.Instance.LogPurchase(price, currency, success, itemName, itemType, itemId);
        }



        public void TrackEvent(string eventName, string category, string data, LogPriority priority = LogPriority.Info)
        {
            // The enum is cast to int so both overloads share one sending path.
            TrackEvent(eventName, category, data, (int)priority);
        }

        public void TrackEvent(string eventName, string category, string data, int priority)
        {
            try
            {
                // Answers and Firebase share one try block, so if the Answers call throws, the
                // Firebase event is skipped.
                Bindings.AnswersKit.Answers.Instance.LogCustom(eventName, new Dictionary<string, object>
                {
                    { "Category", category },
                    { "Priority", priority },
                    { "Data", data }
                });

                if (_firebaseAnalytics != null)
                {
                    var firebaseBundle = new Bundle();
                    firebaseBundle.PutString(Firebase.Analytics.FirebaseAnalytics.Param.ItemName, eventName);
                    firebaseBundle.PutString(Firebase.Analytics.FirebaseAnalytics.Param.ItemCategory, category);
                    // Data goes under a custom "content" key, while name and category use
                    // Firebase's predefined parameter names.
                    firebaseBundle.PutString("content", data);

                    _firebaseAnalytics.LogEvent(eventName, firebaseBundle);
                }

            }
            catch (System.Exception e)
            {
                Log.Error("Analytics", e?.Message ?? string.Empty);
            }
        }
    }
}
