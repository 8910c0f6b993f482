// Stand-in for the platform's collection helpers: projections that drop null results.
namespace FendaVia.Influx
{
    public static class LinqExtensions
    {
        public static IEnumerable<TResult> SelectNonNull<TSource, TResult>(this IEnumerable<TSource> source, Func<TSource, TResult> selector)
        {
            if (source == null)
            {
                throw new ArgumentNullException(nameof(source));
            }

            if (selector == null)
            {
                throw new ArgumentNullException(nameof(selector));
            }

            return source.Select(selector).Where(result => result != null);
        }

        public static IEnumerable<T> SelectNonNull<T>(this IEnumerable<T> source) where T : class
        {
            if (source == null)
            {
                throw new ArgumentNullException(nameof(source));
            }

            return source.Where(item => item != null);
        }
    }
}
