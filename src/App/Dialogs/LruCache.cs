/*
 * Caches byte arrays by long key up to a set capacity and drops the least recently used entry when
 * full. order lists keys from least to most recent, and nodes lets a hit move its key to the end
 * without a search.
 */
using System;
using System.Collections.Generic;

namespace App.Dialogs
{
	internal class LruCache
	{
		public LruCache(int capacity)
		{
			this.capacity = capacity;
			this.nodes = new Dictionary<long, LinkedListNode<long>>();
			this.values = new Dictionary<long, byte[]>();
			this.order = new LinkedList<long>();
		}

		public void Clear()
		{
			this.nodes.Clear();
			this.values.Clear();
			this.order.Clear();
		}

		public byte[] GetOrAdd(long key, Func<long, byte[]> factory)
		{
			byte[] result;
			if (this.values.TryGetValue(key, out result))
			{
				this.order.Remove(this.nodes[key]);
				this.order.AddLast(this.nodes[key]);
				return result;
			}
			byte[] array = factory(key);
			this.Put(key, array);
			return array;
		}

		public void Put(long key, byte[] value)
		{
			// A key that is already present keeps its old value and its place in the order.
			if (this.values.ContainsKey(key))
			{
				return;
			}
			// With capacity 2, putting A and B, reading A and then putting C evicts B. A capacity
			// of 0 or less still keeps one entry, because eviction is skipped while the list is
			// empty.
			if (this.values.Count >= this.capacity && this.order.First != null)
			{
				long oldest = this.order.First.Value;
				this.order.RemoveFirst();
				this.nodes.Remove(oldest);
				this.values.Remove(oldest);
			}
			this.values[key] = value;
			this.nodes[key] = this.order.AddLast(key);
		}

		private readonly int capacity;

		private readonly Dictionary<long, LinkedListNode<long>> nodes;

		private readonly Dictionary<long, byte[]> values;

		private readonly LinkedList<long> order;
	}
}
