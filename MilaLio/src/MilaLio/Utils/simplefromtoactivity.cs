/*
 * A read-only time span from From to To, tagged with an activity. Its interval tests delegate to
 * the given Interval's own overloads that take the two bounds.
 */
using System;
using CSBeHereEFModel;
using MilaLio.Data;

namespace MilaLio.Utils
{
    public class simplefromtoactivity : IInterval
    {
        public DateTime From { get; }
        public DateTime To { get; }
        public activity Activity { get; }

        internal simplefromtoactivity(DateTime afrom, DateTime ato, activity aactivity)
        {
            From = afrom;
            To = ato;
            Activity = aactivity;
        }

        /// <summary>
        /// Reversed or equal bounds give zero, so From 10:00 and To 9:00 yields TimeSpan.Zero.
        /// </summary>
        public TimeSpan Length => To > From ? To - From : TimeSpan.Zero;

        public Interval Intersect(Interval i)
        {
            return i.Intersect(From, To);
        }

        public bool IsIntersecting(Interval i)
        {
            return i.IsIntersecting(From, To);
        }
    }
}
