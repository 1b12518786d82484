/*
 * Builds and reshapes time-interval sequences for presence tracking. It turns one person's ordered
 * authentications into presence intervals, merges them into runs, and rounds the start and end of
 * working runs; it also has helpers that insert pauses, split spans around pauses or at midnight,
 * and fill in missing days. The rounding methods chain by type: presencefromauthentications yields
 * presence, concatenatesameblocks groups those into concatenatedpresence,
 * concatenateworkandnonworkblocks collects these into alternating working and non-working lists,
 * and roundpresence consumes those lists. Most public methods are lazy iterators, so their checks
 * and exceptions happen only during enumeration, after earlier results have already been yielded.
 */
using Csbehere.Utils;
using CSBeHereEFModel;
using MilaLio.Data;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace MilaLio.Utils
{
    public static partial class PresenceUtils
    {
        /// <summary>
        /// Inserts pauses into a chronological sequence of working intervals: a pause of
        /// pauselength is due once pauseafter has passed since the current block start, and gaps
        /// between intervals count toward that pause. Each item is yielded with the pause intervals
        /// that fall inside its own interval. blockstart, blockend and pausesfound carry over from
        /// item to item, so input order determines the result.
        /// </summary>
        public static IEnumerable<ItemAndIntervals<T>> GeneratePauses<T>(this IEnumerable<T> intervals, Func<T, Interval> dogenerate, TimeSpan pauseafter, TimeSpan pauselength)
        {
            // The 1900 value makes the first gap huge, so for any ordinary pauselength the first
            // real interval resets the block start to its own From.
            DateTime blockstart = new DateTime(1900, 1, 1);
            DateTime blockend = new DateTime(1900, 1, 1);
            TimeSpan pausesfound = new TimeSpan();
            foreach (T b in intervals)
            {
                ItemAndIntervals<T> toret = new ItemAndIntervals<T>(b, new List<Interval>());
                {
                    var bb = dogenerate(b);
                    // A null interval skips every state update, so the next gap is measured from
                    // the last non-null interval.
                    if (bb != null)
                    {
                        DateTime from = bb.From;
                        DateTime to = bb.To;
                        // The gap since the previous interval's end counts as pause already taken;
                        // a From earlier than that end makes the gap negative and reduces it.
                        pausesfound += from - blockend;
                        blockend = from;
                        // A gap at least as long as a full pause ends the block, and work restarts
                        // counting from this interval.
                        if (pausesfound >= pauselength)
                        {
                            blockstart = from;
                            pausesfound = new TimeSpan();
                        }
                        while (blockend < to)
                        {
                            // The pause is due pauseafter after the block start, pushed later by
                            // pause already taken. Example: block from 8:00, pauseafter 6h,
                            // pauselength 30 min, nothing taken gives t1 = 14:00.
                            DateTime t1 = blockstart + pauseafter + pausesfound;
                            if (t1 >= to)
                                blockend = to;
                            else
                            {
                                // Only the rest of the pause is needed: with 15 min already taken
                                // and t1 = 14:15, t2 = 14:30.
                                DateTime t2 = t1 + pauselength - pausesfound;
                                // The whole pause fits, so a new block starts at its end and the
                                // loop may place another pause later in the same interval.
                                if (t2 < to)
                                {
                                    toret.Intervals.Add(new Interval(t1, t2));
                                    blockstart = t2;
                                    blockend = t2;
                                    pausesfound = new TimeSpan();
                                }
                                else
                                {
                                    // The interval ends inside the pause: record the partial pause
                                    // and carry its length, so the next gap can complete it.
                                    toret.Intervals.Add(new Interval(t1, to));
                                    blockend = to;
                                    pausesfound += to - t1;
                                }
                            }
                        }
                    }
                } // Including inaddable blocks as nothing to add
                yield return toret;

            }
        }

        /// <summary>
        /// Both values must be given or both omitted; mixing them throws InvalidOperationException
        /// at once, since this overload is not an iterator. With both null every item gets an empty
        /// pause list.
        /// </summary>
        public static IEnumerable<ItemAndIntervals<T>> GeneratePauses<T>(this IEnumerable<T> intervals, Func<T, Interval> dogenerate, TimeSpan? pauseafter, TimeSpan? pauselength)
        {
            if (pauseafter != null)
            {
                if (pauselength == null)
                    throw new InvalidOperationException("Pause has no length");
                return GeneratePauses(intervals, dogenerate, (TimeSpan)pauseafter, (TimeSpan)pauselength);
            }
            if (pauselength != null)
                throw new InvalidOperationException("Pause has length");
            return intervals.Select(a => new ItemAndIntervals<T>(a, new List<Interval>()));
        }

        /// <summary>
        /// Cuts the span from..to into alternating normal and pause segments. Example: 8:00–16:00
        /// with one pause 12:00–12:30 gives normconvert2(8:00, 12:00), pauseconvert(p, 12:00,
        /// 12:30), normconvert2(12:30, 16:00).
        /// </summary>
        public static IEnumerable<T> flatten<T, P>(DateTime? from, DateTime? to, DateTime? maxpausetime, IEnumerable<P> pauses,
            Func<T> normconvert1, Func<DateTime?, DateTime?, T> normconvert2, Func<P, DateTime, DateTime, T> pauseconvert) where P : IInterval
        {
            // Checked before filtering, so if pauses exist but none overlap the span, the loop
            // yields nothing and a single normconvert2(from, to) comes out instead of
            // normconvert1.
            if (pauses.Any() == false)
            {
                yield return normconvert1();
            }
            else
            {
                // Pauses are clipped at to, or at maxpausetime when to is open.
                DateTime? MaxPauseTime2 = to ?? maxpausetime;
                DateTime? curfrom = from;

                // Keep pauses that end after from and start before the limit; a null bound leaves
                // that side unfiltered.
                if (from != null)
                    pauses = pauses.Where(p => p.To > from.Value);
                if (MaxPauseTime2 != null)
                    pauses = pauses.Where(p => p.From < MaxPauseTime2.Value);

                foreach (P p in pauses)
                {
                    DateTime pauseto;
                    // A normal segment precedes the pause only if there is a gap; with an open
                    // start the first one runs from null.
                    if (curfrom == null || curfrom.Value < p.From)
                        yield return normconvert2(curfrom, p.From);
                    if (MaxPauseTime2 != null && p.To > MaxPauseTime2)
                        pauseto = MaxPauseTime2.Value;
                    else
                        pauseto = p.To;

                    // The pause start is clipped to curfrom, so a pause overlapping the previous
                    // one never reaches back before the current position.
                    yield return pauseconvert(p, ((curfrom != null && p.From < curfrom.Value) ? curfrom.Value : p.From), pauseto);
                    curfrom = pauseto;
                }
                // The trailing normal segment is skipped when the last pause reached or passed to.
                if (to == null || curfrom == null || curfrom.Value < to.Value)
                    yield return normconvert2(curfrom, to);

            }
        }

        /// <summary>
        /// OrderBy is stable, so items with equal From keep a's before b's.
        /// </summary>
        public static IEnumerable<T> combine<T>(this IEnumerable<T> a, IEnumerable<T> b) where T : IInterval
        {
            return a.Concat(b).OrderBy(f => f.From);
        }

        /// <summary>
        /// Splits each item spanning midnight into per-day pieces through splitter, whose two
        /// DateTime? arguments replace the start and end; null keeps the item's own boundary.
        /// Example: Mon 22:00 to Wed 02:00 gives (null, Tue), (Tue, Wed), (Wed, null).
        /// </summary>
        public static IEnumerable<U> dividebyday<T, U>(this IEnumerable<T> a, Func<T, bool> dodivide, Func<T, DateTime> getfrom, Func<T, DateTime> getto,
            Func<T, DateTime?, DateTime?, U> splitter)
        {
            foreach (T p in a)
            {
                // Undivided items, same-day items and items ending exactly at the next midnight
                // pass through whole.
                if (dodivide(p) == false || getfrom(p).Date == getto(p).Date || getto(p) == getfrom(p).Date.AddDays(1))
                {
                    yield return splitter(p, null, null);
                    continue;
                }

                DateTime presday = new DateTime(getfrom(p).Year, getfrom(p).Month, getfrom(p).Day);
                DateTime nextday = presday.AddDays(1);

                yield return splitter(p, null, nextday);

                while (true)
                {
                    presday = nextday;
                    nextday = nextday.AddDays(1);

                    // The last piece keeps the original end; an end exactly on a later midnight
                    // yields no empty extra piece.
                    if (nextday >= getto(p))
                    {
                        yield return splitter(p, presday, null);
                        break;
                    }
                    yield return splitter(p, presday, nextday);
                }
            }
        }


        /// <summary>
        /// Emits one output per day from firstday through lastday, transforming each item and
        /// creating the days between them. Example: firstday 1st, lastday 5th, items on the 2nd and
        /// 4th give missing 1st, item, missing 3rd, item, missing 5th.
        /// </summary>
        public static IEnumerable<O> addmissingdays<T, O>(this IEnumerable<T> a, Func<T, DateTime> getdate, DateTime firstday, DateTime lastday,
            Func<T, O> transformpresence, Func<DateTime, O> createmissingday)
        {
            DateTime daytowrite = firstday;

            foreach (T t in a)
            {
                // Each date must be no earlier than the previous item's date (equal dates are
                // allowed) and no earlier than the day before firstday.
                if (daytowrite > getdate(t).AddDays(1))
                    throw new InvalidOperationException("wrongly ordered!" + daytowrite + " > " + getdate(t).AddDays(1));

                while (daytowrite < getdate(t))
                {
                    yield return createmissingday(daytowrite);
                    daytowrite = daytowrite.AddDays(1);
                }

                yield return transformpresence(t);
                // A repeated date sets the next expected day to the same value again.
                daytowrite = getdate(t).AddDays(1);
            }

            // Fills through lastday inclusive; nothing is added if the items already passed it.
            while (daytowrite <= lastday)
            {
                yield return createmissingday(daytowrite);
                daytowrite = daytowrite.AddDays(1);
            }
        }

        /// <summary>
        /// Turns one person's authentications into intervals between them: n authentications give n
        /// + 1 presences, open-ended before the first and after the last. Empty input yields
        /// nothing.
        /// </summary>
        public static IEnumerable<presence> presencefromauthentications(this IEnumerable<authforpresence> auths)
        {
            using IEnumerator<authforpresence> en = auths.GetEnumerator();
            if (en.MoveNext())
            {
                authforpresence last;
                // Nothing precedes the first authentication, so this interval has no start and its
                // duty, activity and area stay null.
                yield return new presence()
                {
                    startauthentication = null,
                    endauthentication = last = en.Current,
                    from = null,
                    to = last.requesttime,
                    personid = last.personid,
                    personduty = null,
                    activity = null,
                    areaid = null
                };
                while (en.MoveNext())
                {
                    authforpresence a = en.Current;
                    // Equal request times are allowed; a check failing mid-enumeration throws
                    // after earlier presences were yielded.
                    if (a.personid != last.personid)
                        throw new ArgumentException("Auths do not belong to same person");
                    if (a.requesttime < last.requesttime)
                        throw new ArgumentException("Auths not properly ordered");

                    // Each interval takes duty, activity and toareaid from the authentication that
                    // opens it.
                    yield return new presence()
                    {
                        startauthentication = last,
                        endauthentication = a,
                        from = last.requesttime,
                        to = a.requesttime,
                        personid = last.personid,
                        personduty = last.personduty,
                        activity = last.activity,
                        areaid = last.toareaid
                    };
                    last = a;
                }

                yield return new presence()
                {
                    startauthentication = last,
                    endauthentication = null,
                    from = last.requesttime,
                    to = null,
                    personid = last.personid,
                    personduty = last.personduty,
                    activity = last.activity,
                    areaid = last.toareaid
                };
            }
        }

        /// <summary>
        /// Rounds up to the next multiple of minutes, dropping seconds; exact values stay. Examples
        /// at 15: 8:07:30 gives 8:15, 8:15:00 stays; at 60, 8:00:01 gives 9:00.
        /// </summary>
        private static DateTime roundtominutes_from(DateTime from, int minutes)
        {
            DateTime t = new DateTime(from.Year, from.Month, from.Day, from.Hour, from.Minute / minutes * minutes, 0);
            if (from == t)
                return from;
            return t.AddMinutes(minutes);
        }

        /// <summary>
        /// Rounds down to a multiple of minutes, dropping seconds: 16:52:40 at 15 gives 16:45.
        /// </summary>
        private static DateTime roundtominutes_to(DateTime to, int minutes)
        {
            return new DateTime(to.Year, to.Month, to.Day, to.Hour, to.Minute / minutes * minutes, 0);
        }

        /// <summary>
        /// Work start: extratime_enter is added, then the result is rounded up per
        /// roundingunit_enter; Stay keeps the shifted value.
        /// </summary>
        private static DateTime applyrounding_from(DateTime from, CSBeHereEFModel.worktimerounding wtr)
        {
            DateTime t = from + wtr.extratime_enter;
            switch (wtr.roundingunit_enter)
            {
                case CSBeHereEFModel.RoundingUnit.Stay:
                    return t;
                case CSBeHereEFModel.RoundingUnit.Minute:
                    return roundtominutes_from(t, 1);
                case CSBeHereEFModel.RoundingUnit.FiveMinutes:
                    return roundtominutes_from(t, 5);
                case CSBeHereEFModel.RoundingUnit.QuaterHour:
                    return roundtominutes_from(t, 15);
                case CSBeHereEFModel.RoundingUnit.HalfHour:
                    return roundtominutes_from(t, 30);
                case CSBeHereEFModel.RoundingUnit.Hour:
                    return roundtominutes_from(t, 60);
                default:
                    throw new Exception("Invalid rounding unit!");
            }
        }

        /// <summary>
        /// Work end: extratime_leave is subtracted, then rounded down. Example: 16:52 with 5 min
        /// extra at QuaterHour gives 16:47, then 16:45.
        /// </summary>
        private static DateTime applyrounding_to(DateTime to, CSBeHereEFModel.worktimerounding wtr)
        {
            DateTime t = to - wtr.extratime_leave;
            switch (wtr.roundingunit_leave)
            {
                case CSBeHereEFModel.RoundingUnit.Stay:
                    return t;
                case CSBeHereEFModel.RoundingUnit.Minute:
                    return roundtominutes_to(t, 1);
                case CSBeHereEFModel.RoundingUnit.FiveMinutes:
                    return roundtominutes_to(t, 5);
                case CSBeHereEFModel.RoundingUnit.QuaterHour:
                    return roundtominutes_to(t, 15);
                case CSBeHereEFModel.RoundingUnit.HalfHour:
                    return roundtominutes_to(t, 30);
                case CSBeHereEFModel.RoundingUnit.Hour:
                    return roundtominutes_to(t, 60);
                default:
                    throw new Exception("Invalid rounding unit!");
            }
        }

        /// <summary>
        /// Rounds only when a rounding setting and a start exist, the preceding non-working mode
        /// passes IsNotWorkingRounding, and the non-working time is unknown or strictly longer than
        /// minimumdelayforenterrounding; otherwise returns from unchanged.
        /// </summary>
        private static DateTime? applyroundingifneeded_from(CSBeHereEFModel.PresenceMode prevpresencemode, TimeSpan? notworkinglength, DateTime? from,
            CSBeHereEFModel.worktimerounding wtr)
        {
            if (wtr != null && from != null && prevpresencemode.IsNotWorkingRounding())
                if (notworkinglength == null || notworkinglength > wtr.minimumdelayforenterrounding)
                    return applyrounding_from(from.Value, wtr);
            return from;
        }

        /// <summary>
        /// Same rules for the end with minimumdelayforleaverounding, and also skipped when the
        /// ending authentication is Manual; a null type still rounds.
        /// </summary>
        private static DateTime? applyroundingifneeded_to(CSBeHereEFModel.PresenceMode prevpresencemode, TimeSpan? notworkinglength, DateTime? to,
            CSBeHereEFModel.worktimerounding wtr, AuthType? toauthtype)
        {
            if (wtr != null && to != null && prevpresencemode.IsNotWorkingRounding())
                if (notworkinglength == null || notworkinglength > wtr.minimumdelayforleaverounding)
                    if (toauthtype != AuthType.Manual)
                        return applyrounding_to(to.Value, wtr);
            return to;
        }
        
        /// <summary>
        /// Each presence is offered to the open group through tryadd; a refusal closes that group
        /// and starts a new one. Non-empty input always ends by yielding the open group.
        /// </summary>
        public static IEnumerable<concatenatedpresence> concatenatesameblocks(this IEnumerable<presence> pres)
        {
            using IEnumerator<presence> en = pres.GetEnumerator();
            if (en.MoveNext())
            {
                concatenatedpresence curpres = new concatenatedpresence(en.Current);

                while (en.MoveNext())
                {
                    presence p = en.Current;
                    if (curpres.tryadd(p) == false)
                    {
                        yield return curpres;
                        curpres = new concatenatedpresence(p);
                    }
                }
                yield return curpres;
            }
        }

        /// <summary>
        /// Groups by Working versus not Working only, so different non-working modes share a list
        /// and the lists alternate.
        /// </summary>
        public static IEnumerable<List<concatenatedpresence>> concatenateworkandnonworkblocks(this IEnumerable<concatenatedpresence> pres)
        {
            using IEnumerator<concatenatedpresence> en = pres.GetEnumerator();

            if (en.MoveNext())
            {
                List<concatenatedpresence> toret = new List<concatenatedpresence>() { en.Current };
                while (en.MoveNext())
                {
                    concatenatedpresence p = en.Current;
                    if ((toret.Last().presencemode == PresenceMode.Working) == (p.presencemode == PresenceMode.Working))
                        toret.Add(p);
                    else
                    {
                        yield return toret;
                        toret = new List<concatenatedpresence>() { p };
                    }
                }
                yield return toret;
            }
        }

        /// <summary>
        /// Emits one work run rounded against its neighbouring non-working runs, followed by the
        /// non-working run after it. The run before it is not emitted here; it went out as the
        /// following run in the previous call.
        /// </summary>
        private static IEnumerable<roundedpresence> outputblocks(List<concatenatedpresence> prevnonworkblock,
            List<concatenatedpresence> workblock, List<concatenatedpresence> nextnonworkblock, worktimerounding wtr)
        {
            if (workblock != null)
            {
                PresenceMode prevnonworkmode = prevnonworkblock.Last().presencemode;

                TimeSpan? notworkinglength;
                // An open start leaves the length unknown, which allows rounding regardless of the
                // minimum delay.
                if (prevnonworkblock.Any(p => p.from == null))
                    notworkinglength = null;
                else
                    notworkinglength = new TimeSpan(prevnonworkblock.Sum(p => (p.to.Value - p.from.Value).Ticks));

                // fromwork is the rounded start of the whole run; pieces inside it are only
                // clamped against it.
                DateTime? fromwork = applyroundingifneeded_from(prevnonworkmode, notworkinglength, workblock.First().from.Value, wtr);

                // The work run is last: only its start is rounded; earlier starts and ends are
                // pulled up to fromwork, and open ends stay null.
                if (nextnonworkblock == null)
                {
                    foreach (var p in workblock)
                    {
                        yield return new roundedpresence()
                        {
                            basepresence = p,
                            roundedfrom = (p.from.Value < fromwork) ? fromwork : p.from.Value,
                            roundedto = (p.to != null && p.to.Value < fromwork) ? fromwork : p.to
                        };
                    }
                }
                else
                {
                    PresenceMode nextnonworkmode = nextnonworkblock.First().presencemode;

                    TimeSpan? nonworkinglength;
                    if (nextnonworkblock.Any(p => p.to == null))
                        nonworkinglength = null;
                    else
                        nonworkinglength = new TimeSpan(nextnonworkblock.Sum(p => (p.to.Value - p.from.Value).Ticks));
                    // towork is the rounded end of the run, using the following run's first mode
                    // and the last authentication type.
                    DateTime? towork = applyroundingifneeded_to(nextnonworkmode, nonworkinglength, workblock.Last().to.Value, wtr, workblock.Last().getlastauthtype());

                    foreach (var p in workblock)
                    {
                        yield return new roundedpresence()
                        {
                            basepresence = p,
                            roundedfrom = (towork < fromwork) ? fromwork : ((p.from.Value > towork) ? towork : ((p.from.Value < fromwork) ? fromwork : p.from.Value)),
                            roundedto = (towork < fromwork) ? towork : ((p.to.Value < fromwork) ? fromwork : ((p.to.Value > towork) ? towork : p.to.Value)),
                        };
                    }
                }
            }

            if (nextnonworkblock != null)
            {
                // Non-working pieces pass through unrounded.
                foreach (var p in nextnonworkblock)
                {
                    yield return new roundedpresence()
                    {
                        basepresence = p,
                        roundedfrom = p.from,
                        roundedto = p.to
                    };
                }
            }

        }

        /// <summary>
        /// Keeps a window of the previous non-working run, the current work run and the following
        /// non-working run; each new work run flushes the window through outputblocks, and a final
        /// flush emits the rest. A leading non-working run comes out when the first work run
        /// arrives.
        /// </summary>
        public static IEnumerable<roundedpresence> roundpresence(this IEnumerable<List<concatenatedpresence>> pres, worktimerounding wtr)
        {
            List<concatenatedpresence> prevnonworkblock = null;
            List<concatenatedpresence> workblock = null;
            List<concatenatedpresence> nextnonworkblock = null;

            foreach (List<concatenatedpresence> p in pres)
            {
                if (p.First().presencemode == PresenceMode.Working)
                {
                    foreach (var q in outputblocks(prevnonworkblock, workblock, nextnonworkblock, wtr))
                        yield return q;

                    // The run after the flushed work becomes the run before the new one, giving
                    // its mode and length for rounding the new start.
                    prevnonworkblock = nextnonworkblock;
                    workblock = p;
                    nextnonworkblock = null;
                }
                else
                {
                    // Input from concatenateworkandnonworkblocks alternates, so two non-working
                    // lists in a row are rejected.
                    if (nextnonworkblock != null)
                        throw new InvalidOperationException("There is another non-work block");
                    nextnonworkblock = p;
                }
            }

            foreach (var p in outputblocks(prevnonworkblock, workblock, nextnonworkblock, wtr))
                yield return p;
        }
    }
}
