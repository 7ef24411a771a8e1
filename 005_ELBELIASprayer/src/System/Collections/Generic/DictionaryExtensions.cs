/*
 * Read-only dictionary lookups that return a fallback instead of throwing when the key is missing.
 */
using System.Collections.Generic;

namespace System.Collections.Generic
{
    internal static class DictionaryExtensions
    {
        public static TValue GetOrDefault<TKey, TValue>(this IReadOnlyDictionary<TKey, TValue> dictionary, TKey key)
        {
            return dictionary.TryGetValue(key, out var value) ? value : default;
        }

        /// <summary>
        /// Limited to value types so a missing key yields null, which is distinct from a stored
        /// default such as 0.
        /// </summary>
        public static TValue? GetOrNull<TKey, TValue>(this IReadOnlyDictionary<TKey, TValue> dictionary, TKey key) where TValue : struct
        {
            return dictionary.TryGetValue(key, out var value) ? value : null;
        }
    }
}
