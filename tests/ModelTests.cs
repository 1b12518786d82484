/*
 * Exercises in-memory model objects without a database: month statistics with their opening,
 * closing and corrected balances, editable activity sums, vacation date labels, presence
 * decorations and net lengths, and a checkbox wrapper over a shared set. Each test builds its
 * objects directly and sets properties one after another. Later asserts depend on the state left
 * by earlier assignments, so the order of steps inside a test matters.
 */
using Csbehere.Utils;
using CSBeHereEFModel;
using Lantavex.UI.Generic;
using MilaLio.Data;
using MilaLio.Utils;
using Xunit;

namespace Tests
{
    public class ModelTests
    {
        [Fact]
        public void PersonstatCorrectsTheClosingBalance()
        {
            // Presence of 170 h against duty of 168 h gives the 2 h balance checked on the next
            // line.
            var stat = new personstat
            {
                startdate = new DateTime(2025, 3, 1),
                enddateplus1 = new DateTime(2025, 4, 1),
                presencesum = TimeSpan.FromHours(170),
                dutysum = TimeSpan.FromHours(168),
            };
            Assert.Equal(TimeSpan.FromHours(2), stat.balance);
            // 120 start minutes plus the 120-minute balance give 240 end minutes. Writing 300 end
            // minutes instead stores the 60-minute difference as the correction.
            stat.startminutes = 120;
            Assert.Equal(240, stat.endminutes);
            stat.endminutes = 300;
            Assert.Equal(60, stat.saldocorrection_minutes);
            // A correction of -90.7 minutes brings end minutes to 150, that is 120 + 120 - 90, so
            // the fraction is dropped rather than rounded to -91.
            stat.saldocorrection_ts = TimeSpan.FromMinutes(-90.7);
            Assert.Equal(150, stat.endminutes);
            // Without start minutes no correction can be expressed, so it reads as null.
            stat.startminutes = null;
            Assert.Null(stat.saldocorrection_minutes);
        }

        [Fact]
        public void ActivitySumCorrectionMovesTheEditableValue()
        {
            // With these arguments the correction starts at 5 and the sum counts as unchanged.
            // Setting 8 moves FinalValue to 38 and switches the state text to the changed label.
            var sum = new personstat.activitysum(new persondutyactivity(), true, 40, 10, 35, false, false);
            Assert.Equal(5, sum.Correction);
            Assert.False(sum.Changed);
            sum.Correction = 8;
            Assert.Equal(38, sum.FinalValue);
            Assert.Equal("Změněno", sum.StateText);

            // With the last flag set, a correction moves StartValue (to 37) instead of the final
            // value. If the sixth flag is set as well, any correction throws.
            var finalfixed = new personstat.activitysum(new persondutyactivity(), false, 40, 10, 35, false, true);
            finalfixed.Correction = 8;
            Assert.Equal(37, finalfixed.StartValue);
            Assert.Throws<InvalidOperationException>(() => new personstat.activitysum(new persondutyactivity(), false, 40, 10, 35, true, true).Correction = 1);
        }

        [Fact]
        public void VacationShowsItsDatesOrItsHalfDay()
        {
            // timefrom and timeto are fractions of a day: 0 to 1 is a whole day and 0.5 splits it.
            // A range over several days prints both dates whatever the fractions are.
            var from = new DateTime(2026, 7, 6);
            Assert.Equal(from.ToShortDateString() + " - " + from.AddDays(4).ToShortDateString(),
                new vacationex { vacation = new vacation { datefrom = from, dateto = from.AddDays(4), timefrom = 0, timeto = 1 } }.DatePlusDuration);
            Assert.Equal(from.ToShortDateString() + " (druhá polovina)", new vacationex { vacation = new vacation { datefrom = from, dateto = from, timefrom = 0.5M, timeto = 1 } }.DatePlusDuration);
            Assert.Equal(from.ToShortDateString() + " (první polovina)", new vacationex { vacation = new vacation { datefrom = from, dateto = from, timefrom = 0, timeto = 0.5M } }.DatePlusDuration);
            Assert.Equal(from.ToShortDateString(), new vacationex { vacation = new vacation { datefrom = from, dateto = from, timefrom = 0, timeto = 1 } }.DatePlusDuration);
        }

        [Fact]
        public void PersonPresenceDecoratesItsTypeAndCountsItsNetLength()
        {
            // The decoration depends on both the auth state and the type: authorized edits get a
            // tick, vacations an exclamation mark, SW its own name, and plain HW nothing.
            Assert.Equal("✓", new PersonPresence(AuthState.Authorized, PresenceType.Edited).DecoratedType);
            Assert.Equal("!", new PersonPresence(new vacation()).DecoratedType);
            Assert.Equal("SW", new PersonPresence(AuthState.NotAuthorizable, PresenceType.SW).DecoratedType);
            Assert.Equal("", new PersonPresence(AuthState.NotAuthorizable, PresenceType.HW).DecoratedType);

            var day = new DateTime(2026, 3, 2);
            var presence = new PersonPresence(AuthState.NotAuthorizable, PresenceType.HW)
            {
                Activity = new activity { presencemode = PresenceMode.Working },
                Interval = new Interval(day.AddHours(7.9), day.AddHours(16.1)),
                RoundedInterval = new Interval(day.AddHours(8), day.AddHours(16)),
            };
            // Net length is taken from RoundedInterval, not from the raw 7.9–16.1 h, so the
            // overlap with 12:00–18:00 is 12:00–16:00, which is 4 h.
            Assert.Equal(TimeSpan.FromHours(4), presence.GetNetIncludedLengthInInterval(new Interval(day.AddHours(12), day.AddHours(18))));
            Assert.Equal(day.AddHours(8), presence.StartRounding.To);
            // An activity with presence mode None adds nothing to the processed length, even over
            // the whole day.
            presence.Activity = new activity { presencemode = PresenceMode.None };
            Assert.Equal(TimeSpan.Zero, presence.GetNetProcessedLengthInInterval(new Interval(day, day.AddDays(1))));
        }

        [Fact]
        public void ItemAndCheckedWritesThroughToItsSet()
        {
            // Both wrappers share one set, so Checked reads and writes go straight through to it.
            var set = new HashSet<int> { 1 };
            var one = new ItemAndChecked<int>(1, set);
            var two = new ItemAndChecked<int>(2, set);
            Assert.True(one.Checked);
            Assert.False(two.Checked);
            two.Checked = true;
            one.Checked = false;
            // Unchecking 1 and checking 2 leave only 2 in the set.
            Assert.Equal(new[] { 2 }, set);
            Assert.True(two.ChangedFlag);
            // Swapping InnerSet makes Checked read from the new, empty set.
            two.InnerSet = new HashSet<int>();
            Assert.False(two.Checked);
        }
    }
}
