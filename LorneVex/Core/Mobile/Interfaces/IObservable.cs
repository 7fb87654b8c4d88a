/*
 * Declares keyed subscription to single values or batches, immediate or queued notification, and a
 * flush of queued batch values.
 */
using System;
using System.Collections.Generic;

namespace LorneVex.Core.Mobile.Interfaces
{
    public interface IObservable<T>
    {
        void Subscribe(string key, Action<T> callback);
        void SubscribeBatch(string key, Action<IEnumerable<T>> callback);
        void Unsubscribe(string key);
        void Notify(T data, bool isBatch = false);
        void Notify();
        void NotifyBatch();
    }
}
