/*
 * Time ranges between two DateTime points, with helpers for length, overlap, clamping and
 * subtraction. Interval accepts To before From, while PositiveInterval rejects that when it is
 * built and can cut a range out of itself.
 */
namespace MilaLio.Data
{
    public class Interval : MilaLio.Utils.IInterval
    {
        public DateTime From { get; set; }
        public DateTime To { get; set; }

        /// <summary>
        /// A reversed range reports zero length instead of a negative span; IsNegative tells the
        /// two cases apart.
        /// </summary>
        public TimeSpan Length => To > From ? To - From : TimeSpan.Zero;
        public bool IsNegative => To < From;

        public Interval(DateTime from, DateTime to)
        {
            this.From = from;
            this.To = to;
        }

        public Interval(DateTime date) : this(date, date)
        {
        }

        public Interval AddDays(double value)
        {
            return new Interval(From.AddDays(value), To.AddDays(value));
        }

        /// <summary>
        /// The comparisons are strict, so ranges that only share an endpoint do not intersect.
        /// </summary>
        public bool IsIntersecting(Interval other)
        {
            return From < other.To && other.From < To;
        }

        public bool IsIntersecting(DateTime from, DateTime to)
        {
            return From < to && from < To;
        }

        /// <summary>
        /// Takes the later start and the earlier end; for disjoint inputs the result is reversed,
        /// so check IsNegative.
        /// </summary>
        public Interval Intersect(Interval other)
        {
            return new Interval( From > other.From ? From : other.From, To < other.To ? To : other.To);
        }

        /// <summary>
        /// Clamps this range into [from, to]; a range wholly outside collapses to zero length at
        /// the nearer bound, e.g. 10:00–12:00 against 13:00–15:00 gives 13:00–13:00.
        /// </summary>
        public Interval Intersect(DateTime from, DateTime to)
        {
            DateTime f;

            if (this.From < from)
                if (this.To < from)
                    return new Interval(from, from);
                else
                    f = from;
            else
                f = this.From;

            DateTime t;
            if (this.To > to)
                if (this.From > to)
                    return new Interval(to, to);
                else
                    t = to;
            else
                t = this.To;

            return new Interval(f, t);
        }
    }

    public class PositiveInterval : Interval
    {
        public PositiveInterval(DateTime from, DateTime to) : base(from, to)
        {
            if (to < from)
                throw new ArgumentException();
        }

        /// <summary>
        /// Yields what is left after removing [from, to]: none, one or two pieces, e.g. 08:00–17:00
        /// minus 12:00–13:00 gives 08:00–12:00 and 13:00–17:00; a range that only touches an end
        /// returns this unchanged.
        /// </summary>
        public IEnumerable<PositiveInterval> Except(DateTime from, DateTime to)
        {
            if (to < from)
                throw new ArgumentException();

            if (from >= this.To || to <= this.From)
                yield return this;
            else
            {
                if (from > this.From) 
                    yield return new PositiveInterval(this.From, from);

                if (to < this.To)
                    yield return new PositiveInterval(to, this.To);
            }
        }
    }
}
