/*
 * Builds a view model that keeps the logged-in person's id and loads, once at construction, a
 * dropdown list of every activity flagged for fund management from a context disposed right after.
 */
using Lantavex.Entity;
using CSBeHereEFModel;
using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;

namespace CSBeHereWEB.Models.Attendance
{
    public class AttendanceModel
    {
        private int? LoggedPersonId { get; }

        public List<SelectListItem> FondsList { get; }

        public AttendanceModel(int? loggedPersonId)
        {
            LoggedPersonId = loggedPersonId;
            using (CsbehereDbContext dbc = new CsbehereDbContext())
            {
                // The filtered activities are materialized with ToList before projecting, so the
                // id's ToString runs in memory rather than inside the database query.
                FondsList = (from x in (from x in dbc.activities
                                        where x.fundmanagement
                                        select x).ToList()
                             select new SelectListItem
                             {
                                 Text = x.name,
                                 Value = x.activityid.ToString()
                             }).ToList();
            }
        }
    }
}
