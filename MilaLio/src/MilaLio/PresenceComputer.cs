/*
 * All loading runs in the constructor, so the properties hold a snapshot. Persons, areas,
 * activities, duties and overlapping shifts are read once into dictionaries and lists. Then, for
 * each person, separate queries fetch the clock events around the range. These are turned into
 * presences, split by scheduled shift activities, joined, rounded and given generated pauses.
 */
using Csbehere.Utils;
using CSBeHereEFModel;
using MilaLio.Data;
using MilaLio.PresenceXForms;
using MilaLio.Utils;

namespace MilaLio
{
    /// <summary>
    /// Loads the presence of persons (null = all) in [startdate, enddateplus1): the clock events
    /// turned into rounded presences with their pauses, the block presences (vacations) and the
    /// scheduled shifts.
    /// </summary>
    public class PresenceComputer
    {
        public DateTime startdate { get; }
        public DateTime enddateplus1 { get; }
        public Dictionary<int, person> persons { get; }
        public Dictionary<int, area> areas { get; }
        public IEnumerable<IEnumerable<personshift>> personshifts { get; }
        public IEnumerable<blockpresence_etc> blockpresences { get; }
        public IEnumerable<(person person, List<(roundedpresence, List<simplefromtoactivity>)> presence)> presencesandpauses { get; }

        public PresenceComputer(CsbehereDbContext dbctx, DateTime startdate, DateTime enddateplus1, int[] personids, bool evaluateauthorizations = true, bool excludeWorkSchedules = false)
        {
            this.startdate = startdate;
            this.enddateplus1 = enddateplus1;
            // A null personids selects every person; an empty array selects none.
            persons = dbctx.persons.Where(p => personids == null || personids.Contains(p.personid)).ToDictionary(p => p.personid);
            areas = dbctx.areas.ToDictionary(a => a.areaid);
            var activities = dbctx.activities.ToDictionary(a => a.activityid);
            // Keyed by id so each event's persondutyid resolves in computepresence without a
            // query.
            var duties = dbctx.personduties.Where(pd => personids == null || personids.Contains(pd.personid)).ToDictionary(pd => pd.persondutyid);

            // A shift is taken when it overlaps the range at all, so one crossing a bound is kept
            // whole.
            var shifts = (from s in dbctx.personshifts
                          join pd in dbctx.personduties on s.persondutyid equals pd.persondutyid
                          where (personids == null || personids.Contains(pd.personid)) && s.shiftfrom < enddateplus1 && s.shiftto > startdate
                          orderby s.shiftfrom
                          select new { pd.personid, s }).ToList();
            personshifts = shifts.GroupBy(s => s.personid, s => s.s).ToList();

            // The stored function is materialized first. Rows of persons not loaded are dropped,
            // and each row's vacation is fetched by Find, which first looks among the context's
            // tracked entities.
            blockpresences = (from bp in dbctx.computeblockpresence(startdate, enddateplus1).ToList()
                              where persons.ContainsKey(bp.personid)
                              let vac = dbctx.vacations.Find(bp.vacationid)
                              select new blockpresence_etc { bp = bp, vac = vac, act = vac.activity, personduty = vac.personduty }).ToList();

            // ToList runs computepresence for every person here rather than on each enumeration.
            presencesandpauses = persons.Values.Select(p => (p, computepresence(dbctx, p, activities, duties, shifts.Where(s => s.personid == p.personid).Select(s => s.s), evaluateauthorizations, excludeWorkSchedules))).ToList();
        }

        private List<(roundedpresence, List<simplefromtoactivity>)> computepresence(CsbehereDbContext dbctx, person p, Dictionary<int, activity> activities, Dictionary<int, personduty> duties,
            IEnumerable<personshift> shifts, bool evaluateauthorizations, bool excludeWorkSchedules)
        {
            // The event before the range and the one after it give the presences that cross its bounds.
            DateTime first = dbctx.effauthentications.Where(a => a.personid == p.personid && a.requesttime < startdate).Max(a => (DateTime?)a.requesttime) ?? startdate;
            // The nearest event before and after the range are included, so a presence crossing
            // midnight into the range keeps its real start. With none after, last is enddateplus1
            // itself.
            DateTime last = dbctx.effauthentications.Where(a => a.personid == p.personid && a.requesttime >= enddateplus1).Min(a => (DateTime?)a.requesttime) ?? enddateplus1;
            // The left join makes presauthid null for events no worktime change created. Ordering
            // by time then id fixes the order of events at the same moment. The ids resolve
            // through the preloaded dictionaries, which throw on an id not loaded.
            var auths = (from a in dbctx.effauthentications
                         where a.personid == p.personid && a.requesttime >= first && a.requesttime <= last
                         join w in dbctx.worktimechanges on a.createdwtcid equals w.worktimechangeid into wj
                         from w in wj.DefaultIfEmpty()
                         orderby a.requesttime, a.authenticationid
                         select new { a, w.presauthid }).ToList()
                .Select(x => new authforpresence
                {
                    authenticationid = x.a.authenticationid,
                    personid = x.a.personid,
                    requesttime = x.a.requesttime,
                    toareaid = x.a.toareaid,
                    personduty = x.a.persondutyid == null ? null : duties[x.a.persondutyid.Value],
                    activity = x.a.activityid == null ? null : activities[x.a.activityid.Value],
                    note = x.a.note,
                    createdwtcid = x.a.createdwtcid,
                    presauthid = x.presauthid,
                    authstate = !evaluateauthorizations ? AuthorizationState.NotEvaluated
                        : x.a.createdwtcid == null ? AuthorizationState.NotToAuthorize
                        : x.presauthid == null ? AuthorizationState.NotAuthorized : AuthorizationState.Authorized,
                    authtype = x.a.authtype,
                    authentdeviceid = x.a.authentdeviceid
                });

            IEnumerable<concatenatedpresence> blocks = auths.presencefromauthentications().concatenatesameblocks();
            if (!excludeWorkSchedules)
            {
                // Working time inside a scheduled shift with an activity counts as that activity.
                foreach (var g in shifts.Where(s => s.activityid != null).GroupBy(s => s.activity))
                {
                    var intervals = g.Select(s => new shiftinstance(s.shiftfrom, s.shiftto)).ToList();
                    // ToList fixes each pass, so the next shift activity splits the already split
                    // result without rerunning earlier splits.
                    blocks = blocks.SelectMany(b => b.activity != null && b.presencemode == PresenceMode.Working ? b.DivideByIntervals(intervals, g.Key, DateTime.Now) : new[] { b }).ToList();
                }
            }
            // Presences without an activity, the time outside any activity, are dropped after
            // rounding.
            var rounded = blocks.concatenateworkandnonworkblocks().roundpresence(p.worktimerounding).Where(rp => rp.activity != null).ToList();

            var pauses = new Dictionary<roundedpresence, List<simplefromtoactivity>>();
            // Distinct keeps a null duty as its own group; its pause settings go in as null.
            foreach (personduty duty in rounded.Select(rp => rp.personduty).Distinct())
            {
                // Only this duty's working presences give an interval, with now ending an open
                // one; all others give null.
                var generated = rounded.GeneratePauses(rp => rp.personduty == duty && rp.presencemode == PresenceMode.Working ? new Interval(rp.roundedfrom.Value, rp.roundedto ?? DateTime.Now) : null,
                    duty?.pauseafter, duty?.pauselength);
                // Only items of this duty are stored, so each presence gets its pauses from its
                // own duty's pass.
                foreach (var iai in generated.Where(iai => iai.Item.personduty == duty))
                    pauses[iai.Item] = iai.Intervals.Select(i => new simplefromtoactivity(i.From, i.To, duty.pauseactivity)).ToList();
            }
            // The indexer throws for a rounded presence that no pass above stored.
            return rounded.Select(rp => (rp, pauses[rp])).ToList();
        }
    }
}
