/*
 * Runs an action on each item of any sequence, in order, enumerating the sequence once.
 */
namespace MilaLio.Utils
{
    public static class CollectionExtensions
    {
        public static void ForEach<T>(this IEnumerable<T> source, Action<T> action)
        {
            foreach (T item in source)
                action(item);
        }
    }
}
