/*
 * Presents a read-only list of a fixed number of items that a factory builds on demand from their
 * index instead of storing them. Built items go into a cache bounded by pageSize, and a use-order
 * list makes the least recently read index the first to be dropped. Only Clear changes the
 * contents: it empties the cache, sets the count to zero and raises Reset and a Count change.
 * Lookups by item see only what is cached at that moment.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;

namespace ObriRa.Collections
{
    public class VirtualizedList<T> : IList<T>, IList, IReadOnlyList<T>, INotifyCollectionChanged, INotifyPropertyChanged
        where T : class
    {
        private readonly Func<long, T> _itemFactory;
        private long _virtualCount;
        /// <summary>
        /// _cache and _cacheOrder hold the same set of indexes, and the order list runs from least
        /// to most recently read.
        /// </summary>
        private readonly Dictionary<long, T> _cache = new Dictionary<long, T>();
        private readonly LinkedList<long> _cacheOrder = new LinkedList<long>();
        private int _maxCacheSize;

        public VirtualizedList(long count, Func<long, T> itemFactory, int pageSize = 1024)
        {
            _virtualCount = count;
            _itemFactory = itemFactory;
            _maxCacheSize = pageSize;
        }

        public void Clear()
        {
            _cache.Clear();
            _cacheOrder.Clear();
            _virtualCount = 0;
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
            OnPropertyChanged(nameof(Count));
        }

        /// <summary>
        /// Counts above int.MaxValue are capped for the int-based interfaces, while LongCount keeps
        /// the full number.
        /// </summary>
        public int Count => (int)Math.Min(_virtualCount, int.MaxValue);
        bool ICollection.IsSynchronized => false;
        object ICollection.SyncRoot => this;

        public long LongCount => _virtualCount;

        public bool IsReadOnly => true;

        public bool IsFixedSize => false;

        public T this[int index]
        {
            get => GetItem(index);
            set => throw new NotSupportedException("VirtualizedList is read-only");
        }

        object IList.this[int index]
        {
            get => GetItem(index);
            set => throw new NotSupportedException("VirtualizedList is read-only");
        }

        private T GetItem(long index)
        {
            // The index must lie in 0..count-1, so after Clear every read throws
            // ArgumentOutOfRangeException.
            if (index < 0 || index >= _virtualCount) throw new ArgumentOutOfRangeException(nameof(index));

            if (_cache.TryGetValue(index, out T? item))
            {
                // LinkedList.Remove by value searches linearly, so a cache hit costs time
                // proportional to the cache size.
                _cacheOrder.Remove(index);
                _cacheOrder.AddLast(index);
                return item;
            }

            // An evicted index is rebuilt by the factory on its next read and may come back as a
            // different instance. With pageSize 2, reading 0, 1, 0, 2 drops index 1; with pageSize
            // 0 the new item is evicted at once but still returned.
            item = _itemFactory(index);
            _cache[index] = item;
            _cacheOrder.AddLast(index);
            while (_cache.Count > _maxCacheSize && _cacheOrder.First != null)
            {
                var oldKey = _cacheOrder.First.Value;
                _cacheOrder.RemoveFirst();
                _cache.Remove(oldKey);
            }

            return item;
        }

        public int IndexOf(T item)
        {
            // Only cached items are searched, by reference, so an item that was evicted or never
            // read gives -1.
            foreach (var kvp in _cache)
                if (kvp.Value == item) return (int)kvp.Key;
            return -1;
        }

        public bool Contains(T item) => IndexOf(item) >= 0;

        public void CopyTo(T[] array, int arrayIndex)
        {
            // Copying stops at the end of the array instead of throwing, and each read goes
            // through the cache, evicting earlier entries once Count exceeds pageSize.
            for (int i = 0; i < Count && arrayIndex + i < array.Length; i++)
                array[arrayIndex + i] = GetItem(i);
        }

        public IEnumerator<T> GetEnumerator()
        {
            // Enumerating calls the factory for every uncached index up to the full long count.
            for (long i = 0; i < _virtualCount; i++)
                yield return GetItem(i);
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        int IList.Add(object value) => throw new NotSupportedException("VirtualizedList is read-only");

        void IList.Insert(int index, object value) => throw new NotSupportedException("VirtualizedList is read-only");

        void IList.Remove(object value) => throw new NotSupportedException("VirtualizedList is read-only");

        void IList.RemoveAt(int index) => throw new NotSupportedException("VirtualizedList is read-only");

        bool IList.Contains(object value) => value is T t && Contains(t);

        int IList.IndexOf(object value) => value is T t ? IndexOf(t) : -1;

        void ICollection.CopyTo(Array array, int index) => CopyTo((T[])array, index);

        void IList<T>.Insert(int index, T item) => throw new NotSupportedException("VirtualizedList is read-only");

        void IList<T>.RemoveAt(int index) => throw new NotSupportedException("VirtualizedList is read-only");

        void ICollection<T>.Add(T item) => throw new NotSupportedException("VirtualizedList is read-only");
        bool ICollection<T>.Remove(T item) => throw new NotSupportedException("VirtualizedList is read-only");
        void ICollection<T>.Clear() => Clear();

        public event NotifyCollectionChangedEventHandler? CollectionChanged;
        public event PropertyChangedEventHandler? PropertyChanged;

        protected virtual void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            CollectionChanged?.Invoke(this, e);
        }

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
