/*
 * Pairs one value of any type with a list of intervals, storing both references exactly as passed
 * to the constructor.
 */
using MilaLio.Data;
using System.Collections.Generic;

namespace MilaLio.Utils
{
    public class ItemAndIntervals<T>
    {
        public T Item { get; }

        public List<Interval> Intervals { get; }

        public ItemAndIntervals(T aitem, List<Interval> aIntervals)
        {
            Item = aitem;
            Intervals = aIntervals;
        }
    }
}
