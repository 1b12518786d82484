/*
 * Checks PresenceComputer and the PresenceUtils and PresenceGridUtils helpers on seeded data. It
 * covers rounding, generated pauses, statistics and balances, combined presence, vacation blocks,
 * authorization of edited presence, and the month visualizer. Most tests start from Day, a single
 * Monday of clock events under one shift, and widen the range or add vacations around it. A
 * computer is built for a date range and a set of person ids and is queried per person, so one
 * instance can be asked more than once.
 */
using Csbehere.Utils;
using CSBeHereEFModel;
using MilaLio;
using MilaLio.Data;
using MilaLio.Utils;
using Xunit;

namespace Tests
{
    public class PresenceEngineTests
    {
        static readonly DateTime Monday = new DateTime(2026, 3, 2);

        static DateTime At(double hours, int day = 0) => Monday.AddDays(day).AddHours(hours);

        /// <summary>A person of a 15-minute rounding with a 30-minute pause after 6 h and a 7.5 h shift, who worked 7:52–16:07.</summary>
        static (person p, personduty d, activity work) Day(TestData t)
        {
            var work = t.Activity("Práce");
            // Quarter-hour rounding on both entry and leave turns 7:52–16:07 into 8:00–16:00.
            var p = t.Person(new worktimerounding { roundingunit_enter = RoundingUnit.QuaterHour, roundingunit_leave = RoundingUnit.QuaterHour });
            var d = t.Duty(p, Monday.AddMonths(-2), t.Activity("Pauza", PresenceMode.None));
            t.Shift(d, At(8), 7.5M);
            t.Event(p, At(7 + 52 / 60.0), work, d);
            t.Event(p, At(16 + 7 / 60.0), null, d);
            return (p, d, work);
        }

        [Fact]
        public void PresenceIsRoundedWithItsPause()
        {
            using var t = new TestData();
            var (p, d, work) = Day(t);

            var pc = new PresenceComputer(t.Ctx, Monday, Monday.AddDays(1), new[] { p.personid });
            var presence = PresenceUtils.FindPresenceAndPauses(pc)[p.personid].Single();

            // The 7:52 entry rounds up to 8:00 and the 16:07 leave rounds down to 16:00. Interval
            // keeps the raw clock time.
            Assert.Equal((At(8), At(16)), (presence.RoundedInterval.From, presence.RoundedInterval.To));
            Assert.Equal(At(7 + 52 / 60.0), presence.Interval.From);
            // The pause starts six hours after the rounded start, 8:00 + 6 h = 14:00, and lasts 30
            // minutes.
            Assert.Equal((At(14), At(14.5)), (presence.Pauses.Single().From, presence.Pauses.Single().To));
            Assert.Equal(PresenceType.HW, presence.Type);
            Assert.Equal(AuthState.NotAuthorizable, presence.AuthorizationState);
            // Eight rounded hours minus the half-hour pause give the 7.5 h net length.
            Assert.Equal(TimeSpan.FromHours(7.5), presence.GetNetIncludedLengthInInterval(new Interval(Monday, Monday.AddDays(1))));
            // A second query returns the same activity instance, so the results can be compared by
            // reference.
            Assert.Same(presence.Activity, pc.FindPresenceAndPauses()[p.personid].Single().Activity);
            // An id outside the computed set yields null, not an exception.
            Assert.Null(pc.FindPresenceAndPauses()[-1]);
        }

        [Fact]
        public void StatsAndBalancesComeFromPresenceAndShifts()
        {
            using var t = new TestData();
            var (p, d, work) = Day(t);
            // Tuesday gets an 8 h shift but no presence.
            t.Shift(d, At(8, 1), 8);

            // The range includes its end day: the duty sum is 7.5 + 8 = 15.5 h, while presence
            // counts only Monday's 7.5 h.
            var stat = PresenceUtils.computepersonstats(t.Ctx, Monday, Monday.AddDays(1), new[] { p.personid }, true).Single();
            Assert.Equal(TimeSpan.FromHours(7.5), stat.presencesum);
            Assert.Equal(TimeSpan.FromHours(15.5), stat.dutysum);
            Assert.Equal(TimeSpan.FromHours(7.5), stat.activitysums[work.activityid]);
            Assert.False(stat.containsunauthorized);
            // Balance is presence minus duty, 7.5 - 15.5 = -8 h. With an empty array as the last
            // argument it comes out as zero.
            Assert.Equal(TimeSpan.FromHours(-8), PresenceUtils.computepersonbalance(t.Ctx, Monday, Monday.AddDays(1), p.personid));
            Assert.Equal(TimeSpan.Zero, PresenceUtils.computepersonbalance(t.Ctx, Monday, Monday.AddDays(1), p.personid, new int[0]));

            // Over the week, keys 2 and 3 match Monday the 2nd and Tuesday the 3rd. Monday ends
            // even at 0:00, Tuesday at -8:00.
            var balances = PresenceGridUtils.ComputeBalances(new PresenceComputer(t.Ctx, Monday, Monday.AddDays(7), new[] { p.personid }));
            Assert.Equal(new[] { "0:00" }, balances[2]);
            Assert.Equal(new[] { "-8:00" }, balances[3]);
        }

        [Fact]
        public void CombinedPresenceSplitsPausesAndCountsMealTickets()
        {
            using var t = new TestData();
            var (p, d, work) = Day(t);
            d.mealticketafterhours = 6;
            // The threshold is saved because the computer reads the duty from the database.
            t.Ctx.SaveChanges();
            var pc = new PresenceComputer(t.Ctx, Monday, Monday.AddDays(1), new[] { p.personid });

            var all = PresenceUtils.computecombinedpresence_all(pc).Single();
            // The combined form places the pause as its own piece between the two parts of work.
            Assert.Equal(new[] { (At(8), At(14)), (At(14), At(14.5)), (At(14.5), At(16)) }, all.presence.Select(op => (op.from.Value, op.to.Value)));

            var enriched = PresenceUtils.computeenrichedcombinedpresence(pc).Single();
            Assert.Equal(d.persondutyid, enriched.persondutyid);
            // Even with a six-hour threshold this day earns no ticket, and nothing in it awaits
            // authorization.
            enriched.presence.fillmealtickes(enriched.mealticketsafterhours);
            Assert.Equal(0, enriched.presence.Sum(op => op.mealtickets));
            Assert.False(enriched.containsunauthorized());
        }

        [Fact]
        public void ABlockOverAWeekendTakesOnlyWorkingDays()
        {
            using var t = new TestData();
            var (p, d, work) = Day(t);
            var leave = t.Activity("Dovolená");
            // The first vacation runs from Friday to Monday. The second is the second half of the
            // following Tuesday.
            t.Vacation(d, leave, Monday.AddDays(4), Monday.AddDays(7));
            t.Vacation(d, leave, Monday.AddDays(8), Monday.AddDays(8), 0.5M, 1);

            var pc = new PresenceComputer(t.Ctx, Monday, Monday.AddDays(14), new[] { p.personid });
            var blocks = PresenceGridUtils.FindHolidayPresence(pc).Single(h => h.Person.personid == p.personid).Presence;
            // The weekend gets no block. Full days become 0:00–8:00 blocks and the half day
            // becomes 4:00–8:00.
            Assert.Equal(new[] { (At(0, 4), At(8, 4)), (At(0, 7), At(8, 7)), (At(4, 8), At(8, 8)) }, blocks.Select(b => (b.RoundedInterval.From, b.RoundedInterval.To)));
            Assert.All(blocks, b => Assert.Equal(AuthState.NotAuthorized, b.AuthorizationState));
            // The block carries the very activity instance the test seeded, since the computer
            // shares TestData's context.
            Assert.Same(leave, pc.FindHolidayPresence().Single().Presence.First().Activity);

            var combined = PresenceUtils.computecombinedpresence(pc).Single();
            // Included hours add Monday's 7.5 h of work to 8 + 8 + 4 = 20 h of vacation.
            Assert.Equal(TimeSpan.FromHours(7.5 + 20), TimeSpan.FromTicks(combined.presence.Where(op => op.activity.presencemode.ToBeIncluded()).Sum(op => op.getlength(Monday).Ticks)));
            // Every vacation piece still lacks authorization.
            Assert.All(combined.presence.Where(op => op.vacationid != null), op => Assert.True(op.authorizationmissing()));
        }

        [Fact]
        public void EditedPresenceIsAuthorizedByItsWorktimeChange()
        {
            using var t = new TestData();
            var work = t.Activity("Práce");
            var p = t.Person();
            var d = t.Duty(p, Monday);
            // The 8:00 and 12:00 events are tied to this change, which makes them edited presence.
            // The 13:00 event is a plain clock entry with no leave after it.
            var wtc = t.Add(new worktimechange { personid = p.personid, madeat = At(20), wtctype = WorkTimeChangeType.CreateNew });
            t.Event(p, At(8), work, d, wtc.worktimechangeid);
            t.Event(p, At(12), null, d, wtc.worktimechangeid);
            t.Event(p, At(13), work, d);

            var pc = new PresenceComputer(t.Ctx, Monday, Monday.AddDays(1), new[] { p.personid });
            var presences = pc.FindPresenceAndPauses()[p.personid];
            Assert.Equal(new[] { PresenceType.Edited, PresenceType.HW }, presences.Select(pp => pp.Type).ToArray());
            Assert.Equal(AuthState.NotAuthorized, presences[0].AuthorizationState);
            Assert.Equal(new[] { wtc.worktimechangeid }, presences[0].GetWorkTimeChangeIdsToAuthorize().Distinct());
            // The afternoon presence has no leave event, so it stays open.
            Assert.True(presences[1].IsOpen);
            // A one-day range from Monday to Monday is enough to flag the unauthorized change.
            Assert.True(PresenceUtils.computepersonstats(t.Ctx, Monday, Monday, new[] { p.personid }, true).Single().containsunauthorized);

            // Linking an authorization record to the change makes the presence authorized on the
            // next computation.
            wtc.presauthid = t.Add(new presauth { madeat = At(21) }).presauthid;
            t.Ctx.SaveChanges();
            var authorized = new PresenceComputer(t.Ctx, Monday, Monday.AddDays(1), new[] { p.personid }).FindPresenceAndPauses()[p.personid][0];
            Assert.Equal(AuthState.Authorized, authorized.AuthorizationState);
            // An authorized presence throws when asked for ids to authorize.
            Assert.Throws<InvalidOperationException>(() => authorized.GetWorkTimeChangeIdsToAuthorize());
            // With the last constructor flag false, the computation throws for this data.
            Assert.Throws<Exception>(() => new PresenceComputer(t.Ctx, Monday, Monday.AddDays(1), new[] { p.personid }, false).FindPresenceAndPauses()[p.personid]);
        }

        [Fact]
        public void ADutyStartingMidMonthRequiresOnlyItsShifts()
        {
            using var t = new TestData();
            var work = t.Activity("Práce");
            var p = t.Person();
            // The duty begins on the 16th, two weeks after Monday.
            var d = t.Duty(p, Monday.AddDays(14));
            t.Shift(d, At(8, 14), 8);
            t.Event(p, At(8, 14), work, d);
            t.Event(p, At(17, 14), null, d);
            var monthstart = new DateTime(2026, 3, 1);

            var stat = PresenceUtils.computepersonstats(t.Ctx, monthstart, monthstart.AddMonths(1).AddDays(-1), new[] { p.personid }).Single();
            // Only the one shift counts: 9 h worked against 8 h required gives +1 h, and the days
            // before the duty are not owed.
            Assert.Equal(TimeSpan.FromHours(1), stat.balance);
            Assert.True(stat.caneditstartminutes);
            // No opening balance is set yet, though it can still be edited.
            Assert.Null(stat.startminutes);
        }

        [Fact]
        public void VisualizerShowsTheDaysOfAPerson()
        {
            using var t = new TestData();
            var (p, d, work) = Day(t);
            var leave = t.Activity("Dovolená");
            t.Vacation(d, leave, Monday.AddDays(2), Monday.AddDays(2));
            var monthstart = new DateTime(2026, 3, 1);
            var pc = new PresenceComputer(t.Ctx, monthstart, monthstart.AddMonths(1), new[] { p.personid });

            var model = new PresenceVisualizer(pc.FindPresenceAndPauses()[p.personid], pc.FindHolidayPresence(), PresenceGridUtils.ComputeBalances(pc), monthstart, monthstart.AddMonths(1).AddTicks(-1), monthstart, monthstart.AddMonths(1), p.personid);
            // There is one day for each date of March, and index 0 is the 1st. So Days[1] is
            // Monday the 2nd and Days[3] is the vacation day, Wednesday the 4th.
            Assert.Equal(31, model.Days.Count);
            Assert.Single(model.Days[1].Presences);
            Assert.Equal(new[] { "0:00" }, model.Days[1].Balances);
            Assert.Single(model.Days[3].Blocks);
            // The shown activities are work and then leave.
            Assert.Equal(new[] { work, leave }, model.ShowedActivities);

            // A one-day range with no holidays, no balances and the final flag false yields no
            // days.
            var today = new PresenceVisualizer(pc.FindPresenceAndPauses()[p.personid], null, null, Monday.AddDays(1), Monday.AddDays(1), Monday.AddDays(1), Monday.AddDays(2), p.personid, false);
            Assert.Empty(today.Days);
        }
    }
}
