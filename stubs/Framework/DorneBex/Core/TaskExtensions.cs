// Stands in for the maker library's sequence helper (DorneBex.Core.ForEachAsync): running an asynchronous action on
// each item of a sequence in turn.
namespace DorneBex.Core
{
    public static class AsyncSequenceExtensions
    {
        /// <summary>Runs <paramref name="action" /> on each item, one after the other.</summary>
        public static async Task ForEachAsync<T>(this IEnumerable<T> source, Func<T, Task> action)
        {
            foreach (var item in source)
            {
                await action(item).ConfigureAwait(false);
            }
        }
    }
}
