// Stand-in for the maker's cache (DorneBex.Core.Caching): a thread-safe least-recently-used cache that builds
// missing values with a factory and drops the least recently used entry past its capacity.
namespace DorneBex.Core.Caching
{
    public class ConcurrentLruCache<TKey, TValue> where TKey : notnull
    {
        private readonly Func<TKey, TValue> _factory;
        private readonly int _capacity;
        private readonly Dictionary<TKey, LinkedListNode<(TKey Key, TValue Value)>> _map = new();
        private readonly LinkedList<(TKey Key, TValue Value)> _order = new();

        public ConcurrentLruCache(Func<TKey, TValue> factory, int capacity)
        {
            _factory = factory;
            _capacity = capacity;
        }

        public TValue Get(TKey key)
        {
            lock (_map)
            {
                if (_map.TryGetValue(key, out var node))
                {
                    _order.Remove(node);
                    _order.AddFirst(node);
                    return node.Value.Value;
                }

                var value = _factory(key);
                _map[key] = _order.AddFirst((key, value));
                if (_map.Count > _capacity)
                {
                    var last = _order.Last!;
                    _order.RemoveLast();
                    _map.Remove(last.Value.Key);
                }

                return value;
            }
        }
    }
}
