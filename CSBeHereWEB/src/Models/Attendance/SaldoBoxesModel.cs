/*
 * Builds summary boxes of time balances for one user. Each box is a tuple of a date-based heading
 * or marker, a caption and an hours-and-minutes value. With an activity id, the values come from
 * that activity's fund figures; without one, from the user's presence balance and today's
 * presence. GenerateTopBoxes and GenerateBottomBoxes append to the same Boxes list, so call order
 * sets box order, and calling one twice duplicates its boxes. The model owns its database context
 * and must be disposed after the boxes are built.
 */
using CSBeHereEFModel;
using Lantavex.Base;
using CSBeHereWEB.Extensions;
using CSBeHereResources;
using Csbehere.Utils;
using MilaLio;
using MilaLio.Data;
using MilaLio.Utils;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CSBeHereWEB.Models.Attendance
{
    public class SaldoBoxesModel : IDisposable
    {
        /// <summary>
        /// This context is created per model and disposed by Dispose.
        /// </summary>
        private CsbehereDbContext dbc = new CsbehereDbContext();

        private int UserId { get; }

        private int? ActivityId { get; }

        /// <summary>
        /// Item1 holds a year, month or weekday name taken from the current date, or a marker
        /// string. Item2 holds a localized caption and Item3 the formatted duration.
        /// </summary>
        public List<Tuple<string, string, string>> Boxes { get; }

        public SaldoBoxesModel(int userId, int? activityId)
        {
            UserId = userId;
            ActivityId = activityId;
            Boxes = new List<Tuple<string, string, string>>();
        }

        public void Dispose() => dbc.Dispose();

        public void GenerateTopBoxes()
        {
            if (ActivityId.HasValue)
            {
                // Only the first activity group is used; with no computed rows (the person has no
                // fund in the activity) the sums below are zero.
                IEnumerable<activityvalues> values = (from i in new ActivityFundComputer(dbc, new[] { UserId },
                    new[] { ActivityId.Value }).Compute()
                    group i by i.activity).FirstOrDefault() ?? Enumerable.Empty<activityvalues>();
                Boxes.Add(new Tuple<string, string, string>(DateTime.Now.ToString("yyyy"),
                    Sentences.TakenThisYear,
                    values.Sum(d => d.lastdays_ts).ToHoursAndMinutes()));
                Boxes.Add(new Tuple<string, string, string>(DateTime.Now.ToString("MMM"),
                    Sentences.BalanceOfPreviousDay,
                    values.Sum(d => d.fundtodayearly_ts).ToHoursAndMinutes()));
            }
            else
            {
                // The balance runs from the start of this month to yesterday, which leaves out
                // today; today is added as a separate box.
                TimeSpan balance = PresenceUtils.computepersonbalance(dbc, DateTime.Today.StartOfMonth(), DateTime.Today.AddDays(-1),
                    UserId, null);
                // Adds up, in ticks, the length each combined presence row has within today, then
                // converts the total back to a TimeSpan. For example, intervals of 2 h and 1.5 h
                // give 3.5 h.
                TimeSpan todayPresence = TimeSpan.FromTicks((from d in PresenceUtils.computecombinedpresence(new PresenceComputer(dbc,
                    DateTime.Today,
                    DateTime.Today.AddDays(1),
                    new[] { UserId }, true)).ToList() select d.presence.Sum(pr => pr.getlength(DateTime.Today).Ticks)).Sum());
                Boxes.Add(new Tuple<string, string, string>(DateTime.Now.ToString("ddd"), generally.Today, todayPresence.ToHoursAndMinutes()));
                Boxes.Add(new Tuple<string, string, string>(DateTime.Now.ToString("MMM"),
                    generally.BalanceOfPreviousDays,
                    balance.ToHoursAndMinutes()));
            }
        }

        public void GenerateBottomBoxes()
        {
            if (ActivityId.HasValue)
            {
                // The fund is computed again here instead of reusing the top boxes' result, so
                // each Generate call runs its own queries.
                IEnumerable<activityvalues> values = (from i in new ActivityFundComputer(dbc, new[] { UserId }, new[] { ActivityId.Value }).Compute()
                    group i by i.activity).FirstOrDefault() ?? Enumerable.Empty<activityvalues>();
                Boxes.Add(new Tuple<string, string, string>(DateTime.Now.ToString("yyyy"),
                    Sentences.ScheduledToTaken,
                    values.Sum(d => d.planned_ts).ToHoursAndMinutes()));
                Boxes.Add(new Tuple<string, string, string>("_HOURS_",
                    Sentences.BalanceFuture,
                    values.Sum(d => d.futurefundyearly_ts).ToHoursAndMinutes()));
            }
            else
            {
                // ComputeTotalSaldo does not receive this model's context. A null value is shown
                // as a dash placeholder instead of a time.
                TimeSpan? value = PresenceUtils.ComputeTotalSaldo(UserId).Item2;
                Boxes.Add(new Tuple<string, string, string>("_INFINITY_", generally.TotalSaldo, value.HasValue ? value.Value.ToHoursAndMinutes() : "––"));
            }
        }
    }
}
