/*
 * Handles check-in, check-out and moving of persons between activities. The selected activity and
 * two filter flags are kept in one-year browser cookies. Index and SetActivity write the activity
 * cookie, and SchoolLeave, AddPresent and MovePresent read it back to know which activity to act
 * on. A cookie written in a response is seen only on the next request. Each presence change goes
 * through setpresence on a new database context, with the current time and the CreateNew change
 * type.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.Mvc;
using CSBeHereEFModel;
using CSBeHereWEB.Extensions.CsAuthentication;
using CSBeHereWEB.Models;
using CSBeHereWEB.Models.School;

namespace CSBeHereWEB.Controllers
{
    [CsAuthorize(nameof(Priveleges.Druzina))]
    public class SchoolController : Controller
    {
        // GET: School
        public ActionResult Index()
        {
            int? selectedActivityId = null;
            // A missing or non-numeric cookie leaves selectedActivityId null, and null is then
            // passed to SchoolModel.
            if (int.TryParse(Request.Cookies["CSBHschoolSelectActivity"]?.Value, out int parsedId))
                selectedActivityId = parsedId;

            if (!bool.TryParse(Request.Cookies["CSBHschoolCheckOnlyFromActivity"]?.Value, out bool onlyFromActivity))
                onlyFromActivity = true; //first time cookie doesn't exist → true


            var model = new SchoolModel(selectedActivityId);
            // The cookie is rewritten from model.SelectedActivity rather than from the parsed
            // value, so whatever activity the model settles on is stored for the next request.
            HttpCookie c = new HttpCookie("CSBHschoolSelectActivity", model.SelectedActivity.ToString());
            Response.Cookies.Set(c); //na pripade kdy je null (prvniObraz)
            // The indexer returns the cookie that was just set, so the one-year expiry applies to
            // it. Without Expires it would be a session cookie.
            Response.Cookies["CSBHschoolSelectActivity"].Expires = DateTime.Now.AddYears(1);

            return View(model);
        }

        [HttpPost]
        public ActionResult SchoolLeave(int presenceUserID)
        {
            var persUserId = Session.UserID();
            // If the cookie is missing or does not parse, groupID stays 0 and is passed on as 0.
            int.TryParse(Request.Cookies["CSBHschoolSelectActivity"]?.Value, out int groupID);

            var ids = new List<int>();
            // A value of -1 selects all persons from GetReadyPersons, and -2 selects all persons
            // from GetActivePersons. A positive value selects just that person. Zero or any other
            // negative value leaves the list empty, so nothing is written but OK is still
            // returned.
            if (presenceUserID == -1)
                ids = SchoolModel.GetReadyPersons(persUserId, groupID)
                                .ConvertAll(x => x.person.personid);
            else if (presenceUserID == -2)
            {
                using (CsbehereDbContext dbc = new CsbehereDbContext())
                    ids = SchoolModel.GetActivePersons(persUserId, groupID, dbc)
                                .ConvertAll(x => x.personid);
            }
            else if (presenceUserID > 0)
            {
                ids = new List<int>();
                ids.Add(presenceUserID);
            }

            // Each person gets a record with the current time, and null in the argument where
            // AddPresent passes the activity id.
            using (var dbc = new CsbehereDbContext())
                foreach (var userId in ids)
                    dbc.setpresence(persUserId, userId, null, null, null, DateTime.Now, null, (short)WorkTimeChangeType.CreateNew, "Ruční odchod z družiny (web)");

            return new HttpStatusCodeResult(System.Net.HttpStatusCode.OK);
        }

        [HttpPost]
        public ActionResult SetActivity(int activityId)
        {
            // Only the cookie changes, so the new activity takes effect for actions on later
            // requests.
            HttpCookie c = new HttpCookie("CSBHschoolSelectActivity", activityId.ToString());
            Response.Cookies.Set(c); //na pripade kdy je null (prvniObraz)
            Response.Cookies["CSBHschoolSelectActivity"].Expires = DateTime.Now.AddYears(1);
            return new HttpStatusCodeResult(System.Net.HttpStatusCode.OK);
        }


        public ActionResult AddPresent(bool? onlyFromActivity, bool? withActivity, params int[] personsId)
        {
            var userId = Session.UserID();
            // When the activity cookie parses, explicit flags are saved to cookies. Null flags
            // fall back to their cookies and then to true. For example, onlyFromActivity=false
            // with withActivity=null stores false and reads withActivity from its cookie.
            if (int.TryParse(Request.Cookies["CSBHschoolSelectActivity"]?.Value, out int selectedActivityId))
            {
                if (onlyFromActivity != null)
                {
                    HttpCookie c = new HttpCookie("CSBHschoolCheckOnlyFromActivity", onlyFromActivity.ToString());
                    Response.Cookies.Set(c); //na pripade kdy je null (prvniObraz)
                    Response.Cookies["CSBHschoolCheckOnlyFromActivity"].Expires = DateTime.Now.AddYears(1);
                }
                else
                {
                    if (bool.TryParse(Request.Cookies["CSBHschoolCheckOnlyFromActivity"]?.Value, out bool onlyFromActivity2))
                        onlyFromActivity = onlyFromActivity2;
                    else
                        onlyFromActivity = true;
                }
                if (withActivity != null)
                {
                    HttpCookie c = new HttpCookie("CSBHschoolCheckOnlyWithGroup", withActivity.ToString());
                    Response.Cookies.Set(c); //na pripade kdy je null (prvniObraz)
                    Response.Cookies["CSBHschoolCheckOnlyWithGroup"].Expires = DateTime.Now.AddYears(1);
                }
                else
                {
                    if (bool.TryParse(Request.Cookies["CSBHschoolCheckOnlyWithGroup"]?.Value, out bool withActivity2))
                        withActivity = withActivity2;
                    else
                        withActivity = true;
                }

                // personsId is null when no ids are bound. Each id that is given gets a presence
                // tied to the selected activity.
                if (personsId != null)
                    using (var dbc = new CsbehereDbContext())
                    {
                        foreach (var personId in personsId)
                        {
                            dbc.setpresence(userId, personId, null, null, selectedActivityId, DateTime.Now, null, (short)WorkTimeChangeType.CreateNew, "Add presence");
                        }
                    }

                var model = new SchoolModel.AddPresentModel(userId, selectedActivityId, onlyFromActivity.Value, withActivity.Value);
                return PartialView(WebConst.School.AddPresent, model);
            }
            else
            {
                // Without an activity cookie no presence is written, even if personsId is given.
                // Flags that fail to parse default to false here, not true as above.
                bool.TryParse(Request.Cookies["CSBHschoolCheckOnlyFromActivity"]?.Value, out bool onlyFromActivity2);
                bool.TryParse(Request.Cookies["CSBHschoolCheckOnlyWithGroup"]?.Value, out bool withGroup2);

                var model = new SchoolModel.AddPresentModel(userId, null, onlyFromActivity2, withGroup2);
                return PartialView(WebConst.School.AddPresent, model);
            }

        }

        public ActionResult MovePresent(params int[] originActivities)
        {
            var userId = Session.UserID();
            // Unlike in AddPresent, the flags here come only from cookies and default to false.
            bool.TryParse(Request.Cookies["CSBHschoolCheckOnlyFromActivity"]?.Value, out bool onlyFromGroup);
            bool.TryParse(Request.Cookies["CSBHschoolCheckOnlyWithGroup"]?.Value, out bool withGroup);

            if (int.TryParse(Request.Cookies["CSBHschoolSelectActivity"]?.Value, out int selectedActivityId))
            {
                if (originActivities != null)
                {
                    // Every person active in any of the origin activities gets a new presence in
                    // the selected activity.
                    using (var dbc = new CsbehereDbContext())
                        SchoolModel.GetActivePersons(userId, originActivities, dbc)
                            .ForEach(children =>
                        {
                            dbc.setpresence(userId, children.personid, null, null, selectedActivityId, DateTime.Now, null, (short)WorkTimeChangeType.CreateNew, "Change activity");
                        });
                }

                var model = new SchoolModel.AddPresentModel(userId, selectedActivityId, onlyFromGroup, withGroup);
                return PartialView(WebConst.School.AddPresent, model);
            }

            // Reached when the activity cookie does not parse, in which case origin activities are
            // ignored.
            var emptyModel = new SchoolModel.AddPresentModel(userId, null, onlyFromGroup, withGroup);
            return PartialView(WebConst.School.AddPresent, emptyModel);
        }
    }
}
