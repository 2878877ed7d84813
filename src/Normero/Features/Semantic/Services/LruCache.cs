/*
 * Keeps a size-bounded key-value cache that evicts the least recently used entry. A dictionary
 * maps each key to its node in a linked list whose front is the most recently used item and whose
 * tail is the next to evict. Every public method holds one shared lock, because even TryGet
 * reorders the list. TryGet and Set both move the touched entry to the front. Set evicts only when
 * it adds a new key.
 */
using System;
using System.Collections.Concurrent;

namespace Normero.Features.Semantic.Services
{
    /// <summary>
    /// LRU Cache implementation for caching results.
    /// </summary>
    public class LruCache<TKey, TValue>
    {
        private readonly int _maxSize;
        /// <summary>
        /// Maps each key to its list node, so a hit can move the node without searching the list.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<TKey, System.Collections.Generic.LinkedListNode<CacheItem>> _cache = new System.Collections.Generic.Dictionary<TKey, System.Collections.Generic.LinkedListNode<CacheItem>>();
        private readonly System.Collections.Generic.LinkedList<CacheItem> _lruList = new System.Collections.Generic.LinkedList<CacheItem>();
        private readonly object _lock = new object();

        public LruCache(int maxSize)
        {
            // With a maxSize of zero or less, each new key evicts the previous one, so at most one
            // item is held.
            _maxSize = maxSize;
        }

        /// <summary>
        /// Try to get value from cache.
        /// Moves item to front of LRU list if found.
        /// </summary>
        public bool TryGet(TKey key, out TValue value)
        {
            lock (_lock)
            {
                if (_cache.TryGetValue(key, out var node))
                {
                    // Unlinking and re-adding the same node marks it most recently used without
                    // allocating.
                    _lruList.Remove(node);
                    _lruList.AddFirst(node);
                    value = node.Value.Value;
                    return true;
                }

                value = default;
                return false;
            }
        }

        /// <summary>
        /// Set value in cache.
        /// Evicts least recently used item if cache is full.
        /// </summary>
        public void Set(TKey key, TValue value)
        {
            lock (_lock)
            {
                if (_cache.TryGetValue(key, out var existingNode))
                {
                    _lruList.Remove(existingNode);
                    _lruList.AddFirst(existingNode);
                    // Updating an existing key keeps the count unchanged, so it never evicts.
                    existingNode.Value.Value = value;
                    return;
                }

                // Evict least recently used if cache is full
                if (_cache.Count >= _maxSize)
                {
                    // Example with maxSize 2: Set A, Set B, then TryGet A gives order A, B; Set C
                    // then evicts B.
                    var lru = _lruList.Last;
                    if (lru != null)
                    {
                        _cache.Remove(lru.Value.Key);
                        _lruList.RemoveLast();
                    }
                }

                // Add new item
                var newItem = new CacheItem { Key = key, Value = value };
                var newNode = new System.Collections.Generic.LinkedListNode<CacheItem>(newItem);
                _lruList.AddFirst(newNode);
                _cache[key] = newNode;
            }
        }

        /// <summary>
        /// Clear all cached items.
        /// </summary>
        public void Clear()
        {
            lock (_lock)
            {
                _cache.Clear();
                _lruList.Clear();
            }
        }

        /// <summary>
        /// Invalidate cache entries matching key prefix.
        /// </summary>
        public void InvalidateByPrefix(System.Func<TKey, bool> predicate)
        {
            lock (_lock)
            {
                // Keys are collected first because removing from the dictionary while enumerating
                // Keys would throw.
                var keysToRemove = new System.Collections.Generic.List<TKey>();
                foreach (var key in _cache.Keys)
                {
                    // Any key for which the predicate returns true is removed, whatever its
                    // prefix.
                    if (predicate(key))
                    {
                        keysToRemove.Add(key);
                    }
                }

                foreach (var key in keysToRemove)
                {
                    var node = _cache[key];
                    _lruList.Remove(node);
                    _cache.Remove(key);
                }
            }
        }

        /// <summary>
        /// Stores the key beside the value so that eviction from the list tail can remove the
        /// matching dictionary entry.
        /// </summary>
        private class CacheItem
        {
            public TKey Key { get; set; }
            public TValue Value { get; set; }
        }
    }
}
