/*
 * Keeps a fixed ring of reusable items, filled at construction with capacity items from the create
 * function. Get takes the item at the head and, when the validate function accepts it, puts it
 * back at the tail, so calls rotate through the items and several callers may hold the same item
 * at once. An item the validate function rejects is dropped and replaced by a fresh one.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;

namespace MessageHandler.Runtime.AtomicProcessing
{
    internal class CircularPool<T>
    {
        private readonly ConcurrentQueue<T> _pooledItems = new ConcurrentQueue<T>();
        private readonly int _capacity;
        private readonly Func<T> _create;
        private readonly Func<T, bool> _validate;
        private readonly bool _createOnOverflow;

        public CircularPool(int capacity, Func<T> create, Func<T, bool> validate, bool createOnOverflow = false)
        {
            _capacity = capacity;
            _create = create;
            _validate = validate;
            _createOnOverflow = createOnOverflow;

            for (int i = 0; i < capacity; i++)
                _pooledItems.Enqueue(_create());
        }

        public T Get()
        {
            if (_pooledItems.TryDequeue(out T item))
            {
                if (_validate(item))
                {
                    if (_pooledItems.Count < _capacity)
                        _pooledItems.Enqueue(item);
                    return item;
                }
                item = _create();

                if (_pooledItems.Count < _capacity)
                    _pooledItems.Enqueue(item);
                return item;
            }
            else
            {
                // With an empty queue and no overflow creation, item still holds the default value
                // that TryDequeue set, and that value is returned.
                if (_createOnOverflow)
                {
                    item = _create();

                    if (_pooledItems.Count < _capacity)
                        _pooledItems.Enqueue(item);
                }
            }

            return item;
        }
    }
}
