/*
 * Builds a one-day presence overview for the people a given user may see. Each filter setting is
 * resolved through the session under its own key, with an argument and a default. The visible
 * people are narrowed by those filters, and their presence, pauses and holidays for that day are
 * computed. The result is shaped into rows, plus two activity lists for the legend.
 */
using CSBeHereWEB.Extensions.CsAuthentication;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using CSBeHereEFModel;
using CSBeHereWEB.Extensions;
using MilaLio;
using MilaLio.Utils;

namespace CSBeHereWEB.Models.DailyOverview
{
    public class DailyOverviewPresence
    {
        public bool OnlyEmployed { get; }
        public bool OnlyPresent { get; }
        public bool SelectAll { get; }
        public DateTime SelectDate { get; }
        public List<activity> ShowedActivities { get; }
        public List<activity> OtherActivities { get; }
        public List<PresenceVisualizer.Day> Rows { get; }

        public DailyOverviewPresence(int personid, HttpSessionStateBase session, DateTime? selectDate, bool? onlyEmployed
            , bool? onlyPresnet, bool? selectAll, params int[] team)
        {
            SelectDate = session.TryGetDate("DOD", selectDate, DateTime.Today);
            OnlyEmployed = session.TryGetBool("DOE", onlyEmployed, false);
            OnlyPresent = session.TryGetBool("DOP", onlyPresnet, false);
            SelectAll = session.TryGetBool("DOA", selectAll, false);
            // The team filter is an array of ids. It is used together with SelectAll when
            // narrowing the visible people below.
            List<int> Team = session.TryGetIntArray("DOT", team, new int[0]).ToList();

            using (CsbehereDbContext dbctx = new CsbehereDbContext())
            {
                var visibpeople = dbctx.GetVisiblePeople(personid);
                visibpeople = visibpeople.FilterEmployed(OnlyEmployed);
                visibpeople = visibpeople.FilterPresent(OnlyPresent);
                visibpeople = visibpeople.FilterTeam(Team, SelectAll);
                int[] visiblepersonids = visibpeople.Select(p => p.personid).ToArray();

                // The range is one day starting at SelectDate, which defaults to the start of today.
                PresenceComputer computer = new PresenceComputer(dbctx, SelectDate, SelectDate.AddDays(1), visiblepersonids, true);

                // Presence, pauses and holidays are all computed over the same filtered ids and
                // one-day range, so the rows line up with the filters.
                var presenceAndpresencepause = computer.FindPresenceAndPauses();
                var holidays = computer.FindHolidayPresence();

                var res = new PresenceVisualizer(SelectDate, visibpeople, presenceAndpresencepause.AsEnumerable(), holidays);


                var acts = res.ShowedActivities;
                // Null entries are removed first so that the colour lookup in DistinctBy never
                // dereferences null. RemoveAll changes the visualizer's own list in place.
                acts.RemoveAll(x => x is null);
                // Only one activity is kept per colour: the first one met. So two activities
                // sharing a colour appear once in the legend.
                acts = acts.DistinctBy(x => x.color).ToList();
                var allActivities = dbctx.activities.OrderBy(a => a.normalordering).ToList();
                // Except keeps the normalordering order of the full list. It yields every activity
                // not in the shown list.
                OtherActivities = allActivities.Except(acts).ToList();
                ShowedActivities = acts;
                Rows = res.Days;
            }
        }
    }

}
