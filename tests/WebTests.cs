/*
 * Checks the web layer without a server: the authorization attribute's redirects, the session
 * helpers, time formatting, and finding a presence again from its identifier. Controllers come
 * from FakeHttpContext with the person's id in the session, and the presence test builds its data
 * through TestData.
 */
using System.Web.Mvc;
using CSBeHereEFModel;
using CSBeHereWEB.Controllers;
using CSBeHereWEB.Extensions;
using CSBeHereWEB.Extensions.CsAuthentication;
using Lantavex.Base;
using MilaLio;
using MilaLio.Utils;
using Xunit;

namespace Tests
{
    public class WebTests
    {
        /// <summary>
        /// Runs the attribute for one action of AttendanceController as MVC would, and reports the
        /// redirect as controller/action, or allowed when the attribute set no redirect result.
        /// </summary>
        static string Authorize(int? personid, string action = nameof(AttendanceController.Attendance), string module = "Dashboard")
        {
            var controller = FakeHttpContext.Controller<AttendanceController>(personid);
            var descriptor = new ReflectedActionDescriptor(typeof(AttendanceController).GetMethod(action), action, new ReflectedControllerDescriptor(typeof(AttendanceController)));
            var context = new AuthorizationContext(controller.ControllerContext, descriptor);
            new CsAuthorizeAttribute(module).OnAuthorization(context);
            var route = (context.Result as RedirectToRouteResult)?.RouteValues;
            return route == null ? "allowed" : $"{route["controller"]}/{route["action"]}";
        }

        [Fact]
        public void CsAuthorizeSendsEachUserWhereTheModulesAllow()
        {
            using var t = new TestData();
            // nobody has no role at all; clerk's only role grants the Persons module and not
            // Dashboard.
            var nobody = t.Person();
            var clerk = t.Person();
            var role = t.Add(new role { name = "Osobní", modules = new[] { "Persons" } });
            t.Add(new personrole { personid = clerk.personid, roleid = role.roleid });

            // Expected outcomes in order: no one signed in goes to login; the clerk lacks the
            // default Dashboard module; a person without any module; a module the clerk's role
            // lacks; a module it has; and CancelLast, which the person with no modules may still
            // reach.
            Assert.Equal("Account/Login", Authorize(null));
            Assert.Equal("Error/DashboardAccessMissing", Authorize(clerk.personid));
            Assert.Equal("Error/NoModules", Authorize(nobody.personid, module: "Persons"));
            Assert.Equal("Error/Forbidden", Authorize(clerk.personid, module: "Druzina"));
            Assert.Equal("allowed", Authorize(clerk.personid, module: "Persons"));
            Assert.Equal("allowed", Authorize(nobody.personid, nameof(AttendanceController.CancelLast)));
        }

        [Fact]
        public void SessionKeepsGivenValuesAndReadsThemBack()
        {
            var session = new FakeHttpContext().Session;
            var march = new DateTime(2026, 3, 1);
            // Each TryGet returns the given value and keeps it in the session; with no given value
            // it returns the kept one, or the default when nothing is kept. An empty int array
            // counts as not given.
            Assert.Equal(march, session.TryGetMonth("m", null, march));
            Assert.Equal(march.AddMonths(1), session.TryGetMonth("m", march.AddMonths(1), march));
            Assert.Equal(march.AddMonths(1), session.TryGetMonth("m", null, march));
            Assert.True(session.TryGetBool("b", true, false));
            Assert.True(session.TryGetBool("b", null, false));
            Assert.Equal(new[] { 3 }, session.TryGetIntArray("t", new[] { 3 }, new int[0]));
            Assert.Equal(new[] { 3 }, session.TryGetIntArray("t", new int[0], new int[0]));
            Assert.Null(session.UserID());
        }

        [Fact]
        public void HoursAndMinutesShowSignAndWholeHours()
        {
            // The sign stands before the whole hours, and hours aren't wrapped into days.
            Assert.Equal("-1:05", TimeSpan.FromMinutes(-65).ToHoursAndMinutes());
            Assert.Equal("27:30", TimeSpan.FromHours(27.5).ToHoursAndMinutes());
            Assert.Equal("0:00", TimeSpan.Zero.ToHoursAndMinutes());
            Assert.Equal(new DateTime(2026, 3, 2, 8, 30, 0), "2026-03-02T08:30".ToDateTime());
            Assert.Null("".ToDateTime());
        }

        [Fact]
        public void AssignPresenceFindsThePostedPresenceAgain()
        {
            using var t = new TestData();
            var work = t.Activity("Práce");
            var p = t.Person();
            var d = t.Duty(p, new DateTime(2026, 1, 1));
            var day = new DateTime(2026, 3, 3);
            // Two work stretches, 8 to 12 and 13 to 17, so index 1 of the person's presences is
            // the afternoon one.
            t.Event(p, day.AddHours(8), work, d);
            t.Event(p, day.AddHours(12), null, d);
            t.Event(p, day.AddHours(13), work, d);
            t.Event(p, day.AddHours(17), null, d);
            var afternoon = new PresenceComputer(t.Ctx, day, day.AddDays(1), new[] { p.personid }).FindPresenceAndPauses()[p.personid][1];
            string id = afternoon.PresenceIdentifier();

            Assert.Equal(day.AddHours(13), id.AssignPresence(t.Ctx, p.personid).Interval.From);
            // Another person's id, a deleted presence and a malformed identifier each give null.
            Assert.Null(id.AssignPresence(t.Ctx, t.Person().personid));
            t.Ctx.deletepresence(null, afternoon.Presence.basepresence.GetAuthenticationIdForDeleting(), WorkTimeChangeType.Delete);
            Assert.Null(id.AssignPresence(t.Ctx, p.personid));
            Assert.Null("nonsense".AssignPresence(t.Ctx, p.personid));
        }
    }
}
