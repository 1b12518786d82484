/*
 * Computes a person's time-account balance and turns raw presence rows into PersonPresence
 * objects. ComputeTotalSaldo goes through the person's duties. For a duty with a stored month-end
 * sum, it adds those minutes plus the balance computed by computepersonbalance from the next month
 * through yesterday. Duties without such a sum are computed together from one start date.
 * computepersonbalance gets per-duty stats from computepersonstats and sums their balances.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lantavex.Base;
using Csbehere.Utils;
using MilaLio.Data;
using CSBeHereEFModel;
using System.Data;
using System.Data.Common;
namespace MilaLio.Utils;
public static partial class PresenceUtils
{
    public static TimeSpan computepersonbalance(CsbehereDbContext dbctx, DateTime startdate, DateTime enddate, int personid, IEnumerable<int>? persondutyids = null)
    {
        var stats = computepersonstats(dbctx, startdate, enddate, [personid], false);
        // A null filter sums every duty's balance. An empty filter matches nothing, so the result
        // is TimeSpan.Zero.
        if (persondutyids == null)
        {
            return stats.Sum(d => d.balance);
        }
        else
        {
            return stats.Where(d => persondutyids.Contains(d.personduty.persondutyid)).Sum(d => d.balance);
        }
    }

    static IEnumerable<PersonPresence> MakePresences(IEnumerable<(roundedpresence, List<simplefromtoactivity>?)> input, Dictionary<int, area> areas)
    {
        foreach (var el in input)
        {
            // Entries with a null presence are dropped, so the output can be shorter than the
            // input.
            if (el.Item1 != null)
            {
                yield return ToPersonPresence(el, areas);
            }
        }
    }

    static PersonPresence ToPersonPresence((roundedpresence, List<simplefromtoactivity>?) pres, Dictionary<int, area> areas)
    {
        // A missing start becomes DateTime.MinValue and a missing end becomes the current time.
        // IsOpen records that the end was missing. An areaid that is not in the areas dictionary
        // throws KeyNotFoundException.
        var ret = new PersonPresence(pres.Item1.basepresence.GetAuthorizationState(), pres.Item1.basepresence.GetPresenceType())
        {
            Activity = pres.Item1.activity,
            Area = pres.Item1.areaid != null ? areas[(int)pres.Item1.areaid] : null,
            Interval = new Interval(pres.Item1.from ?? DateTime.MinValue, pres.Item1.to ?? DateTime.Now),
            RoundedInterval = new Interval(pres.Item1.roundedfrom ?? DateTime.MinValue, pres.Item1.roundedto ?? DateTime.Now),
            IsOpen = pres.Item1.to == null,
            Presence = pres.Item1,
            Pauses = pres.Item2
        };
        return ret;
    }

    public static DefaultingDictionary<int, List<PersonPresence>?> FindPresenceAndPauses(this PresenceComputer pc)
    {
        // Each person's presence sequence is materialized with ToList, so each PersonPresence is
        // built once.
        return pc.presencesandpauses.ToDefaultingDictionary(it => it.Item1.personid, it => MakePresences(it.Item2, pc.areas).ToList(), null);
    }

    public static (DateTime?, TimeSpan?) ComputeTotalSaldo(int userID)
    {
        using CsbehereDbContext dbctx = new CsbehereDbContext();
        // Ordering ascending and taking the first row gives the earliest request time for this
        // person among the clock events that no change has deleted.
        DateTime? firstAcceptedAuthentication = (from auth in dbctx.effauthentications
                                                where auth.personid == userID
                                                orderby auth.requesttime
                                                select auth)
                     .FirstOrDefault()?.requesttime;

        // Takes the latest fromdate among all of the person's duties, whether or not they are
        // current.
        DateTime? lastDutyStartDate = (from pd in dbctx.personduties
                                       where pd.personid == userID
                                       select pd).MaxBy(d => d.fromdate)?.fromdate;

        DateTime? actualizeStartDate;
        // The start is the later of the two dates. For example, a first clock event on 2020-03-01
        // and a latest duty start on 2021-01-01 give 2021-01-01. If either date is missing, the
        // start is null.
        if (firstAcceptedAuthentication != null && lastDutyStartDate != null)
        {
            actualizeStartDate = (firstAcceptedAuthentication > lastDutyStartDate) ? firstAcceptedAuthentication : lastDutyStartDate;
        }
        else
        {
            actualizeStartDate = null;
        }

        TimeSpan balance = TimeSpan.Zero;

        List<int> personduties_without_monthsum = [];
        // Only duties that have started by today and are either open-ended or ended by today are
        // counted.
        foreach (var duty in dbctx.personduties.Where(pd => pd.personid == userID && pd.fromdate <= DateTime.Today && (pd.todate == null || pd.todate <= DateTime.Today)).ToList())
        {
            // Picks the most recent month whose month-end minutes are set.
            var lastMonthWorkSum = (from pdms in dbctx.persondutymonthworksums
                                   where pdms.persondutyid == duty.persondutyid && pdms.monthendminutes != null
                                   orderby pdms.month descending
                                   select pdms).FirstOrDefault();
            if(lastMonthWorkSum == null)
            {
                personduties_without_monthsum.Add(duty.persondutyid);
            }
            else
            {
                // For example, a last closed month of March with 600 minutes adds 10 hours plus
                // the computed balance from April 1 through yesterday, so today is never included.
                balance += TimeSpan.FromMinutes((int)lastMonthWorkSum.monthendminutes!) + computepersonbalance(dbctx, lastMonthWorkSum.month.AddMonths(1), DateTime.Today.AddDays(-1), userID, [duty.persondutyid]);
            }
        }
        if (personduties_without_monthsum.Any())
        {
            // Returning here discards the balances already summed for the duties that had month
            // sums.
            if (actualizeStartDate == null)
            {
                return (null, null);
            }
            balance += computepersonbalance(dbctx, actualizeStartDate.Value, DateTime.Today.AddDays(-1), userID, personduties_without_monthsum);
        }

        // The returned start date can be null when every counted duty had a month sum.
        return (actualizeStartDate, balance);
    }
}
