/*
 * Computes, for each person duty and activity, the hours used this year, the hours planned for the
 * rest of the year and the fund left as of today. The constructor only builds a deferred query of
 * fund reference rows. Compute runs that query, loads presence statistics for three kinds of date
 * range keyed by persondutyid, and projects one activityvalues per row from those lookups.
 */
using System.Data;
using Microsoft.EntityFrameworkCore;
using CSBeHereEFModel;
using Csbehere.Utils;
using MilaLio.Utils;
using Lantavex.Base;
using Z.EntityFramework.Plus;

namespace MilaLio.Data
{
    public class ActivityFundComputer 
    {
        private readonly CsbehereDbContext _dbctx;
        private readonly int[] personids;  
        /// <summary>
        /// Batched future query from Z.EntityFramework.Plus; it runs when first enumerated, which
        /// happens inside Compute.
        /// </summary>
        private readonly QueryFutureEnumerable<actrefvalue> actrefvaluesfut;

        public ActivityFundComputer(CsbehereDbContext adbctx, int[] apersonids, int[] activityids = null)
        {
            _dbctx = adbctx;
            personids = apersonids;

            // Pairs each fund reference returned for today's date with the matching
            // persondutyactivity on both persondutyid and activityid, so each row carries the
            // entity and its person.
            IQueryable<actrefvalue> queryactrefvalues = from pafd in _dbctx.persondutyactivityfundreferences(DateTime.Today)
                                                         join pda in _dbctx.persondutyactivities
                                                           on new { pafd.persondutyid, pafd.activityid } equals new { pda.persondutyid, pda.activityid }
                                                         select new actrefvalue { 
                                                            pda= pda,
                                                            personid = pda.personduty.personid,
                                                            refdate = pafd.refdate.Value,
                                                            refhours = pafd.refhours.Value,
                                                            activityid = pafd.activityid 
                                                        };

            // A null filter array means that column is not filtered.
            if (apersonids != null)
                queryactrefvalues = queryactrefvalues.Where(arv => apersonids.Contains(arv.personid));

            if (activityids != null)
                queryactrefvalues = queryactrefvalues.Where(arv => activityids.Contains(arv.activityid));
  
            actrefvaluesfut = queryactrefvalues.Future();
        }

        public IEnumerable<activityvalues> Compute()
        {   
            // Builds one statistics lookup per distinct reference date, covering that date through
            // yesterday for the persons that reference it, so usage since each reference point is
            // computed once per date.
            Dictionary<DateTime, DefaultingDictionary<int, personstat>> statsfromdates = actrefvaluesfut.GroupBy(a => a.refdate).ToDictionary(
                d => d.Key,
                d => PresenceUtils.computepersonstats(_dbctx, d.Key, DateTime.Today.AddDays(-1), d.Select(i => i.personid).ToArray()).ToDefaultingDictionary(ps => ps.personduty.persondutyid, ps => ps)
            );

            // Usage from the first day of the year through yesterday; today belongs to the planned
            // range below.
            DefaultingDictionary<int, personstat> year_totoday = 
                PresenceUtils.computepersonstats(_dbctx, DateTime.Today.FirstDayOfYear(), DateTime.Today.AddDays(-1), personids).ToDefaultingDictionary(
                ps => ps.personduty.persondutyid,
                ps => ps
            );

            DefaultingDictionary<int, personstat> year_fromtoday =
                PresenceUtils.computepersonstats(_dbctx, DateTime.Today, DateTime.Today.LastDayOfYear(), personids).ToDefaultingDictionary(
                ps => ps.personduty.persondutyid,
                ps => ps
            );

            return actrefvaluesfut.Select(arv =>
            {
                activityvalues result = new () 
                { 
                    personduty = arv.pda.personduty,
                    activity = arv.pda.activity
                };

                // Where the duty's stats or the activity sum is null, the value falls back to
                // zero.
                result.lastdays_ts = year_totoday[arv.pda.persondutyid.NotNullFK()]?.activitysums?[arv.pda.activityid.NotNullFK()] ?? TimeSpan.Zero;
                result.planned_ts = year_fromtoday[arv.pda.persondutyid.NotNullFK()]?.activitysums?[arv.pda.activityid.NotNullFK()] ?? TimeSpan.Zero;

                // Fund equals the reference hours, plus one nextyearfund for each calendar year
                // since the reference date, minus usage from that date to yesterday; e.g. 40h, two
                // years back, 20h yearly and 30h used gives 40 + 40 - 30 = 50h.
                result.fundtodayearly_ts = TimeSpan.FromHours((double)arv.refhours) + TimeSpan.FromHours((double)((DateTime.Today.Year - arv.refdate.Year) * (arv.pda.nextyearfund ?? 0))) 
                    - (statsfromdates[arv.refdate][arv.pda.persondutyid.NotNullFK()]?.activitysums?[arv.pda.activityid.NotNullFK()] ?? TimeSpan.Zero);
                return result;
            });
        }

        /// <summary>
        /// Required members force every projected row to set all five values.
        /// </summary>
        private class actrefvalue
        {
            public required persondutyactivity pda { get; set; }
            public required int personid { get; set; }
            public required int activityid { get; set; }
            public required DateTime refdate { get; set; }
            public required decimal refhours { get; set; }
        }
    }
}
