// Stands in for the maker library's sequence helper DorneBex.Common.NotNull (reference types; the value-type
// version is the caller's own).
namespace DorneBex.Common
{
    public static class EnumerableNotNullExtensions
    {
        /// <summary>The sequence without its null entries, in order.</summary>
        public static IEnumerable<T> NotNull<T>(this IEnumerable<T?> source) where T : class =>
            source.Where(item => item != null).Select(item => item!);
    }
}
