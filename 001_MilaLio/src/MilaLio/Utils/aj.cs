namespace MilaLio.Utils
{
    /// <summary>A person with the day pieces of his presence (PresenceUtils.5.cs).</summary>
    public class aj<T1, T2>
    {
        public T1 p1 { get; }
        public T2 p2 { get; }

        public aj(T1 ap1, T2 ap2)
        {
            p1 = ap1;
            p2 = ap2;
        }
    }

    /// <summary>One day piece of a presence (PresenceUtils.5.cs).</summary>
    public class ak<T1, T2, T3, T4, T5, T6, T7, T8, T9>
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

        public ak(T1 personduty, T2 from, T3 to, T4 activity, T5 basepresence, T6 rawfrom, T7 rawto, T8 note, T9 areaid)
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

    /// <summary>A pair of the person's pieces and one of them (PresenceUtils.5.cs).</summary>
    public class al<T1, T2>
    {
        public T1 p1 { get; }
        public T2 p2 { get; }

        public al(T1 ap1, T2 ap2)
        {
            p1 = ap1;
            p2 = ap2;
        }
    }
}
