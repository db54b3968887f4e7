/*
 * Stores values as Lazy with ExecutionAndPublication, so when threads race to add one key the
 * value factory runs once and every caller gets the same value, even though
 * ConcurrentDictionary.GetOrAdd may create several Lazy wrappers.
 */
using System;
using System.Collections.Concurrent;
using System.Transactions;

namespace MessageHandler.Runtime.AtomicProcessing
{
    internal class ThreadSafeConcurrentDictionary<TKey, TValue>
    {
        private readonly ConcurrentDictionary<TKey, Lazy<TValue>> concurrentDictionary;

        public ThreadSafeConcurrentDictionary()
        {
            concurrentDictionary = new ConcurrentDictionary<TKey, Lazy<TValue>>();
        }

        public TValue GetOrAdd(TKey key, Func<TKey, TValue> valueFactory)
        {
            var result = concurrentDictionary.GetOrAdd(key, k => new Lazy<TValue>(() => valueFactory(k),
                System.Threading.LazyThreadSafetyMode.ExecutionAndPublication));

            return result.Value;
        }
    }
}
