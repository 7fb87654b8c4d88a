/*
 * Declares tracking calls for exceptions, backend and UX events, purchases, failed API calls, and
 * categorized events with a priority.
 */
using System;

namespace LorneVex.Core.Mobile.Interfaces
{
    public interface IAnalytics
    {
        void TrackException(Exception ex);
        void TrackBackendEvent(string eventName, string data);
        void TrackUXEvent(string eventName, string data);
        /// <summary>
        /// Unless the caller passes values, a purchase is recorded as successful at price 1 with a
        /// null currency.
        /// </summary>
        void TrackPurchase(string itemName, string itemType, string itemId, bool success = true, decimal price = 1, string currency = null);
        void TrackApiFailure(string url, string param, int code, string response);
        void TrackEvent(string eventName, string category, string data, int priority = 0);
    }
}
