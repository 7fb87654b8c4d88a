/*
 * Keeps keyed subscribers for single values and for batches. Notify either delivers a value at
 * once to single subscribers or, with isBatch, queues it. NotifyBatch then hands the queued values
 * to batch subscribers. Subscribing under a key first drops that key from both maps, so each key
 * holds at most one callback of one kind.
 */
using System;
using System.Collections.Generic;
using LorneVex.Core.Mobile.Interfaces;

namespace LorneVex.Core.Mobile.Implementations
{
    public abstract class BaseObservable<T> : Interfaces.IObservable<T>
    {
        private readonly Dictionary<string, Action<T>>                     _callbacks      = new Dictionary<string, Action<T>>();
        private readonly Dictionary<string, Action<IEnumerable<T>>>        _batchCallbacks = new Dictionary<string, Action<IEnumerable<T>>>();
        private readonly List<T>                                           _batchData      = new List<T>();

        public void Notify(T data, bool isBatch = false)
        {
            if (isBatch)
            {
                // Queued values reach no single subscriber. For example, Notify(a, true),
                // Notify(b, true), NotifyBatch() gives each batch subscriber [a, b].
                _batchData.Add(data);
                return;
            }

            foreach (var callbackAction in _callbacks.Values)
            {
                // A null callback stored by Subscribe is skipped rather than invoked.
                callbackAction?.Invoke(data);
            }
        }

        /// <summary>
        /// Sends default(T) to single subscribers, for example null for object or false for bool.
        /// </summary>
        public void Notify() => this.Notify(default, false);

        /// <summary>
        /// Every batch subscriber gets a copy of the queued list; the queue empties afterwards even
        /// if no one is subscribed.
        /// </summary>
        public void NotifyBatch()
        {
            foreach (var callbackAction in _batchCallbacks.Values)
            {
                // A copy is passed, since the buffer is cleared right after this loop.
                callbackAction?.Invoke(_batchData.ToArray());
            }

            _batchData.Clear();
        }

        public void Subscribe(string key, Action<T> callback)
        {
            // Replaces any earlier callback under this key, including a batch one, so Add cannot
            // hit a duplicate key.
            this.Unsubscribe(key);

            _callbacks.Add(key, callback);
        }


        public void SubscribeBatch(string key, Action<IEnumerable<T>> callback)
        {
            this.Unsubscribe(key);

            _batchCallbacks.Add(key, callback);
        }


        public void Unsubscribe(string key)
        {
            if (_callbacks.ContainsKey(key))
            {
                _callbacks.Remove(key);
            }

            if (_batchCallbacks.ContainsKey(key))
            {
                _batchCallbacks.Remove(key);
            }
        }
    }
}
