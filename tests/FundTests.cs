/*
 * Checks fund and balance computations on a duty starting on 1 January. They cover yearly fund use
 * through ActivityFundComputer, month closing through computepersonstats with SaveWork and
 * SaveActivities, and the running balance through ComputeTotalSaldo. Fund builds the shared
 * set-up: a 40-hour first-year and 20-hour next-year fund, with one two-hour use of it. Each test
 * then checks derived numbers and what a new context reads back.
 */
using CSBeHereEFModel;
using MilaLio.Data;
using MilaLio.Utils;
using Xunit;

namespace Tests
{
    public class FundTests
    {
        static DateTime NextWorkday(DateTime d)
        {
            // Steps to the next day after d that is neither Saturday nor Sunday. d itself is never
            // returned, so a Friday gives the Monday after.
            do d = d.AddDays(1); while (d.DayOfWeek == DayOfWeek.Saturday || d.DayOfWeek == DayOfWeek.Sunday);
            return d;
        }

        /// <summary>A duty from 1 January of the year with a fund of 40 h (20 h each next year), 2 h of it used on day.</summary>
        static (person p, personduty d, activity fund) Fund(TestData t, int year, DateTime used)
        {
            var fund = t.Activity("Fond", PresenceMode.Working, fund: true);
            var p = t.Person();
            var d = t.Duty(p, new DateTime(year, 1, 1));
            t.Add(new persondutyactivity { persondutyid = d.persondutyid, activityid = fund.activityid, firstyearfund = 40, nextyearfund = 20 });
            // Entering the fund at 08:00 and leaving at 10:00 records two hours of use on that
            // day.
            t.Event(p, used.AddHours(8), fund, d);
            t.Event(p, used.AddHours(10), null, d);
            return (p, d, fund);
        }

        [Fact]
        public void FundIsReducedByUsedHoursAndPlannedBlocks()
        {
            using var t = new TestData();
            var (p, d, fund) = Fund(t, DateTime.Today.Year, new DateTime(DateTime.Today.Year, 1, 2));
            // A one-day block of the fund planned on the next workday, in the future.
            var planned = NextWorkday(DateTime.Today);
            t.Vacation(d, fund, planned, planned);

            var values = new ActivityFundComputer(t.Ctx, new[] { p.personid }, new[] { fund.activityid }).Compute().Single();
            Assert.Equal(TimeSpan.FromHours(2), values.lastdays_ts);
            // 38 hours are left today: 40 less the 2 used.
            Assert.Equal(TimeSpan.FromHours(38), values.fundtodayearly_ts);
            // 30 is 38 less one 8-hour day for the planned block. When that day falls in the next
            // year it is not in this year's figure, so the check is skipped.
            if (planned.Year == DateTime.Today.Year)
                Assert.Equal(TimeSpan.FromHours(30), values.futurefundyearly_ts);
            Assert.Same(fund, values.activity);
        }

        [Fact]
        public void AWholeMonthSavesItsBalanceAndFundsAndReadsThemBack()
        {
            using var t = new TestData();
            // The first day of last month.
            var month = DateTime.Today.AddDays(1 - DateTime.Today.Day).AddMonths(-1);
            var (p, d, fund) = Fund(t, month.Year, month.AddDays(3));
            // One hour of shift on the day of the fund use.
            t.Shift(d, month.AddDays(3).AddHours(8), 1);

            var stat = PresenceUtils.computepersonstats(t.Ctx, month, month.AddMonths(1).AddDays(-1), new[] { p.personid }).Single();
            var info = stat.ActivityFundInfos[fund.activityid];
            // Start 40, used 2, end 38.
            Assert.Equal((40M, 2M, 38M), (info.StartValue.Value, info.UsedValue, info.FinalValue.Value));
            Assert.Empty(stat.UnsavableActivities());
            // A start of 60 minutes gives an end of 120, because 2 hours present less 1 hour of
            // shift adds 60.
            stat.startminutes = 60;
            Assert.Equal(120, stat.endminutes);
            Assert.True(stat.SaveWork(t.Ctx));
            stat.SaveActivities(t.Ctx);
            // The changes are stored before a new context reads them back.
            t.Ctx.SaveChanges();

            using (var ctx = new CsbehereDbContext())
            {
                var saved = ctx.personduties.Find(d.persondutyid);
                Assert.Equal((60, 120), (saved.persondutymonthworksums.Single().monthstartminutes, saved.persondutymonthworksums.Single().monthendminutes.Value));
                Assert.Equal(38M, saved.persondutymonthactivitysums.Single().monthendhours);
                var again = PresenceUtils.computepersonstats(ctx, month, month.AddMonths(1).AddDays(-1), new[] { p.personid }).Single();
                Assert.Equal(60, again.startminutes);
                // The month's fund is now read as saved, and the work sum is as well, so SaveWork
                // returns false.
                Assert.True(again.ActivityFundInfos[fund.activityid].Saved);
                Assert.False(again.SaveWork(ctx));
                // Closing only part of the month, up to its fourth day, is rejected with
                // InvalidOperationException.
                Assert.Throws<InvalidOperationException>(() => PresenceUtils.computepersonstats(ctx, month, month.AddDays(3), new[] { p.personid }).Single().SaveWork(ctx));
            }

            // The next month starts from the saved closing values.
            var next = PresenceUtils.computepersonstats(new CsbehereDbContext(), month.AddMonths(1), month.AddMonths(2).AddDays(-1), new[] { p.personid }).Single();
            Assert.Equal(120, next.startminutes);
            // The fund starts from last month's 38, plus the 20-hour next-year fund when the next
            // month is January.
            Assert.Equal(38M + (month.AddMonths(1).Month == 1 ? 20 : 0), next.ActivityFundInfos[fund.activityid].StartValue);
            // A start taken from a saved month cannot be edited.
            Assert.True(next.ActivityFundInfos[fund.activityid].StartValueReadOnly);
        }

        [Fact]
        public void AJanuaryWithoutNextYearFundOrDayHoursComputesAndANewRowIsSaved()
        {
            using var t = new TestData();
            var fund = t.Activity("Fond", PresenceMode.Working, fund: true);
            var p = t.Person();
            var d = t.Duty(p, new DateTime(2025, 1, 1));
            // A duty with no day hours.
            d.dayhours = null;
            t.Add(new persondutyactivity { persondutyid = d.persondutyid, activityid = fund.activityid, firstyearfund = 40 });
            // A saved December 2025 row closing at 10 hours.
            t.Add(new persondutymonthactivitysum { persondutyid = d.persondutyid, activityid = fund.activityid, month = new DateTime(2025, 12, 1), monthstarthours = 12, monthendhours = 10 });
            t.Event(p, new DateTime(2026, 1, 5, 8, 0, 0), fund, d);
            t.Event(p, new DateTime(2026, 1, 5, 10, 0, 0), null, d);

            var stat = PresenceUtils.computepersonstats(t.Ctx, new DateTime(2026, 1, 1), new DateTime(2026, 1, 31), new[] { p.personid }).Single();
            // With no next-year fund, January's start value stays null even though December closed
            // at 10.
            Assert.Null(stat.ActivityFundInfos[fund.activityid].StartValue);
            stat.startminutes = 0;
            stat.endminutes = null;
            // Even so, the month saves as a new row, with a start of 0 and no end.
            Assert.True(stat.SaveWork(t.Ctx));
        }

        [Fact]
        public void TotalSaldoAddsDailyFiguresToTheLastSavedMonth()
        {
            using var t = new TestData();
            // The first day of the current month.
            var month = DateTime.Today.AddDays(1 - DateTime.Today.Day);
            var work = t.Activity("Práce");
            var p = t.Person();
            var d = t.Duty(p, month.AddMonths(-3));
            var mistaken = t.Event(p, month.AddMonths(-4).AddHours(8), work, d);
            // The event four months back, before the duty starts, is deleted again.
            t.Ctx.deletepresence(p.personid, mistaken.authenticationid, WorkTimeChangeType.Delete);
            t.Event(p, month.AddMonths(-3).AddHours(8), null, d);
            // With only an event at the duty start, the total starts at that event's time with a
            // zero balance.
            Assert.Equal((month.AddMonths(-3).AddHours(8), TimeSpan.Zero), PresenceUtils.ComputeTotalSaldo(p.personid));

            // A saved closing of 30 minutes for last month.
            t.Add(new persondutymonthworksum { persondutyid = d.persondutyid, month = month.AddMonths(-1), monthstartminutes = 0, monthendminutes = 30 });
            var yesterday = DateTime.Today.AddDays(-1);
            // Yesterday, one hour of shift against two hours present adds 60 minutes.
            t.Shift(d, yesterday.AddHours(8), 1);
            t.Event(p, yesterday.AddHours(8), work, d);
            t.Event(p, yesterday.AddHours(10), null, d);
            // The 60 minutes count only when yesterday is in this month. On the first of a month,
            // yesterday belongs to the saved month and the total stays at 30.
            Assert.Equal(TimeSpan.FromMinutes(yesterday >= month ? 90 : 30), PresenceUtils.ComputeTotalSaldo(p.personid).Item2);
        }
    }
}
