/*
 * Drops null entries from a sequence of nullable value types and yields the underlying values
 * lazily.
 */
using System.Linq;

namespace System.Collections.Generic
{
    internal static class EnumerableExtensions
    {
        public static IEnumerable<T> NotNull<T>(this IEnumerable<T?> enumerable) where T : struct
        {
            return enumerable.Where(value => value.HasValue).Select(value => value!.Value);
        }
    }
}
