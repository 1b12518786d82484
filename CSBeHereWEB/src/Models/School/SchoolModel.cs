/*
 * Supplies data for the school (družina) pages. The constructor picks a valid selected activity
 * among družina-category activities and builds its dropdown. The static helpers list the people
 * currently in an activity and those people's signals for a day. The nested AddPresentModel builds
 * the person and target-activity dropdowns used to move people into an activity. The constructors
 * open their own database context, as does GetReadyPersons, while GetActivePersons works on the
 * context it is given.
 */
using CSBeHereEFModel;
using MilaLio.Const;
using MilaLio.Utils;
using System;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using System.Web.Mvc;

namespace CSBeHereWEB.Models.School
{
    public class SchoolModel
    {
        readonly int? _selectedActivity;
        public int? SelectedActivity
        {
            get
            {
                return _selectedActivity;
            }
        }
        public List<SelectListItem> ActivitySelect { get; }

        public SchoolModel(int? selectedActivity)
        {
            using (CsbehereDbContext dbctx = new CsbehereDbContext())
            {
                // Only activities of the družina category are offered, ordered by normalordering, and the
                // same filter is used for the move list in AddPresentModel.
                var activities = dbctx.activities.Where(x => x.actcatid == DruzinaConsts.actcatid_druzina).OrderBy(a => a.normalordering).ToList();
                // The requested id is kept only if it is one of the listed activities; otherwise
                // the first by normalordering is used, and null if there are none. For example,
                // requesting 7 when the list holds [3, 5] selects 3.
                if (activities.Exists(a => a.activityid == selectedActivity))
                {
                    _selectedActivity = selectedActivity;
                }else if (activities.Any())
                {
                    _selectedActivity = activities.First().activityid;
                }else{
                    _selectedActivity = null;
                }
                // At most one item is marked Selected: the one whose id equals the resolved
                // selection.
                ActivitySelect = activities.ConvertAll(a => new SelectListItem
                {
                    Text = a.name,
                    Value = a.activityid.ToString(),
                    Selected = SelectedActivity == a.activityid
                });
            }
        }

        /// <summary>
        /// Returns the visible people whose current state is the given activity, sorted by last
        /// name. People who have signalled since entering the activity are dropped.
        /// </summary>
        public static List<personstate> GetActivePersons(int? userID, int selectedActivity, CsbehereDbContext dbctx)
        {
            var personStates = dbctx.GetVisiblePeople(userID)
               .Where(p => p.activityid == selectedActivity)
               .Include(ps => ps.person.persongroup)
               .OrderBy(x => x.lastname).ToList();
            //filter out persons that left but did not change activity
            personStates.RemoveAll(p =>
            {
                // The signals are sorted by time, so LastOrDefault takes the latest one.
                DateTime? lastSignalTime = p.person.signals.OrderBy(s => s.signaltime).LastOrDefault()?.signaltime;
                // A person is removed only when both times exist and the latest signal is later
                // than fromtime. For example, fromtime 8:00 with a last signal at 12:00 removes
                // the person. People with no signals, or with no fromtime, stay.
                return lastSignalTime != null
                    && p.fromtime != null
                    && lastSignalTime > p.fromtime;
            });
            return personStates;
        }
        public static List<personstate> GetActivePersons(int? userID, int[] selectedActivities, CsbehereDbContext dbctx)
        {
            //Present children
            List<personstate> presentChildren = new List<personstate>();
            // Results are concatenated per activity in array order. A duplicate id in the array
            // therefore gives duplicate people.
            selectedActivities.ForEach(activtyid =>
            {
                presentChildren.AddRange(GetActivePersons(userID, activtyid, dbctx));
            });
            return presentChildren;
        }
        public static List<signal> GetReadyPersons(int? userID, int selectedActivity, DateTime? day = null)
        {
            List<personstate> presentChildren;
            List<signal> signals;
            // With no day given, the range runs from today's midnight to the next midnight. Both
            // ends are inclusive, so a signal at exactly the next midnight is included.
            DateTime from = day ?? DateTime.Today;
            DateTime to = from.AddDays(1);

            using (CsbehereDbContext dbctx = new CsbehereDbContext())
            {
                presentChildren = dbctx.GetVisiblePeople(userID)
                   .Where(p => p.activityid == selectedActivity)
                   .Include(ps => ps.person)
                   .ToList();

                //Ready Today
                List<int> presentpersonids = presentChildren.Select(c => c.personid).ToList();
                // Signals are returned newest first. They cover only people who are in the
                // activity now.
                signals = dbctx.signals
                    .Where(s => s.personid != null && presentpersonids.Contains((int)s.personid) &&
                        s.signaltime >= from && s.signaltime <= to)
                    .Include(s => s.person.persongroup)
                    .Include(s => s.personkey)
                    .OrderByDescending(s => s.signaltime)
                    .ToList();
            }

            // The fromtime filter applies only to today. A signal earlier than the child's
            // fromtime belongs to before they entered the activity. A child with no fromtime
            // compares against DateTime.MinValue, so all of their signals are kept.
            if (day == null)
            {
                //Remove all signals from out of activity
                signals.RemoveAll(s => s.personid == null
                                    || s.signaltime < (presentChildren.Find(x => x.personid == s.personid)?.fromtime ?? DateTime.MinValue));
            }
            return signals;
        }


        public class AddPresentModel
        {
            public List<SelectListItem> PersonSelect { get; }
            public List<SelectListItem> ActivityMoveSelect { get; }
            public bool OnlyFromSelectedActivity { get; } = true;
            public bool WithActivity { get; } = true;
            public bool AnyActivity { get; }

            public AddPresentModel(int? personid, int? selectedActivity, bool onlyFromSelectedActivity, bool withActivity)
            {
                OnlyFromSelectedActivity = onlyFromSelectedActivity;
                WithActivity = withActivity;
                // A null selected activity turns off both the exclusion of its members and the
                // standard-activity filter below. It also leaves the move list unfiltered.
                AnyActivity = selectedActivity != null;

                using (CsbehereDbContext dbctx = new CsbehereDbContext())
                {
                    //filter
                    List<personstate> personStates = dbctx.GetVisiblePeople(personid)
                        .Include(ps => ps.person)
                        .Include(ps => ps.area)
                        .OrderBy(x => x.teamid)
                        .ThenBy(x => x.persongroupid).ToList();
                    if (WithActivity)
                    {
                        // The družina entry of stdactivities must exist for every person, otherwise this
                        // throws. A null entry there means the person has no standard activity and
                        // is excluded.
                        personStates = personStates.Where(p => p.person.stdactivities[DruzinaConsts.actcatid_druzina] != null).ToList();
                    }
                    if (AnyActivity)
                    {
                        // People already in the selected activity are excluded, since they cannot
                        // be moved into it.
                        personStates = personStates.Where(p => p.activityid != selectedActivity.Value).ToList();
                    }
                    if (OnlyFromSelectedActivity && AnyActivity)
                    {
                        // Here selectedActivity is non-null, so a person with no standard družina
                        // activity never matches. For example, a person whose standard activity is
                        // 5 is kept only when 5 is selected.
                        personStates = personStates.Where(p =>
                        {
                            activity act = p.person.stdactivities[DruzinaConsts.actcatid_druzina];
                            return act == null ? selectedActivity == null
                            : act.activityid == selectedActivity;
                        }).ToList();
                    }

                    //selectgroups
                    List<SelectListGroup> selectGroups = new List<SelectListGroup>();
                    // All groups are loaded once, and each person's group name is looked up in
                    // memory. Single throws if a group id is missing or repeated.
                    var groups = dbctx.persongroups.ToList();
                    //person select
                    this.PersonSelect = personStates.ToList().ConvertAll(a =>
                    {
                        // People without a group are gathered under the "#" group.
                        string groupName = "#";
                        if (a.persongroupid != null)
                        {
                            groupName = groups
                                .Single(x => x.persongroupid == a.persongroupid).name;
                        }
                        // One SelectListGroup is created per name and reused, so all items of a
                        // group share the same group object.
                        if (!selectGroups.Exists(x => x.Name == groupName))
                        {
                            selectGroups.Add(new SelectListGroup { Name = groupName });
                        }
                        return new SelectListItem
                        {
                            Text = a.lastname + " " + a.firstname
                               + (a.activity == null ? "" : " (" + a.activity.name + ")"),
                            Value = a.personid.ToString(),
                            Group = selectGroups.Single(x => x.Name == groupName)
                        };
                    }).OrderBy(x => x.Group.Name).ThenBy(x => x.Text).ToList();
                    //activitymove select
                    this.ActivityMoveSelect = dbctx.activities
                        .Where(a => a.actcatid == DruzinaConsts.actcatid_druzina).OrderBy(a => a.normalordering)
                        .ToList().Where(x => !AnyActivity || x.activityid != selectedActivity)
                        .Select(a => new SelectListItem
                        {
                            Text = a.name,
                            Value = a.activityid.ToString()
                        }).ToList();
                }
            }
        }
    }
}
