/*
 * Drives MVC controllers for employee search, school club attendance and the daily overview
 * against a database seeded through TestData. Club builds a teacher with two children linked to
 * him by a manager relation and given the club as their standard activity. School wraps a
 * controller with the activity-selection cookie. The tests change presence through setpresence or
 * controller actions. They read the saved result back with ActivityOf or through view models.
 */
using System.Web;
using System.Web.Mvc;
using CSBeHereEFModel;
using CSBeHereWEB.Controllers;
using CSBeHereWEB.Models.DailyOverview;
using CSBeHereWEB.Models.School;
using Xunit;

namespace Tests
{
    public class PeopleControllerTests
    {
        /// <summary>A teacher (or manager) with two related people who have the club activity as their standard one.</summary>
        static (person teacher, person eva, person jan, activity club) Club(TestData t)
        {
            var club = t.Add(new activity { name = "Družina", actcatid = 1, passpresence = true, presencemode = PresenceMode.Working, normalordering = -1 });
            var teacher = t.Person();
            var group = t.Add(new persongroup { name = "1.A" });
            var children = new[] { "Eva", "Jan" }.Select(n =>
            {
                // A random nick lets the later nick search find this child by an exact value.
                var child = t.Add(new person { firstname = n, lastname = "Malí", nick = Guid.NewGuid().ToString("N"), persongroupid = group.persongroupid });
                // Each child is linked to the teacher by a manager relation and gets the club as
                // its standard activity in category 1, the club's own category.
                t.Add(new relatedperson { masterpersonid = teacher.personid, relatedpersonid = child.personid, relationtype = (short)CSEntity.RelationType.manager });
                t.Add(new personstdactivity { personid = child.personid, actcatid = 1, activityid = club.activityid });
                return child;
            }).ToList();
            return (teacher, children[0], children[1], club);
        }

        /// <summary>
        /// Reads through a new context rather than TestData's, so it sees the state the controller
        /// saved.
        /// </summary>
        static int? ActivityOf(person p) => new CsbehereDbContext().personstates.Find(p.personid).activityid;

        static SchoolController School(person teacher, activity club)
        {
            // The cookie carries the selected activity id, which Index reads and then writes back
            // to the response.
            var c = FakeHttpContext.Controller<SchoolController>(teacher.personid);
            c.Request.Cookies.Add(new HttpCookie("CSBHschoolSelectActivity", club.activityid.ToString()));
            return c;
        }

        [Fact]
        public void EmployeesAreSearchedAmongAllPresentAndAbsent()
        {
            using var t = new TestData();
            var (manager, eva, jan, club) = Club(t);
            // Only Eva is entered into the club, a minute ago and with no end, so she is the one
            // present person.
            t.Ctx.setpresence(manager.personid, eva.personid, null, null, club.activityid, DateTime.Now.AddMinutes(-1), null, 1, null);
            var c = FakeHttpContext.Controller<EmployeesController>(manager.personid);

            Assert.IsType<ViewResult>(c.Employees());
            // Opening the page stores the only-employed filter in the session, switched on.
            Assert.Equal(true, c.Session["OnlyEmployedEmployees"]);
            Assert.Contains(jan.nick, ((IEnumerable<person>)((PartialViewResult)c.SearchAll(jan.nick)).Model).Select(p => p.nick));
            Assert.Equal(new[] { eva.personid }, ((IEnumerable<person>)((PartialViewResult)c.SearchPresent(null)).Model).Select(p => p.personid));
            // Everyone not entered counts as absent, the manager included. Sorting the ids makes
            // the check independent of the order of results.
            Assert.Equal(new[] { manager.personid, jan.personid }, ((IEnumerable<person>)((PartialViewResult)c.SearchAbsent("")).Model).Select(p => p.personid).OrderBy(i => i));
            // A query that matches nobody gives an empty model rather than an error.
            Assert.Empty((IEnumerable<person>)((PartialViewResult)c.SearchAbsent("nikdo takový")).Model);
            c.OnlyEmployedCheck(false);
            Assert.Equal(false, c.Session["OnlyEmployedEmployees"]);
            Assert.IsType<ViewResult>(c.CreatePerson());
        }

        [Fact]
        public void ClubChildrenAreAddedMovedAndLeave()
        {
            using var t = new TestData();
            var (teacher, eva, jan, club) = Club(t);
            var garden = t.Add(new activity { name = "Zahrada", actcatid = 1, passpresence = true, presencemode = PresenceMode.Working });
            var c = School(teacher, club);

            // The index takes the selected activity from the cookie set in School and writes the
            // same cookie back on the response.
            var index = (SchoolModel)((ViewResult)c.Index()).Model;
            Assert.Equal(club.activityid, index.SelectedActivity);
            Assert.Equal(club.activityid.ToString(), c.Response.Cookies["CSBHschoolSelectActivity"].Value);
            // The choice offers both related children, compared as string ids because the select
            // list holds strings.
            var choice = (SchoolModel.AddPresentModel)((PartialViewResult)c.AddPresent(true, true)).Model;
            Assert.Equal(new[] { eva.personid, jan.personid }.Select(i => i.ToString()), choice.PersonSelect.Select(i => i.Value).OrderBy(v => v));

            // Both ids go in one call, which enters both children into the club chosen by the
            // cookie.
            c.AddPresent(null, null, eva.personid, jan.personid);
            Assert.Equal((club.activityid, club.activityid), (ActivityOf(eva), ActivityOf(jan)));
            // Leaving by person id answers 200 and clears Jan's activity.
            Assert.Equal(200, ((HttpStatusCodeResult)c.SchoolLeave(jan.personid)).StatusCode);
            Assert.Null(ActivityOf(jan));

            // A second controller bound to the garden moves the club's children into its own
            // activity.
            var garden_c = School(teacher, garden);
            garden_c.MovePresent(club.activityid);
            Assert.Equal(garden.activityid, ActivityOf(eva));
            // Here -2 takes Eva out of the garden without naming her id.
            garden_c.SchoolLeave(-2);
            Assert.Null(ActivityOf(eva));

            // A signal one second ahead follows Eva's new entry. After it, the -1 call takes her
            // out as well.
            c.AddPresent(null, null, eva.personid);
            t.Add(new signal { personid = eva.personid, signaltime = DateTime.Now.AddSeconds(1) });
            c.SchoolLeave(-1);
            Assert.Null(ActivityOf(eva));
            // Switching the activity answers 200 and rewrites the cookie to the garden.
            Assert.Equal(200, ((HttpStatusCodeResult)c.SetActivity(garden.activityid)).StatusCode);
            Assert.Equal(garden.activityid.ToString(), c.Response.Cookies["CSBHschoolSelectActivity"].Value);
        }

        [Fact]
        public void ASignalAfterEnteringMakesAChildReadyAndNoLongerActive()
        {
            using var t = new TestData();
            var (teacher, eva, jan, club) = Club(t);
            foreach (var child in new[] { eva, jan })
                t.Ctx.setpresence(teacher.personid, child.personid, null, null, club.activityid, DateTime.Now.AddMinutes(-10), null, 1, null);
            // This signal from twenty minutes ago comes before the entry ten minutes ago. So it
            // neither makes Eva ready nor ends her activity.
            t.Add(new signal { personid = eva.personid, signaltime = DateTime.Now.AddMinutes(-20) });
            Assert.Equal(2, SchoolModel.GetActivePersons(teacher.personid, club.activityid, t.Ctx).Count);
            Assert.Empty(SchoolModel.GetReadyPersons(teacher.personid, club.activityid));

            // A signal after entering moves Eva from the active list to the ready list. The array
            // overload of GetActivePersons gives the same answer as the single-id one.
            t.Add(new signal { personid = eva.personid, signaltime = DateTime.Now.AddMinutes(-1) });
            Assert.Equal(new[] { jan.personid }, SchoolModel.GetActivePersons(teacher.personid, new[] { club.activityid }, t.Ctx).Select(ps => ps.personid));
            Assert.Equal(new[] { eva.personid }, SchoolModel.GetReadyPersons(teacher.personid, club.activityid).Select(s => s.person.personid));

            // Passing a date looks up ready children by that day's signals, so Jan's 15:00 signal
            // yesterday makes him ready for yesterday.
            var yesterday = DateTime.Today.AddDays(-1);
            t.Add(new signal { personid = jan.personid, signaltime = yesterday.AddHours(15) });
            Assert.Equal(new[] { jan.personid }, SchoolModel.GetReadyPersons(teacher.personid, club.activityid, yesterday).Select(s => s.person.personid));
        }

        [Fact]
        public void DailyOverviewShowsTheVisiblePeopleOfTheDay()
        {
            using var t = new TestData();
            var (teacher, eva, jan, club) = Club(t);
            var day = new DateTime(2026, 5, 4);
            // Eva is in the club from 12:00 until the call with no activity at 15:00 ends it.
            t.Ctx.setpresence(teacher.personid, eva.personid, null, null, club.activityid, day.AddHours(12), null, 1, null);
            t.Ctx.setpresence(teacher.personid, eva.personid, null, null, null, day.AddHours(15), null, 1, null);
            var c = FakeHttpContext.Controller<DailyOverviewController>(teacher.personid);

            var model = (DailyOverviewPresence)((ViewResult)c.Index(day, false, false, true)).Model;
            // Three rows match the teacher and both children, Jan included though he has no
            // presence that day.
            Assert.Equal(3, model.Rows.Count);
            Assert.Equal(day.AddHours(12), model.Rows.Single(r => r.Person.personid == eva.personid).Presences.Single().RoundedInterval.From);
            // Only the club appears among the shown activities.
            Assert.Equal(new[] { club.activityid }, model.ShowedActivities.Select(a => a.activityid));
            // Given no date, the same controller keeps the day chosen by its previous call, while
            // a fresh controller falls back to today.
            Assert.Equal(day, ((DailyOverviewPresence)((ViewResult)c.Index(null, null, null, null)).Model).SelectDate);
            // Without a chosen date the overview shows the whole of today.
            Assert.Equal(DateTime.Today, ((DailyOverviewPresence)((ViewResult)FakeHttpContext.Controller<DailyOverviewController>(teacher.personid).Index(null, null, null, null)).Model).SelectDate);
        }
    }
}
