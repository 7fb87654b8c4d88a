// Stand-ins for outside services the app binds: Google Mobile Ads (a blank banner that reports
// loaded), Firebase Analytics and the Fabric kits (one printed line per call), Plugin.CurrentActivity,
// Plugin.FilePicker (answered by the phone's user) and Plugin.InAppBilling (a store that answers
// unpaid: it lists its catalogue, holds no purchase and declines every purchase).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;

namespace Android.Gms.Ads
{
    public class AdSize : Java.Lang.Object
    {
        public static AdSize SmartBanner { get; } = new AdSize();
    }

    public class AdRequest : Java.Lang.Object
    {
        public class Builder : Java.Lang.Object
        {
            public Builder AddTestDevice(string deviceId) => this;
            public AdRequest Build() => new AdRequest();
        }
    }

    public abstract class AdListener : Java.Lang.Object
    {
        public virtual void OnAdLoaded() { }
        public virtual void OnAdOpened() { }
        public virtual void OnAdClosed() { }
        public virtual void OnAdFailedToLoad(int errorCode) { }
    }

    /// <summary>A blank banner: LoadAd reports it loaded on the main thread.</summary>
    public class AdView : Android.Views.ViewGroup
    {
        public AdView(Context context) : base(context) { }
        public AdSize AdSize { get; set; }
        public string AdUnitId { get; set; }
        public AdListener AdListener { get; set; }
        public bool Loaded { get; private set; }

        /// <summary>
        /// Always reports loaded on a later run of the main queue and ignores the request, the ad
        /// unit and Phone.Offline; the real AdView fetches an ad over the network and can call
        /// OnAdFailedToLoad.
        /// </summary>
        public void LoadAd(AdRequest request)
        {
            Phone.Post(() =>
            {
                Loaded = true;
                AdListener?.OnAdLoaded();
            });
        }

        public void Pause() { }
        public void Resume() { }
        public void Destroy() { }
    }
}

namespace Firebase.Analytics
{
    public class FirebaseAnalytics : Java.Lang.Object
    {
        /// <summary>
        /// Gives a new instance on each call, unlike Firebase, which hands back one shared
        /// instance.
        /// </summary>
        public static FirebaseAnalytics GetInstance(Context context) => new FirebaseAnalytics();

        /// <summary>
        /// Prints rather than sends; values are read through GetString, so a value that is not a
        /// string prints empty.
        /// </summary>
        public void LogEvent(string name, Bundle parameters) =>
            Phone.Print($"[firebase] {name} {string.Join(" ", parameters.KeySet().Select(k => k + "=" + parameters.GetString(k)))}");

        public static class Param
        {
            public const string ItemName = "item_name";
            public const string ItemCategory = "item_category";
        }
    }
}

namespace Bindings.FabricSdk
{
    public static class Fabric
    {
        public static void With(Context context, params Java.Lang.Object[] kits) =>
            Phone.Print($"[fabric] started with {string.Join(", ", kits.Select(k => k.GetType().Name))}");
    }
}

namespace Bindings.CrashlyticsKit
{
    public class Crashlytics : Java.Lang.Object
    {
        public static Crashlytics Instance { get; } = new Crashlytics();
        /// <summary>
        /// Prints the inner exception's type and the message; nothing is sent to Crashlytics.
        /// </summary>
        public void RecordException(Java.Lang.Throwable throwable) => Phone.Print($"[crashlytics] {throwable.InnerException?.GetType().Name}: {throwable.Message}");
    }
}

namespace Bindings.AnswersKit
{
    public class Answers : Java.Lang.Object
    {
        public static Answers Instance { get; } = new Answers();

        public void LogPurchase(decimal price, string currency, bool success, string itemName, string itemType, string itemId) =>
            Phone.Print($"[answers] purchase {itemName} ({itemType}, {itemId}) {price} {currency} success={success}");

        public void LogCustom(string eventName, Dictionary<string, object> attributes) =>
            Phone.Print($"[answers] {eventName} {string.Join(" ", attributes.Select(a => a.Key + "=" + a.Value))}");
    }
}

namespace Plugin.CurrentActivity
{
    public interface ICurrentActivity
    {
        Activity Activity { get; set; }
    }

    public static class CrossCurrentActivity
    {
        public static ICurrentActivity Current { get; } = new CurrentActivity();

        private class CurrentActivity : ICurrentActivity
        {
            public Activity Activity { get; set; }
        }
    }
}

namespace Plugin.FilePicker.Abstractions
{
    public class FileData
    {
        public FileData(string filePath, string fileName) { FilePath = filePath; FileName = fileName; }
        public string FilePath { get; }
        public string FileName { get; }
        public byte[] DataArray => File.ReadAllBytes(FilePath);
    }

    public interface IFilePicker
    {
        Task<FileData> PickFile();
    }
}

namespace Plugin.FilePicker
{
    using Plugin.FilePicker.Abstractions;

    /// <summary>Opens the phone's file picker; the user answers with a path, or nothing (null).</summary>
    public static class CrossFilePicker
    {
        private static TaskCompletionSource<FileData> _pending;

        public static IFilePicker Current { get; } = new Picker();

        public static bool IsOpen => _pending != null;

        public static void Answer(string path)
        {
            var pending = _pending;
            _pending = null;
            pending?.SetResult(string.IsNullOrEmpty(path) || !File.Exists(path) ? null : new FileData(Path.GetFullPath(path), Path.GetFileName(path)));
        }

        private class Picker : IFilePicker
        {
            public Task<FileData> PickFile()
            {
                _pending = new TaskCompletionSource<FileData>();
                Phone.Print("[file picker] open: answer with `file PATH`");
                return _pending.Task;
            }
        }
    }
}

namespace Plugin.InAppBilling.Abstractions
{
    public enum ItemType { InAppPurchase, Subscription }
    public enum PurchaseState { Purchased, Canceled, Refunded, Purchasing, Failed, Restored, Deferred, Unknown }
    public enum ConsumptionState { NoYetConsumed, Consumed }
    public enum PurchaseError { BillingUnavailable, DeveloperError, ItemUnavailable, GeneralError, UserCancelled, AppStoreUnavailable, PaymentNotAllowed, PaymentInvalid, InvalidProduct, ProductRequestFailed, RestoreFailed, ServiceUnavailable }

    public class InAppBillingProduct
    {
        public string ProductId { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string LocalizedPrice { get; set; }
        public string CurrencyCode { get; set; }
    }

    public class InAppBillingPurchase
    {
        public string Id { get; set; }
        public string ProductId { get; set; }
        public DateTime TransactionDateUtc { get; set; }
        public PurchaseState State { get; set; }
        public ConsumptionState ConsumptionState { get; set; }
        public string PurchaseToken { get; set; }
        public bool AutoRenewing { get; set; }
        public string Payload { get; set; }
    }

    public class InAppBillingPurchaseException : Exception
    {
        public InAppBillingPurchaseException(PurchaseError error, string message = null) : base(message ?? error.ToString()) { PurchaseError = error; }
        public PurchaseError PurchaseError { get; }
    }

    public interface IInAppBillingVerifyPurchase { }

    public interface IInAppBilling
    {
        Task<bool> ConnectAsync();
        Task DisconnectAsync();
        Task<IEnumerable<InAppBillingProduct>> GetProductInfoAsync(ItemType itemType, params string[] productIds);
        Task<IEnumerable<InAppBillingPurchase>> GetPurchasesAsync(ItemType itemType, IInAppBillingVerifyPurchase verifyPurchase = null);
        Task<InAppBillingPurchase> PurchaseAsync(string productId, ItemType itemType, string payload, IInAppBillingVerifyPurchase verifyPurchase = null);
        Task<InAppBillingPurchase> ConsumePurchaseAsync(string productId, string purchaseToken);
        Task<InAppBillingPurchase> ConsumePurchaseAsync(string productId, ItemType itemType, string payload, IInAppBillingVerifyPurchase verifyPurchase = null);
    }
}

namespace Plugin.InAppBilling
{
    using Plugin.InAppBilling.Abstractions;

    public static class CrossInAppBilling
    {
        public static IInAppBilling Current { get; } = new InAppBillingImplementation();
    }

    /// <summary>
    /// The store answers unpaid: every purchase is declined. Purchases it holds come only from a
    /// test's own call to AddTestPurchase.
    /// </summary>
    public class InAppBillingImplementation : IInAppBilling
    {
        private static readonly List<InAppBillingProduct> Catalogue = new List<InAppBillingProduct>
        {
            new InAppBillingProduct { ProductId = "remove_ads_6m", Name = "Remove ads for 6 months", LocalizedPrice = "€1.99", CurrencyCode = "EUR" },
            new InAppBillingProduct { ProductId = "remove_ads_year", Name = "Remove ads for a year", LocalizedPrice = "€2.99", CurrencyCode = "EUR" },
            new InAppBillingProduct { ProductId = "new_alarm", Name = "New alarm sound", LocalizedPrice = "€0.99", CurrencyCode = "EUR" },
        };

        private static readonly List<InAppBillingPurchase> Purchases = new List<InAppBillingPurchase>();

        /// <summary>For tests only: a purchase the store then holds.</summary>
        public static void AddTestPurchase(InAppBillingPurchase purchase) { lock (Purchases) Purchases.Add(purchase); }

        public static void ClearTestPurchases() { lock (Purchases) Purchases.Clear(); }

        public static void HandleActivityResult(int requestCode, Result resultCode, Intent data) { }

        /// <summary>
        /// Connects unless Phone.Offline is set; no store service is contacted.
        /// </summary>
        public Task<bool> ConnectAsync() => Task.FromResult(!Phone.Offline);
        public Task DisconnectAsync() => Task.CompletedTask;

        /// <summary>
        /// Answers from the fixed catalogue only, and with no subscriptions at all, instead of
        /// asking Google Play.
        /// </summary>
        public Task<IEnumerable<InAppBillingProduct>> GetProductInfoAsync(ItemType itemType, params string[] productIds) =>
            Task.FromResult<IEnumerable<InAppBillingProduct>>(itemType == ItemType.InAppPurchase
                ? Catalogue.Where(p => productIds.Contains(p.ProductId)).ToList()
                : new List<InAppBillingProduct>());

        public Task<IEnumerable<InAppBillingPurchase>> GetPurchasesAsync(ItemType itemType, IInAppBillingVerifyPurchase verifyPurchase = null)
        {
            // Ignores the item type and the verifier: every purchase added by AddTestPurchase is
            // listed.
            lock (Purchases) return Task.FromResult<IEnumerable<InAppBillingPurchase>>(Purchases.ToList());
        }

        /// <summary>
        /// Declines every product without any payment screen, whereas the plugin opens Google
        /// Play's purchase flow.
        /// </summary>
        public Task<InAppBillingPurchase> PurchaseAsync(string productId, ItemType itemType, string payload, IInAppBillingVerifyPurchase verifyPurchase = null)
        {
            Phone.Print($"[store] purchase of {productId} declined: payment did not go through");
            throw new InAppBillingPurchaseException(PurchaseError.PaymentInvalid, "Payment declined");
        }

        public Task<InAppBillingPurchase> ConsumePurchaseAsync(string productId, string purchaseToken) => Consume(p => p.ProductId == productId && p.PurchaseToken == purchaseToken);

        public Task<InAppBillingPurchase> ConsumePurchaseAsync(string productId, ItemType itemType, string payload, IInAppBillingVerifyPurchase verifyPurchase = null) => Consume(p => p.ProductId == productId);

        /// <summary>
        /// Finds only purchases added with AddTestPurchase; the first match is removed and marked
        /// consumed, and no match throws ItemUnavailable.
        /// </summary>
        private Task<InAppBillingPurchase> Consume(Func<InAppBillingPurchase, bool> match)
        {
            lock (Purchases)
            {
                var purchase = Purchases.FirstOrDefault(match) ?? throw new InAppBillingPurchaseException(PurchaseError.ItemUnavailable, "Nothing to consume");
                Purchases.Remove(purchase);
                purchase.ConsumptionState = ConsumptionState.Consumed;
                return Task.FromResult(purchase);
            }
        }
    }
}
