using CSBeHereEFModel;
using Lantavex.Base;
using MilaLio.Data;
using MilaLio.Utils;

namespace MilaLio
{
    public static class PresenceGridUtils
    {
        /// <summary>The block presences (vacations) of each person of the computer.</summary>
        public static List<PersonAndPersence> FindHolidayPresence(this PresenceComputer pc)
        {
            return pc.persons.Values.Select(p => new PersonAndPersence
            {
                Person = p,
                Presence = pc.blockpresences.Where(b => b.bp.personid == p.personid).Select(b => new PersonPresence(b.vac)
                {
                    Activity = b.act,
                    Interval = new Interval(b.bp.datetimefrom, b.bp.datetimeto),
                    RoundedInterval = new Interval(b.bp.datetimefrom, b.bp.datetimeto)
                }).ToList()
            }).ToList();
        }

        /// <summary>
        /// The balance of each day of the computer's range (key: day of the month), one text a
        /// duty: the included presence of the day less the hours of its shifts, as h:mm.
        /// </summary>
        public static Dictionary<int, List<string>> ComputeBalances(PresenceComputer pc)
        {
            var presence = PresenceUtils.computecombinedpresence(pc)
                .SelectMany(cp => cp.presence.Where(op => op.activity.presencemode.ToBeIncluded()).Select(op => (duty: cp.personduty?.persondutyid, day: op.from.Value.Date, length: op.getlength(pc.startdate))));
            var required = pc.personshifts.SelectMany(s => s).Select(s => (duty: (int?)s.persondutyid, day: s.shiftfrom.Date, length: -TimeSpan.FromHours((double)s.hours)));
            return presence.Concat(required)
                .GroupBy(b => b.day)
                .OrderBy(g => g.Key)
                .ToDictionary(g => g.Key.Day, g => g.GroupBy(b => b.duty).Select(d => d.Sum(b => b.length).ToHoursAndMinutes()).ToList());
        }
    }
}
