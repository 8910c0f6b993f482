// Stand-in for the platform's collection extension methods.
using System.Collections.ObjectModel;

namespace FendaVia.Em2s
{
    public static class CollectionExtensions
    {
        // Yields each item followed by all of its descendants (depth first, pre-order).
        public static IEnumerable<T> RecursiveSelect<T>(this IEnumerable<T> source, Func<T, IEnumerable<T>> children)
        {
            if (source is null)
            {
                yield break;
            }

            foreach (var item in source)
            {
                yield return item;

                var itemChildren = item is null ? null : children(item);
                if (itemChildren is null)
                {
                    continue;
                }

                foreach (var descendant in RecursiveSelect(itemChildren, children))
                {
                    yield return descendant;
                }
            }
        }

        public static void AddRange<T>(this ICollection<T> collection, IEnumerable<T> items)
        {
            if (items is null)
            {
                return;
            }

            foreach (var item in items.ToList())
            {
                collection.Add(item);
            }
        }

        public static void ForEach<T>(this IEnumerable<T> source, Action<T> action)
        {
            foreach (var item in source)
            {
                action(item);
            }
        }

        public static ReadOnlyCollection<T> ToReadOnlyCollection<T>(this IEnumerable<T> source)
        {
            return new ReadOnlyCollection<T>(source.ToList());
        }

        public static void RemoveItems<T>(this ICollection<T> collection, IEnumerable<T> items)
        {
            if (items is null)
            {
                return;
            }

            foreach (var item in items.ToList())
            {
                collection.Remove(item);
            }
        }
    }
}
