/*
 * Keeps at most a fixed number of key-value pairs and drops the oldest entry when a new key
 * arrives at capacity. A dictionary maps each key to a node of a linked list for fast lookup. The
 * list orders entries from most recently added or updated at the front to the eviction candidate
 * at the back. Both structures must always hold the same keys, and reads never reorder entries.
 */
using System;
using System.Collections.Generic;

namespace RALRENOR.Backend.Other
{
    public class LimitedSizeCache<TKey, TValue>
    {
        private readonly int _maxSize;
        /// <summary>
        /// Each list node also stores its own key, so eviction from the tail can find and remove
        /// the matching dictionary entry.
        /// </summary>
        private readonly Dictionary<TKey, LinkedListNode<KeyValuePair<TKey, TValue>>> _dictionary;
        private readonly LinkedList<KeyValuePair<TKey, TValue>> _linkedList;

        public LimitedSizeCache(int maxSize)
        {
            if (maxSize <= 0)
                throw new ArgumentException("Max size must be greater than zero.", nameof(maxSize));

            _maxSize = maxSize;
            _dictionary = new Dictionary<TKey, LinkedListNode<KeyValuePair<TKey, TValue>>>();
            _linkedList = new LinkedList<KeyValuePair<TKey, TValue>>();
        }

        public void Add(TKey key, TValue value)
        {
            if (_dictionary.ContainsKey(key))
            {
                // Move the node to the front of the list
                var node = _dictionary[key];
                // Unlinking and relinking the same node keeps the dictionary's reference valid;
                // only the node's position in the list changes.
                _linkedList.Remove(node);
                _linkedList.AddFirst(node);

                // Update the value
                node.Value = new KeyValuePair<TKey, TValue>(key, value);
            }
            else
            {
                // If the cache is full, remove the least recently added or updated item
                if (_dictionary.Count >= _maxSize)
                {
                    // With a max size of 2, adding A, then B, then updating A leaves the list as
                    // A, B, so adding C next evicts B from the tail.
                    var last = _linkedList.Last;
                    _dictionary.Remove(last.Value.Key);
                    _linkedList.RemoveLast();
                }

                // Add the new item to the front of the list and dictionary
                var newNode = new LinkedListNode<KeyValuePair<TKey, TValue>>(new KeyValuePair<TKey, TValue>(key, value));
                _linkedList.AddFirst(newNode);
                _dictionary[key] = newNode;
            }
        }

        public bool TryGetValue(TKey key, out TValue value)
        {
            if (_dictionary.TryGetValue(key, out var node))
            {
                value = node.Value.Value;
                return true;
            }
            else
            {
                value = default;
                return false;
            }
        }

        public int Count
        {
            get { return _dictionary.Count; }
        }

        public void Clear()
        {
            _dictionary.Clear();
            _linkedList.Clear();
        }
    }
}
