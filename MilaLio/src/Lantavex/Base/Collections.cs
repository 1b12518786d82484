/*
 * Small shared helpers. Two dictionaries return a default or null for a missing key instead of
 * throwing, and sequence builders fill them. There are generic min/max, a TimeSpan sum, and date
 * and duration helpers used by the presence reports.
 */
namespace Lantavex.Base
{
    /// <summary>A dictionary whose indexer gives the default value for a missing key.</summary>
    public class DefaultingDictionary<TKey, TValue> : Dictionary<TKey, TValue>
    {
        public TValue DefaultValue { get; }

        public DefaultingDictionary(TValue defaultValue = default) => DefaultValue = defaultValue;

        /// <summary>
        /// Get-only and hiding the base indexer, so values go in through Add; read through a
        /// Dictionary-typed reference, a missing key still throws KeyNotFoundException.
        /// </summary>
        public new TValue this[TKey key] => TryGetValue(key, out TValue value) ? value : DefaultValue;
    }

    /// <summary>A dictionary of values whose indexer gives null for a missing key.</summary>
    public class NullingDictionary<TKey, TValue> : Dictionary<TKey, TValue> where TValue : struct
    {
        /// <summary>
        /// TValue is limited to structs so a missing key can be told from a stored default: a
        /// stored 0 reads as 0, an absent key as null.
        /// </summary>
        public new TValue? this[TKey key] => TryGetValue(key, out TValue value) ? value : (TValue?)null;
    }

    /// <summary>
    /// On a tie both Min and Max return the first argument.
    /// </summary>
    public static class GenericMinMax
    {
        public static T Min<T>(T a, T b) where T : IComparable<T> => a.CompareTo(b) <= 0 ? a : b;

        public static T Max<T>(T a, T b) where T : IComparable<T> => a.CompareTo(b) >= 0 ? a : b;
    }

    public static class EnumerableExtensions
    {
        public static DefaultingDictionary<TKey, TValue> ToDefaultingDictionary<TSource, TKey, TValue>(this IEnumerable<TSource> source, Func<TSource, TKey> key, Func<TSource, TValue> value, TValue defaultValue = default)
        {
            var result = new DefaultingDictionary<TKey, TValue>(defaultValue);
            // Add throws ArgumentException when two items give the same key, so the key selector
            // must be unique over the source; a null key throws too.
            foreach (TSource item in source)
                result.Add(key(item), value(item));
            return result;
        }

        public static NullingDictionary<TKey, TValue> ToNullingDictionary<TSource, TKey, TValue>(this IEnumerable<TSource> source, Func<TSource, TKey> key, Func<TSource, TValue> value) where TValue : struct
        {
            var result = new NullingDictionary<TKey, TValue>();
            // Same unique-key rule as ToDefaultingDictionary.
            foreach (TSource item in source)
                result.Add(key(item), value(item));
            return result;
        }

        public static IEnumerable<T> WhereNotNull<T>(this IEnumerable<T> source) where T : class => source.Where(item => item != null);

        /// <summary>
        /// Starts from TimeSpan.Zero, so an empty sequence sums to zero; a total past
        /// TimeSpan.MaxValue throws OverflowException.
        /// </summary>
        public static TimeSpan Sum<T>(this IEnumerable<T> source, Func<T, TimeSpan> selector)
            => source.Aggregate(TimeSpan.Zero, (sum, item) => sum + selector(item));

        /// <summary>The element with the greatest key, or the default of an empty sequence.</summary>
        public static TSource MaxBy<TSource, TKey>(this IEnumerable<TSource> source, Func<TSource, TKey> key)
            => source.OrderByDescending(key).FirstOrDefault();
    }

    public static class DateTimeExtensions
    {
        public static DateTime FirstDayOfYear(this DateTime d) => new DateTime(d.Year, 1, 1);

        public static DateTime LastDayOfYear(this DateTime d) => new DateTime(d.Year, 12, 31);

        public static DateTime StartOfMonth(this DateTime d) => new DateTime(d.Year, d.Month, 1);

        /// <summary>
        /// A day in February of a leap year goes to February 1, then March 1, then back one day to
        /// the 29th; the time of day is dropped.
        /// </summary>
        public static DateTime LastDayOfMonth(this DateTime d) => d.StartOfMonth().AddMonths(1).AddDays(-1);

        /// <summary>Hours (also over 24) and minutes, e.g. -1:05 or 27:30.</summary>
        public static string ToHoursAndMinutes(this TimeSpan t)
            => (t < TimeSpan.Zero ? "-" : "") + $"{(long)Math.Abs(t.TotalHours)}:{Math.Abs(t.Minutes):00}";

        /// <summary>The last moment of the month.</summary>
        public static DateTime EndOfMonth(this DateTime d) => d.StartOfMonth().AddMonths(1).AddTicks(-1);
    }

    public static class ForeignKeyExtensions
    {
        /// <summary>A foreign key used as a dictionary key.</summary>
        public static int NotNullFK(this int fk) => fk;
    }
}
