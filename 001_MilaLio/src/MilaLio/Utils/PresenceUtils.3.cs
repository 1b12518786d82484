using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using Dravira.Utils;

using Z.EntityFramework.Plus;

using DraviRaEFModel;

namespace MilaLio.Utils
{
    public static partial class PresenceUtils
    {
        /// <summary>
        /// Returns one personstat per duty and combined presence within startdate..enddate, with
        /// both dates inclusive. The result is lazy, so the joins and computations run when it is
        /// enumerated, using the already loaded data.
        /// </summary>
        public static IEnumerable<Dravira.Utils.personstat> computepersonstats(DraviraDbContext dbctx, DateTime startdate, DateTime enddate, int[]? personids, bool evaluateauthorizations)
        {
            // True only when the range starts on a 1st and ends on a last day, e.g. 1 Mar to 31
            // May. When false, all three sick leave totals come out as zero.
            bool iswholemonths = startdate.Day == 1 && enddate.AddDays(1).Day == 1;
            // Exactly one calendar month, e.g. 1 Mar to 31 Mar, where 1 Apr equals 1 Mar plus one
            // month. RegularFreeDays is filled only in that case and stays null otherwise.
            bool isonewholemonth = iswholemonths && enddate.AddDays(1) == startdate.AddMonths(1);

            var pdu = dbctx.personduties.AsQueryable<personduty>();
            // With null personids, no filter is applied and the duties of all persons are loaded.
            if (personids != null)
            {
                // The ids are cast to int? so that Contains compares values of the same type as
                // the nullable personid column, which keeps the filter translatable to SQL.
                var personidsnull = Array.ConvertAll(personids, pid => (int?)pid);
                pdu = pdu.Where(pd => personidsnull.Contains(pd.personid));
            }
            // Future defers this query so it runs in one batch with the activities query when the
            // first of them is resolved. The related sums and activities are loaded with it, so
            // the stat computation below reads them from memory.
            var dutiesfuture = pdu.Include(pd => pd.person)
                .Include(pd => pd.persondutymonthworksums)
                .Include(pd => pd.persondutymonthactivitysums)
                .Include(pd => pd.persondutyactivities).Future();
            // Only activities with fundmanagement are loaded. The name order fixes the order in
            // which they are added to each FundedActivities dictionary.
            var activitiesfuture = dbctx.activities.Where(a => a.fundmanagement).OrderBy(a => a.name).AsQueryable<activity>().Future();
            // The presence computer is given an exclusive end, so enddate itself is included as a
            // whole day.
            var pc = new PresenceComputer(dbctx, startdate, enddate.AddDays(1), personids, evaluateauthorizations);

            // This is materialised once because it is read twice, for the duty ids and for the
            // join below.
            List<combinedpresences> allpresences = computecombinedpresence(pc).ToList();
            var dutyids = allpresences.Where(cp => cp.personduty != null).Select(cp => cp.personduty!.persondutyid).ToList();
            // Resolving this future also executes the pending duties query.
            var fundedactivities = activitiesfuture.ToList();
            // Only duties that appear in the computed presences are returned. A duty with no
            // shifts gets a dutysum of zero. A duty matched by several combined presences yields
            // one stat per match. Foreign presence is total minus working and is clamped at zero.
            // For example, 160h total with 150h working gives 10h foreign and TotalPresence of
            // 160h. With 140h total, foreign is 0, TotalForeign is null and TotalPresence is 150h.
            // Every funded activity gets a FundedActivities entry, with zero duration when it has
            // no presence.
            return dutiesfuture
                .Where(pd => dutyids.Contains(pd.persondutyid))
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
                .Select(a => new
                {
                    a,
                    dutysum = TimeSpan.FromHours((double)a.a.a.ss.dutysum),
                })
                .Select(a => new            // We compute the working time.
                {
                    a,
                    totalpresence = a.a.cp == null ? TimeSpan.Zero : a.a.cp.presence
                        .Aggregate(TimeSpan.Zero, (sum, p) => sum + p.duration),
                })
                .Select(a => new
                {
                    a,
                    workingpresence = a.a.a.a.a.a.pd.ministeriallyfundedleaves.Select(kv => kv.Value)
                            .Aggregate(a.a.a.a.a.a.pd.TotalVariableLeave, (sum, d) => sum + d)
                        + (a.a.a.a.a.a.pd.IsWorkDay(evaluateauthorizations) ?
                            a.a.a.a.a.a.pd.TotalVariableLeave : TimeSpan.Zero),
                })
                .Select(a => new
                {
                    a,
                    foreignpresence = a.a.totalpresence - a.workingpresence,
                })
                .Select(a => new
                {
                    a,
                    groupedonepresences =
                        a.a.a.a.a.cp == null ? null :
                        from p in a.a.a.a.a.cp.presence
                        group p by p.activity.activityid,
                })
                .Select(a => new
                {
                    a.a.a.a.a.a.a.a.a.pd,
                    computedpersonstat = new personstat
                    {
                        DutySum = a.a.a.a.a.a.a.a.ss.dutysum,
                        WorkingDays = a.a.a.a.a.a.a.a.a.pd.WorkDayCounter,
                        RegularFreeDays = isonewholemonth ? a.a.a.a.a.a.a.a.a.pd.RegularFreeDaysCounter : null,
                        TotalPresence = a.a.foreignpresence > TimeSpan.Zero ? a.a.foreignpresence + a.a.a.workingpresence : a.a.a.workingpresence,
                        WorkingPresence = a.a.a.workingpresence,
                        ForeignPresence = a.a.foreignpresence > TimeSpan.Zero ? a.a.foreignpresence : TimeSpan.Zero,
                        TotalForeign = a.a.foreignpresence > TimeSpan.Zero ? a.a.foreignpresence : null,
                        SickLeaveTotal = (a.a.a.a.a.a.cp == null ? TimeSpan.Zero : a.a.a.a.a.a.cp.presence.Where(p => p.activity.sickleave && iswholemonths)
                            .Aggregate(TimeSpan.Zero, (sum, p) => sum + p.duration)),
                        SickLeaveWithAssignedAllowance = (a.a.a.a.a.a.cp == null ? TimeSpan.Zero : a.a.a.a.a.a.cp.presence.Where(p => p.activity.sickleave && p.personduty.permitsickleaveallowance && iswholemonths)
                            .Aggregate(TimeSpan.Zero, (sum, p) => sum + p.duration)),
                        SickLeaveWithoutAssignedAllowance = (a.a.a.a.a.a.cp == null ? TimeSpan.Zero : a.a.a.a.a.a.cp.presence.Where(p => p.activity.sickleave && !p.personduty.permitsickleaveallowance && iswholemonths)
                            .Aggregate(TimeSpan.Zero, (sum, p) => sum + p.duration)),
                        Total2Week = a.a.a.a.a.a.a.a.a.pd.Total2Weeks(a.a.a.a.a.a.cp),
                        PossibleOvertime = a.a.a.a.a.a.a.a.a.pd.PossibleOvertime(a.a.a.workingpresence,
                            a.a.a.a.a.a.a.a.a.pd.WorkingProgram - a.a.a.a.a.a.a.a.a.pd.TotalFixedLeave,
                            a.a.a.a.a.a.a.a.a.pd.WorkingProgram - a.a.a.a.a.a.a.a.a.pd.TotalFixedLeave + a.a.a.a.a.a.a.a.a.pd.MaximalVariableLeave),
                        Overtime = a.a.a.a.a.a.a.a.a.pd.Overtime(a.a.a.workingpresence,
                            a.a.a.a.a.a.a.a.a.pd.WorkingProgram - a.a.a.a.a.a.a.a.a.pd.TotalFixedLeave + a.a.a.a.a.a.a.a.a.pd.MaximalVariableLeave),
                        UnpaidOvertime = a.a.a.a.a.a.a.a.a.pd.UnpaidOvertime(a.a.a.workingpresence, a.a.a.a.a.a.cp),
                        UndertimeHours = a.a.a.a.a.a.a.a.a.pd.UndertimeHours(a.a.a.a.a.a.cp),
                        PayedAnywhereElse = a.a.a.a.a.a.a.a.a.pd.PayedAnywhereElse,
                        Comment = a.a.a.a.a.a.a.a.a.pd.Comment,
                        RequiredMin = a.a.a.a.a.a.a.a.a.pd.WorkingProgram - a.a.a.a.a.a.a.a.a.pd.TotalFixedLeave,
                        RequiredMax = a.a.a.a.a.a.a.a.a.pd.WorkingProgram - a.a.a.a.a.a.a.a.a.pd.TotalFixedLeave + a.a.a.a.a.a.a.a.a.pd.MaximalVariableLeave,
                        ActivitiesUsed2 = a.a.a.a.a.a.a.a.a.pd.ActivitiesUsed2(a.a.a.a.a.a.cp),
                        FundedActivities = fundedactivities.GroupJoin(a.a.a.a.a.a.cp == null ? Array.Empty<Dravira.Utils.onepresence>() : a.a.a.a.a.a.cp.presence,
                            a => a.activityid, p => p.activity.activityid,
                            (a, gp) => new
                            {
                                activity = a,
                                totalfunded = gp.Aggregate(TimeSpan.Zero, (sum, p) => sum + p.duration),
                            })
                            .ToDictionary(gp => gp.activity,
                                gp => new persondutymonthactivitysum
                                {
                                    persondutyid = -1,
                                    activity = null!,
                                    solemnity = false,
                                    duration = TimeSpan.FromHours(-1),
                                    mrday = false,
                                    wrsday = false,
                                    fridayafter13 = false,
                                    sundayorholiday = false,
                                    overtimesaturday = false,
                                    specificovertime = false,
                                    mrdayh = false,
                                    wrsdayh = false,
                                    sundayorholidayh = false,
                                    mrdaym = false,
                                    wrsdaym = false,
                                    sundayorholidaym = false,
                                    mrdayhm = false,
                                    wrsdayhm = false,
                                    sundayorholidayhm = false,
                                    publicholidayunworkable = TimeSpan.FromHours(-1),
                                    fundedhoursmax = TimeSpan.Zero,
                                },
                                new personfundedovertimeevaluator())
                    }
                })
            .Select(a => new personstat
            {
                PersondutyId = a.pd.persondutyid,
                FirstName = a.pd.person.firstname,
                Surname = a.pd.person.surname,
                DutySum = a.computedpersonstat.DutySum,
                WorkingDays = a.computedpersonstat.WorkingDays,
                RegularFreeDays = a.computedpersonstat.RegularFreeDays,
                TotalPresence = a.computedpersonstat.TotalPresence,
                WorkingPresence = a.computedpersonstat.WorkingPresence,
                ForeignPresence = a.computedpersonstat.ForeignPresence,
                TotalForeign = a.computedpersonstat.TotalForeign,
                SickLeaveTotal = a.computedpersonstat.SickLeaveTotal,
                SickLeaveWithAssignedAllowance = a.computedpersonstat.SickLeaveWithAssignedAllowance,
                SickLeaveWithoutAssignedAllowance = a.computedpersonstat.SickLeaveWithoutAssignedAllowance,
                Total2Week = a.computedpersonstat.Total2Week,
                PossibleOvertime = a.computedpersonstat.PossibleOvertime,
                UnpaidOvertime = a.computedpersonstat.UnpaidOvertime,
                Overtime = a.computedpersonstat.Overtime,
                UndertimeHours = a.computedpersonstat.UndertimeHours,
                PayedAnywhereElse = a.computedpersonstat.PayedAnywhereElse,
                Comment = a.computedpersonstat.Comment,
                RequiredMin = a.computedpersonstat.RequiredMin,
                RequiredMax = a.computedpersonstat.RequiredMax,
                ActivitiesUsed2 = a.computedpersonstat.ActivitiesUsed2,
                FundedActivities = a.computedpersonstat.FundedActivities,
            });
        }
    }
}
