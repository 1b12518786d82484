/*
 * Tests the in-memory building blocks of presence computation with no database. It covers interval
 * arithmetic, pause generation, splitting a range around pauses, splitting at midnight and filling
 * missing days, the chain that turns clock events into rounded presence, and meal tickets. Where
 * an exception is expected from a sequence, the tests enumerate it with ToList first.
 */
using Csbehere.Utils;
using CSBeHereEFModel;
using MilaLio.Data;
using MilaLio.Utils;
using Xunit;

namespace Tests
{
    public class PresencePipelineTests
    {
        static readonly DateTime Day = new DateTime(2026, 3, 2);

        static DateTime At(int h, int m = 0) => Day.AddHours(h).AddMinutes(m);

        [Fact]
        public void IntervalIntersectsAndExcepts()
        {
            var work = new PositiveInterval(At(8), At(17));
            // Cutting 12–13 out of 8–17 leaves two pieces.
            var parts = work.Except(At(12), At(13)).ToList();
            Assert.Equal(new[] { (At(8), At(12)), (At(13), At(17)) }, parts.Select(p => (p.From, p.To)));
            // A cut that only touches the end leaves the interval whole, returned as the same
            // instance.
            Assert.Same(work, work.Except(At(17), At(18)).Single());
            // Reversed bounds are rejected once the sequence is enumerated.
            Assert.Throws<ArgumentException>(() => work.Except(At(13), At(12)).ToList());

            // Disjoint intervals intersect to a negative interval, and its Length is clamped to
            // zero.
            var disjoint = new Interval(At(8), At(9)).Intersect(new Interval(At(10), At(11)));
            Assert.True(disjoint.IsNegative);
            Assert.Equal(TimeSpan.Zero, disjoint.Length);
            Assert.Equal(TimeSpan.FromHours(1), new Interval(At(8), At(12)).Intersect(At(11), At(14)).Length);
            // Intervals that only share an end point don't count as intersecting.
            Assert.False(new Interval(At(8), At(9)).IsIntersecting(new Interval(At(9), At(10))));
        }

        [Fact]
        public void PausesAreGeneratedAfterTheWorkThatRequiresThem()
        {
            var blocks = new[] { new Interval(At(8), At(16)) };
            // Six hours after 8:00, the 30-minute pause is placed at 14:00.
            var one = blocks.GeneratePauses(b => b, TimeSpan.FromHours(6), TimeSpan.FromMinutes(30)).Single();
            Assert.Equal((At(14), At(14, 30)), (one.Intervals.Single().From, one.Intervals.Single().To));

            // A break of 45 minutes between two blocks counts as the pause.
            var split = new[] { new Interval(At(8), At(12)), new Interval(At(12, 45), At(17)) }
                .GeneratePauses(b => b, TimeSpan.FromHours(6), TimeSpan.FromMinutes(30)).ToList();
            Assert.All(split, s => Assert.Empty(s.Intervals));

            // A pause cut by the end of a block is finished in the next one.
            var cut = new[] { new Interval(At(8), At(14, 10)), new Interval(At(14, 20), At(18)) }
                .GeneratePauses(b => b, TimeSpan.FromHours(6), TimeSpan.FromMinutes(30)).ToList();
            Assert.Equal((At(14), At(14, 10)), (cut[0].Intervals.Single().From, cut[0].Intervals.Single().To));
            Assert.Equal((At(14, 20), At(14, 30)), (cut[1].Intervals.Single().From, cut[1].Intervals.Single().To));

            // A threshold without a pause length is an error. With neither, no pause is made.
            Assert.Throws<InvalidOperationException>(() => blocks.GeneratePauses(b => b, TimeSpan.FromHours(6), (TimeSpan?)null).ToList());
            Assert.Empty(blocks.GeneratePauses(b => b, (TimeSpan?)null, null).Single().Intervals);
        }

        [Fact]
        public void FlattenSplitsARangeAroundItsPauses()
        {
            var pauses = new[] { new Interval(At(12), At(12, 30)) };
            // Work pieces and the pause come out in time order. The first factory is used only
            // when there is no pause, as the third call shows.
            var pieces = PresenceUtils.flatten(At(8), At(16), null, pauses, () => "whole", (f, t) => $"work {f:HH:mm}-{t:HH:mm}", (p, f, t) => $"pause {f:HH:mm}-{t:HH:mm}").ToList();
            Assert.Equal(new[] { "work 08:00-12:00", "pause 12:00-12:30", "work 12:30-16:00" }, pieces);

            // An open end stops the pauses at maxpausetime.
            var open = PresenceUtils.flatten(At(8), null, At(12, 10), pauses, () => "whole", (f, t) => $"work {f:HH:mm}-{t:HH:mm}", (p, f, t) => $"pause {f:HH:mm}-{t:HH:mm}").ToList();
            // After the dash the open end prints as nothing, since the formatter gets null.
            Assert.Equal(new[] { "work 08:00-12:00", "pause 12:00-12:10", "work 12:10-" }, open);
            Assert.Equal(new[] { "whole" }, PresenceUtils.flatten(At(8), At(16), null, new Interval[0], () => "whole", (f, t) => "", (p, f, t) => ""));
            // An open start with every pause after the end leaves the range whole.
            Assert.Equal(new[] { "work -10:00" }, PresenceUtils.flatten(null, At(10), null, pauses, () => "whole", (f, t) => $"work {f:HH:mm}-{t:HH:mm}", (p, f, t) => "").ToList());
        }

        [Fact]
        public void DividebydaySplitsAtMidnightsAndAddmissingdaysFillsTheGaps()
        {
            var night = new[] { new Interval(At(22), At(22).AddHours(8)) };
            // 22:00 plus 8 hours crosses midnight and is cut there. The callback gets null for a
            // bound the piece keeps from the original interval, hence the fallbacks.
            var pieces = night.dividebyday(i => true, i => i.From, i => i.To, (i, f, t) => (f ?? i.From, t ?? i.To)).ToList();
            Assert.Equal(new[] { (At(22), Day.AddDays(1)), (Day.AddDays(1), At(22).AddHours(8)) }, pieces);
            // An interval ending exactly at midnight isn't split.
            var tomidnight = new[] { new Interval(At(22), Day.AddDays(1)) }.dividebyday(i => true, i => i.From, i => i.To, (i, f, t) => (f, t)).ToList();
            Assert.Single(tomidnight);

            // Days present produce the first text and missing days the second. The range runs
            // through its end day, so the 5th is filled too.
            var days = new[] { Day, Day.AddDays(2) }.addmissingdays(d => d, Day, Day.AddDays(3), d => $"{d.Day}", d => $"-{d.Day}").ToList();
            Assert.Equal(new[] { "2", "-3", "4", "-5" }, days);
            // Input out of date order is refused.
            Assert.Throws<InvalidOperationException>(() => new[] { Day.AddDays(2), Day }.addmissingdays(d => d, Day, Day, d => "", d => "").ToList());
        }

        static authforpresence Event(DateTime time, activity act, AuthType type = AuthType.DigEntry) => new authforpresence
        {
            authenticationid = time.Hour * 100 + time.Minute,
            personid = 7,
            requesttime = time,
            activity = act,
            authtype = type,
            authentdeviceid = 1,
            authstate = AuthorizationState.NotToAuthorize,
        };

        [Fact]
        public void ClockEventsBecomeRoundedPresence()
        {
            var work = new activity { activityid = 1, presencemode = PresenceMode.Working };
            var rounding = new worktimerounding { roundingunit_enter = RoundingUnit.QuaterHour, roundingunit_leave = RoundingUnit.QuaterHour };
            // A null activity marks leaving.
            var events = new[] { Event(At(7, 52), work), Event(At(11), work), Event(At(16, 7), null) };

            // The stages run in this order: events become blocks, neighbours of the same activity
            // merge, then work and non-work blocks are joined and rounded.
            var rounded = events.presencefromauthentications().concatenatesameblocks().concatenateworkandnonworkblocks().roundpresence(rounding).ToList();

            // The 7:52 and 11:00 entries of the same activity merge into one block.
            var worked = rounded.Single(rp => rp.activity == work);
            Assert.Equal((At(7, 52), At(16, 7)), (worked.from, worked.to));
            Assert.Equal((At(8), At(16)), (worked.roundedfrom, worked.roundedto));
            Assert.Equal(3, rounded.Count);
            // Three blocks result, and the last one stays open.
            Assert.Null(rounded.Last().to);

            // An end made by hand is not rounded.
            var manual = new[] { Event(At(7, 52), work), Event(At(16, 7), null, AuthType.Manual) };
            Assert.Equal(At(16, 7), manual.presencefromauthentications().concatenatesameblocks().concatenateworkandnonworkblocks().roundpresence(rounding).Single(rp => rp.activity == work).roundedto);
            // Events out of time order throw.
            Assert.Throws<ArgumentException>(() => new[] { Event(At(9), work), Event(At(8), null) }.presencefromauthentications().ToList());
        }

        [Fact]
        public void MealTicketsComeForEachFullThresholdOfADay()
        {
            var home = new activity { presencemode = PresenceMode.Home };
            var first = new onepresence { from = At(6), to = At(10), activity = home };
            var second = new onepresence { from = At(11), to = At(16), activity = home };
            var nextday = new onepresence { from = At(30), to = At(34), activity = home };
            var presences = new[] { second, first, nextday };

            // The first block (4 h) and the second (5 h) on the same day make 9 h, one full
            // six-hour threshold. The ticket goes to the later block even though it is listed
            // first. The next day's 4 h earn none.
            presences.fillmealtickes(6);
            Assert.Equal(new int?[] { 0, 1, 0 }, new[] { first.mealtickets, second.mealtickets, nextday.mealtickets });
            // A null threshold sets every ticket count to zero.
            presences.fillmealtickes(null);
            Assert.All(presences, p => Assert.Equal(0, p.mealtickets));
        }
    }
}
