/*
 * Keeps up to a fixed number of key-value pairs and evicts the least recently used one when a new
 * key arrives at a full cache. A dictionary finds each key's node in a linked list ordered from
 * least to most recently used, and Get and Add both move the touched node to the end. Both public
 * methods are Synchronized, so calls on one instance run one at a time.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;


namespace ObriRa.LRU
{
    public class LRUCache<K, V>
    {
        private readonly int _capacity;
        private readonly Dictionary<K, LinkedListNode<LRUCacheItem<K, V>>> cacheMap;
        private readonly LinkedList<LRUCacheItem<K, V>> lruList;

        public LRUCache(int capacity)
        {
            _capacity = capacity;
            cacheMap = new Dictionary<K, LinkedListNode<LRUCacheItem<K, V>>>();
            lruList = new LinkedList<LRUCacheItem<K, V>>();
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public V Get(K key)
        {
            // A missing key returns default(V), which cannot be told apart from a stored default
            // value.
            if (!cacheMap.TryGetValue(key, out var node))
                return default(V);

            var value = node.Value.value;
            lruList.Remove(node);
            lruList.AddLast(node);
            return value;
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public void Add(K key, V val)
        {
            if (cacheMap.TryGetValue(key, out var existingNode))
            {
                existingNode.Value.value = val;
                lruList.Remove(existingNode);
                lruList.AddLast(existingNode);
            }
            else
            {
                // Eviction happens only for a new key, before it is inserted: with capacity 2, Add
                // A, Add B, Get A, Add C evicts B; with capacity 0 nothing is there to evict, so
                // one entry is kept.
                if (cacheMap.Count >= _capacity)
                    RemoveFirst();

                var cacheItem = new LRUCacheItem<K, V>(key, val);
                var node = new LinkedListNode<LRUCacheItem<K, V>>(cacheItem);
                lruList.AddLast(node);
                cacheMap.Add(key, node);
            }
        }

        private void RemoveFirst()
        {
            var node = lruList.First;
            if (node == null) return;

            lruList.RemoveFirst();
            cacheMap.Remove(node.Value.key);
        }
    }

    internal class LRUCacheItem<K, V>
    {
        /// <summary>
        /// The key is stored alongside the value so that eviction can remove the dictionary entry
        /// starting from the list node alone.
        /// </summary>
        public readonly K key;
        public V value;

        public LRUCacheItem(K k, V v)
        {
            key = k;
            value = v;
        }
    }
}
