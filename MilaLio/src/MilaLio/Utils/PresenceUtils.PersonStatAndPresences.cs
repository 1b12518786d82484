/*
 * Turns precomputed duty and presence figures into a per-person statistics record, and converts an
 * ordered sequence of rounded presences into PersonPresence items. getpersonstat only combines its
 * arguments: the caller supplies the totals, the activity groups and the previous, current and
 * next month sums, and nothing here queries or changes them. Day counts are truncated down to half
 * days and hour counts down to half hours. personpresences is a lazy iterator that looks one
 * element back. This lets the gap between two consecutive entries that have neither an activity
 * nor an area become its own closed interval.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Linq;
using Lantavex.Base;
using Csbehere.Utils;

namespace MilaLio.Utils;

public static partial class PresenceUtils
{
    /// <summary>
    /// Lookups that need pd.dayhours or cp yield null when either one is missing, so callers must
    /// handle nullable results. The activity groups are enumerated once per dictionary that is
    /// built, which can be up to three times. The result is returned unchanged after it is built.
    /// </summary>
    private static personstat getpersonstat(
        DateTime                                                                           startdate,
        DateTime                                                                           enddateplus1,
        List<CSBeHereEFModel.activity>                                                     fundedactivities,
        bool                                                                               evaluateauthorizations,
        CSBeHereEFModel.personduty                                                         pd,
        decimal                                                                            dutysum,
        combinedpresences?                                                                 cp,
        TimeSpan                                                                           requiredpresence,
        TimeSpan                                                                           totalpresence,
        TimeSpan                                                                           workingpresence,
        TimeSpan                                                                           nonworkingpresence,
        IEnumerable<IGrouping<int, onepresence>>                                           presencegroups,
        CSBeHereEFModel.persondutymonthworksum?                                            worksum,
        CSBeHereEFModel.persondutymonthworksum?                                            prevworksum,
        CSBeHereEFModel.persondutymonthworksum?                                            nextworksum,
        IEnumerable<CSBeHereEFModel.persondutymonthactivitysum>?                           actsums,
        IEnumerable<CSBeHereEFModel.persondutymonthactivitysum>?                           prevmonthactsums,
        IEnumerable<CSBeHereEFModel.persondutymonthactivitysum>?                           nextmonthactsums,
        Dictionary<CSBeHereEFModel.activity, CSBeHereEFModel.persondutymonthactivitysum>? prevfoundactsums,
        Dictionary<CSBeHereEFModel.activity, CSBeHereEFModel.persondutymonthactivitysum>? nextfoundactsums)
    {
        // startminutes takes the previous month's end balance and falls back to this month's
        // start. endminutes prefers this month's end, then next month's start, and then derives a
        // value. For example, a previous end of 120, a total presence of 161.5 h (9690 min) and a
        // dutysum of 160 give 120+9690-9600=210. Day values use Truncate(hours/dayhours*2)/2, so
        // 62 h at 8 h/day gives 7.5. Overtime days count only the presence above requiredpresence.
        // For HOURS, wage is whole truncated hours times hourlywage. WAGE gets hours but no wage.
        var res = new personstat
                  {
                      startdate        = startdate,
                      enddateplus1     = enddateplus1,
                      fundedactivities = fundedactivities,
                      person           = pd.person,
                      personduty       = pd,
                      worksum          = worksum,
                      hassomepreviousworksum =
                          pd.persondutymonthworksums
                            .Any(pdmws => pdmws.month < startdate) ||
                          pd.persondutymonthactivitysums
                            .Any(pdmws => pdmws.month < startdate),
                      prevworksum  = prevworksum,
                      nextworksum  = nextworksum,
                      hassomenextworksum =
                          pd.persondutymonthworksums
                            .Any(pdmws => pdmws.month >= enddateplus1) ||
                          pd.persondutymonthactivitysums
                            .Any(pdmws => pdmws.month >= enddateplus1),
                      thisactsums = actsums?.ToDictionary(pdmasum => pdmasum.activity),
                      nextmonthactsums =
                          nextmonthactsums
                              ?.ToDictionary(pdmasum => pdmasum.activity),
                      nextfoundactsums = nextfoundactsums,
                      prevmonthactsums =
                          prevmonthactsums
                              ?.ToDictionary(pdmasum => pdmasum.activity),
                      prevfoundactsums = prevfoundactsums,
                      startminutes     = prevworksum?.monthendminutes ?? worksum?.monthstartminutes,
                      endminutes =
                          worksum?.monthendminutes
                          ?? (nextworksum is not null
                                  ? nextworksum.monthstartminutes
                                  : prevworksum?.monthendminutes != null
                                      ? (int)Math.Truncate((decimal)prevworksum.monthendminutes.Value
                                                           + (decimal)totalpresence.TotalMinutes
                                                           - dutysum * 60)
                                      : (int?)null),
                      note = worksum?.note,
                      dutysum = requiredpresence,
                      presencesum = totalpresence,
                      activitysums = cp != null
                                         ? presencegroups
                                               .ToNullingDictionary(g => g.Key,
                                                                    g => g.Sum(op => op
                                                                                    .getlength(startdate)))
                                         : null,
                      activitydaycounts =
                          pd.dayhours != null && cp != null
                              ? presencegroups.ToNullingDictionary(g => g.Key,
                                                                   g
                                                                       => Math.Truncate(g.Sum(op => op
                                                                                               .getlength(startdate))
                                                                                          .TotalHours
                                                                                        / (double)pd.dayhours
                                                                                                    .Value * 2)
                                                                       / 2)
                              : null,
                      activitydays = pd.dayhours != null && cp != null
                                         ? presencegroups.ToDefaultingDictionary(g => g.Key,
                                                                        g => g.Key
                                                                             + " ("
                                                                             + Math.Truncate(g.Sum(op => op
                                                                                                     .getlength(startdate))
                                                                                                .TotalHours
                                                                                     / (double)pd.dayhours!
                                                                                          .Value * 2)
                                                                             / 2
                                                                             + ")",
                                                                        null)
                                         : null,
                      containsunauthorized = evaluateauthorizations
                                                 ? cp != null && cp.presence.Any(p => p
                                                                                  .authorizationmissing() ==
                                                                                  true)
                                                 : (bool?)null,
                      odpracovanodni = pd.reportingtype
                           == CSBeHereEFModel.ReportingType.DAYS
                       && pd.dayhours != null
                       && cp != null
                           ? Math.Truncate((totalpresence
                                                > requiredpresence
                                                ? requiredpresence
                                                  - nonworkingpresence
                                                : workingpresence)
                                           .TotalHours
                                            / (double)pd.dayhours.Value
                                            * 2)
                             / 2
                           : (double?)null,
                      odpracovanohodin = (pd.reportingtype == CSBeHereEFModel.ReportingType.HOURS
                                       || pd.reportingtype == CSBeHereEFModel.ReportingType.WAGE)
                                      && cp != null
                                             ? Math.Truncate(totalpresence.TotalHours
                                                           * 2)
                                               / 2
                                             : (double?)null,
                      prescasdni = pd.reportingtype
                           == CSBeHereEFModel.ReportingType.DAYS
                       && pd.dayhours != null
                       && cp != null
                           ? Math.Truncate((totalpresence
                                                > requiredpresence
                                                ? totalpresence
                                                  - requiredpresence
                                                : TimeSpan.Zero)
                                           .TotalHours
                                            / (double)pd.dayhours.Value
                                            * 2)
                             / 2
                           : (double?)null,
                      wage = pd.reportingtype
                              == CSBeHereEFModel.ReportingType.HOURS
                                 ? Math.Truncate(totalpresence.TotalHours)
                                   * (double?)pd.hourlywage
                                 : pd.reportingtype
                                == CSBeHereEFModel.ReportingType.FIXEDWAGE
                                     ? (double?)pd.fixedwage
                                     : null
                  };

        // The has-previous and has-next flags check both work sums and activity sums, with a month
        // before startdate or on or after enddateplus1.
        return res;
    }

    /// <summary>
    /// The input must be ordered in time, because each output depends on its neighbour. An entry
    /// with neither an activity nor an area is never converted itself. It only serves as the start
    /// of a gap interval when the next entry is the same kind.
    /// </summary>
    private static IEnumerable<MilaLio.Data.PersonPresence> personpresences(
        IEnumerable<(roundedpresence rp, List<simplefromtoactivity> l)> input,
        Dictionary<int, CSBeHereEFModel.area>                           areas)
    {
        using IEnumerator<(roundedpresence rp, List<simplefromtoactivity> l)> enumerator = input.GetEnumerator();
        // Empty input yields nothing. A single element is emitted only by the trailing check after
        // the loop.
        if (!enumerator.MoveNext())
            yield break;

        (roundedpresence rp, List<simplefromtoactivity> l) previous = enumerator.Current;
        // Each pass decides what to emit for previous, using tp as its successor.
        while (enumerator.MoveNext())
        {
            (roundedpresence rp, List<simplefromtoactivity> l) tp = enumerator.Current;
            // An entry with neither an activity nor an area is treated as an unassigned slot and
            // is not passed to ToPersonPresence.
            if (previous.rp.activity is null && previous.rp.areaid is null)
            {
                // When the successor has an activity or an area, this step emits nothing, so the
                // unassigned entry disappears from the output.
                if (tp.rp.activity is null && tp.rp.areaid is null)
                {
                    // The interval runs from previous.to to tp.from: an entry ending at 12:00
                    // followed by one starting at 12:30 gives 12:00–12:30. The rounded bounds are
                    // handled the same way. The null-forgiving reads assume those bounds are set.
                    yield return new MilaLio.Data.PersonPresence(previous.rp.basepresence.GetAuthorizationState(),
                                                                     previous.rp.basepresence.GetPresenceType())
                                 {
                                     Activity = null,
                                     Area     = null,
                                     Interval = new MilaLio.Data.Interval(previous.rp.to!.Value,
                                                                              tp.rp.from!.Value),
                                     RoundedInterval = new MilaLio.Data.Interval(previous.rp.roundedto!.Value,
                                                                                     tp.rp.roundedfrom!.Value),
                                     IsOpen   = false,
                                     Presence = previous.rp,
                                     Pauses   = Enumerable.Empty<simplefromtoactivity>()
                                 };
                }
            }
            else
            {
                // An entry with an activity or an area is emitted together with its own pause list
                // and the area map.
                yield return ToPersonPresence(previous, areas);
            }

            // Advancing only after emitting keeps exactly one element of lookbehind.
            previous = tp;
        }

        // The last element has no successor, so no gap can start from it; it is emitted only when
        // it carries an activity or an area.
        if (previous.rp.activity is not null || previous.rp.areaid is not null)
            yield return ToPersonPresence(previous, areas);
    }
}
