using System.Collections.Concurrent;

namespace Normero.Core.Infrastructure
{
    /// <summary>
    /// Pools List&lt;T&gt; instances to reduce GC pressure from repeated allocations.
    /// Use for temporary lists that are created, used, and discarded within a single operation.
    /// </summary>
    public static class ListPool<T>
    {
        /// <summary>
        /// At most 16 lists are kept; lists returned beyond that are dropped for the collector to
        /// reclaim.
        /// </summary>
        private const int MaxPoolSize = 16;
        private static readonly ConcurrentStack<List<T>> _pool = new();
        
        /// <summary>
        /// Rents a list from the pool or creates a new one.
        /// </summary>
        public static List<T> Rent()
        {
            if (_pool.TryPop(out var list))
            {
                // Pooled lists are cleared on rent rather than on return, so a returned list keeps
                // its items until it is rented again.
                list.Clear();
                return list;
            }
            return new List<T>();
        }
        
        /// <summary>
        /// Rents a list with the specified initial capacity.
        /// The list may be larger if retrieved from pool.
        /// </summary>
        public static List<T> Rent(int capacity)
        {
            if (_pool.TryPop(out var list))
            {
                list.Clear();
                // Capacity only grows, never shrinks: a pooled list of capacity 64 rented with 10
                // stays at 64.
                if (list.Capacity < capacity)
                    list.Capacity = capacity;
                return list;
            }
            return new List<T>(capacity);
        }
        
        /// <summary>
        /// Returns a list to the pool for future reuse.
        /// </summary>
        public static void Return(List<T>? list)
        {
            if (list == null) return;
            // The count check and the push are separate steps, so concurrent returns can leave the
            // pool slightly above 16.
            if (_pool.Count < MaxPoolSize)
                _pool.Push(list);
        }
    }
}
