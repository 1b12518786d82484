// Stand-in for the Future() part of Entity Framework Plus, which is not served for EF Core 3.1:
// a deferred query that runs once, on its first enumeration, and keeps its rows.
using System.Collections;

namespace Z.EntityFramework.Plus
{
    public class QueryFutureEnumerable<T> : IEnumerable<T>
    {
        private readonly IQueryable<T> _query;
        private List<T> _result;

        public QueryFutureEnumerable(IQueryable<T> query) => _query = query;

        public IEnumerator<T> GetEnumerator() => (_result ??= _query.ToList()).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public static class QueryFutureExtensions
    {
        public static QueryFutureEnumerable<T> Future<T>(this IQueryable<T> query) => new QueryFutureEnumerable<T>(query);
    }
}
