/*
 * Builds per-duty statistics for a date range by joining persons' duties, their summed shift hours
 * and their combined presences, then handing each match to getpersonstat. Duty and activity
 * queries are deferred with Future so they run in one batch, while PresenceComputer supplies
 * shifts and presences. A CombineScope carries the period flags, duty ids and funded activities
 * into the helper methods that filter duties and compute lengths and monthly sums.
 */
using System;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using Csbehere.Utils;

using Z.EntityFramework.Plus;

using CSBeHereEFModel;

namespace MilaLio.Utils
{
    public static partial class PresenceUtils
    {
        /// <summary>
        /// The enddate is inclusive and becomes an exclusive bound through AddDays(1). A null
        /// personids means every person.
        /// </summary>
        public static IEnumerable<Csbehere.Utils.personstat> computepersonstats(CsbehereDbContext dbctx, DateTime startdate, DateTime enddate, int[]? personids, bool evaluateauthorizations = false)
        {
            // True when the range starts on day 1 and ends on a month's last day, so it covers
            // whole months.
            bool iswholemonths = startdate.Day == 1 && enddate.AddDays(1).Day == 1;
            // Also requires the range to span exactly one month: start day 1, end day 30 of a
            // 30-day month gives true.
            bool isonewholemonth = iswholemonths && enddate.AddDays(1) == startdate.AddMonths(1);

            var pdu = dbctx.personduties.AsQueryable<personduty>();
            if (personids != null)
            {
                // The ids become int? to match the nullable personid, so Contains can be
                // translated into the query.
                var personidsnull = Array.ConvertAll(personids, pid => (int?)pid);
                pdu = pdu.Where(pd => personidsnull.Contains(pd.personid));
            }
            // Future defers the query, so it runs in the same batch as the activities query.
            var dutiesfuture = pdu.Include(pd => pd.person)
                .Include(pd => pd.persondutymonthworksums)
                .Include(pd => pd.persondutymonthactivitysums)
                .Include(pd => pd.persondutyactivities).Future();
            // Only activities with fundmanagement set are loaded, ordered by name.
            var activitiesfuture = dbctx.activities.Where(a => a.fundmanagement).OrderBy(a => a.name).AsQueryable<activity>().Future();
            var pc = new PresenceComputer(dbctx, startdate, enddate.AddDays(1), personids, evaluateauthorizations);

            // The list is enumerated twice, once for the duty ids and once in the join, so it is
            // materialized once here.
            List<combinedpresences> allpresences = computecombinedpresence(pc).ToList();
            var dutyids = allpresences.Where(cp => cp.personduty != null).Select(cp => cp.personduty!.persondutyid).ToList();
            // Materializing this future runs the pending future queries together, including the
            // duties query.
            var fundedactivities = activitiesfuture.ToList();
            // The scope gives isdutyrelevant and the length and sum helpers their shared inputs.
            var scope = new CombineScope { startdate = startdate, enddateplus1 = enddate.AddDays(1), dutyids = dutyids, isonewholemonth = isonewholemonth, iswholemonths = iswholemonths, fundedactivities = fundedactivities, evaluateauthorizations = evaluateauthorizations };
            // Duties that overlap the period or appear in the computed presences are returned. A
            // duty with no shifts gets a dutysum of zero. A duty matched by several combined
            // presences yields one stat per match.
            return dutiesfuture
                .Where(pd => scope.isdutyrelevant(pd))
                .ToList()
                .GroupJoin(        // We get the totals worktime for each person 
                                   // for the whole month by summing activities.
                    (from ps in pc.personshifts.SelectMany(ps => ps)
                     group ps by ps.persondutyid into g
                     select new { persondutyid = g.Key, dutysum = g.Sum(ps => ps.hours) }).ToList(),
                    pd => pd.persondutyid,
                    ss => ss.persondutyid,
                    (pd, gss) => new { pd, gss }
                )
                .SelectMany(a => a.gss.DefaultIfEmpty(new { persondutyid = a.pd.persondutyid, dutysum = decimal.Zero }),
                    (a, ss) => new { a, ss }
                )
                .GroupJoin(        // We bring together the computable presence
                                   // from the daily data.
                    allpresences,
                    a => (int?)a.a.pd.persondutyid,
                    cp => cp.personduty?.persondutyid,
                    (a, gcp) => new { a, gcp }
                )
                .SelectMany(a => a.gcp.DefaultIfEmpty(),
                    (a, cp) => new { a, cp }
                )
                .Select(a => getpersonstat(startdate, scope.enddateplus1, fundedactivities, evaluateauthorizations, a.a.a.a.pd, a.a.a.ss.dutysum, a.cp,
                    TimeSpan.FromHours((double)a.a.a.ss.dutysum), scope.presencelength(a.cp), scope.worktimelength(a.cp), scope.presencelength(a.cp) - scope.worktimelength(a.cp),
                    a.cp == null ? Enumerable.Empty<IGrouping<int, onepresence>>() : a.cp.presence.GroupBy(p => p.activity.activityid),
                    scope.currentmonthworksum(a.a.a.a.pd), scope.previousmonthworksum(a.a.a.a.pd), scope.nextmonthworksum(a.a.a.a.pd), scope.currentmonthactivitysums(a.a.a.a.pd),
                    scope.previousmonthactivitysums(a.a.a.a.pd), scope.nextmonthactivitysums(a.a.a.a.pd), scope.previousfoundactivitysums(a.a.a.a.pd), scope.nextfoundactivitysums(a.a.a.a.pd)));
        }
    }
}
