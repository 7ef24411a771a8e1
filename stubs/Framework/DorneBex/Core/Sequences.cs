// Stand-in for the maker's collection helpers: running an action over a sequence, applying an action lazily while
// enumerating, and adding a sequence to an observable collection. Its users call them without importing the
// library's namespaces, so they live in System.Linq with the sequence operators they sit beside.
using System.Collections.ObjectModel;

namespace System.Linq
{
    public static class SequenceExtensions
    {
        public static void ForEach<T>(this IEnumerable<T> source, Action<T> action)
        {
            foreach (var item in source)
                action(item);
        }

        /// <summary>Runs <paramref name="action"/> on each item as the sequence is enumerated.</summary>
        public static IEnumerable<T> Do<T>(this IEnumerable<T> source, Action<T> action)
        {
            foreach (var item in source)
            {
                action(item);
                yield return item;
            }
        }

        public static void AddRange<T>(this ObservableCollection<T> collection, IEnumerable<T> items)
        {
            foreach (var item in items.ToList())
                collection.Add(item);
        }
    }
}
