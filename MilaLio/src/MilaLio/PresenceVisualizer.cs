using CSBeHereEFModel;
using MilaLio.Data;

namespace MilaLio
{
    /// <summary>
    /// The model of the presence views: a person's days (month view, today), or the people of
    /// one day (daily overview), each a Day with its presences, blocks and balances.
    /// </summary>
    public class PresenceVisualizer
    {
        public class Day
        {
            public DateTime Date { get; set; }
            public person Person { get; set; }
            public List<PersonPresence> Presences { get; set; }
            public List<PersonPresence> Blocks { get; set; }
            public List<string> Balances { get; set; }
        }

        public List<Day> Days { get; }

        /// <summary>The activities of the shown presences and blocks (null for a presence without one).</summary>
        public List<activity> ShowedActivities { get; }

        /// <summary>
        /// The days from from to to (dates) of one person; without addmissingdays only the days
        /// that have a presence or a block.
        /// </summary>
        public PresenceVisualizer(List<PersonPresence> presences, List<PersonAndPersence> holidays, Dictionary<int, List<string>> balances, DateTime from, DateTime to,
            DateTime startdate, DateTime enddateplus1, int personid, bool addmissingdays = true)
        {
            var blocks = holidays?.Where(h => h.Person.personid == personid).SelectMany(h => h.Presence).ToList() ?? new List<PersonPresence>();
            Days = new List<Day>();
            for (DateTime d = from.Date; d <= to.Date; d = d.AddDays(1))
            {
                if (d < startdate.Date || d >= enddateplus1)
                    continue;
                var day = MakeDay(d, null, presences, blocks);
                day.Balances = balances != null && balances.TryGetValue(d.Day, out var b) ? b : new List<string>();
                if (addmissingdays || day.Presences.Any() || day.Blocks.Any())
                    Days.Add(day);
            }
            ShowedActivities = Activities();
        }

        /// <summary>The visible people on the day of selectdate, in their order.</summary>
        public PresenceVisualizer(DateTime selectdate, IQueryable<personstate> people, IEnumerable<KeyValuePair<int, List<PersonPresence>>> presences, List<PersonAndPersence> holidays)
        {
            var bypersons = presences.ToDictionary(kv => kv.Key, kv => kv.Value);
            Days = people.ToList().Select(ps => MakeDay(selectdate.Date, ps.person,
                bypersons.TryGetValue(ps.personid, out var p) ? p : null,
                holidays.Where(h => h.Person.personid == ps.personid).SelectMany(h => h.Presence).ToList())).ToList();
            ShowedActivities = Activities();
        }

        private static Day MakeDay(DateTime date, person person, List<PersonPresence> presences, List<PersonPresence> blocks)
        {
            var whole = new Interval(date, date.AddDays(1));
            return new Day
            {
                Date = date,
                Person = person,
                Presences = presences?.Where(p => p.RoundedInterval.IsIntersecting(whole)).ToList() ?? new List<PersonPresence>(),
                Blocks = blocks.Where(b => b.RoundedInterval.IsIntersecting(whole)).ToList(),
                Balances = new List<string>()
            };
        }

        private List<activity> Activities() => Days.SelectMany(d => d.Presences.Concat(d.Blocks)).Select(p => p.Activity).Distinct().ToList();
    }
}
