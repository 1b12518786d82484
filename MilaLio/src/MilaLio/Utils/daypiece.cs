/*
 * Holds three immutable generic classes. Each constructor copies its arguments into get-only
 * properties as given, with no checks or conversion, so the type arguments alone decide what a
 * holder carries. None of them overrides Equals, so two holders with the same values are still
 * different objects for equality.
 */
namespace MilaLio.Utils
{
    /// <summary>A person with the day pieces of his presence.</summary>
    public class persondaypieces<T1, T2>
    {
        public T1 person { get; }
        public T2 pieces { get; }

        public persondaypieces(T1 aperson, T2 apieces)
        {
            person = aperson;
            pieces = apieces;
        }
    }

    /// <summary>One day piece of a presence.</summary>
    public class daypiece<T1, T2, T3, T4, T5, T6, T7, T8, T9>
    {
        public T1 personduty { get; }
        public T2 from { get; }
        public T3 to { get; }
        public T4 activity { get; }
        public T5 basepresence { get; }
        public T6 rawfrom { get; }
        public T7 rawto { get; }
        public T8 note { get; }
        public T9 areaid { get; }

        /// <summary>
        /// The parameter names match the property names, so each assignment below needs this. to
        /// reach the property rather than the parameter.
        /// </summary>
        public daypiece(T1 personduty, T2 from, T3 to, T4 activity, T5 basepresence, T6 rawfrom, T7 rawto, T8 note, T9 areaid)
        {
            this.personduty = personduty;
            this.from = from;
            this.to = to;
            this.activity = activity;
            this.basepresence = basepresence;
            this.rawfrom = rawfrom;
            this.rawto = rawto;
            this.note = note;
            this.areaid = areaid;
        }
    }

    /// <summary>A pair of the person's pieces and one of them.</summary>
    public class persondaypiece<T1, T2>
    {
        public T1 personpieces { get; }
        public T2 piece { get; }

        public persondaypiece(T1 apersonpieces, T2 apiece)
        {
            personpieces = apersonpieces;
            piece = apiece;
        }
    }
}
