/*
 * Drives the attendance controller against the database. Each test builds its own rows in a
 * TestData scope and gets a person from Person. It then calls controller actions as that person
 * and checks view models, ViewBag entries, session values, and the status and body that
 * FakeHttpContext.Run reports. Presence reads today's state back through PresenceComputer on a new
 * context, so a check after an action sees what was stored. Several tests chain calls whose order
 * matters: an action with false only asks for confirmation, with true it acts, and a repeat then
 * finds nothing.
 */
using System.Web.Mvc;
using CSBeHereEFModel;
using CSBeHereWEB.Controllers;
using CSBeHereWEB.Extensions;
using CSBeHereWEB.Models.Attendance;
using MilaLio;
using MilaLio.Data;
using MilaLio.Utils;
using Xunit;

namespace Tests
{
    public class AttendanceControllerTests
    {
        /// <summary>
        /// A static readonly field is set once, when the class is first used. Every test here
        /// therefore measures from the same date, even if a run crosses midnight.
        /// </summary>
        static readonly DateTime Today = DateTime.Today;

        /// <summary>A person in a role that gives web passes, who came a minute ago through the door to the office.</summary>
        static (person p, personduty d, activity work, authentdevice door, AttendanceController c) Person(TestData t)
        {
            // The work activity is the one the person is in after the entry event at the end of
            // the set-up.
            var work = t.Activity("Práce");
            var p = t.Person(caneditownpresence: true);
            var d = t.Duty(p, Today.AddMonths(-2));
            var office = t.Add(new area { name = "Kancelář" });
            // The role is tied to the person, to the office and to the work activity by the three
            // link rows that follow.
            var role = t.Add(new role { name = "Zaměstnanec", swaccess_www = true, modules = new[] { "Dashboard" } });
            t.Add(new personrole { personid = p.personid, roleid = role.roleid });
            t.Add(new rolearea { roleid = role.roleid, areaid = office.areaid });
            t.Add(new roleactivity { roleid = role.roleid, activityid = work.activityid });
            // The door leads into the office, which is why UserDevices later reports the area name
            // Kancelář.
            var door = t.Add(new authentdevice { name = "Dveře", devicetechid = AuthType.DigEntry, toarea = office });
            t.Add(new personswdevice { personid = p.personid, authentdeviceid = door.authentdeviceid });
            // An entry one minute ago with an activity leaves the person inside, so today already
            // holds one open work presence. The today, month, close and delete tests start from
            // it, and the web pass test leaves from it.
            t.Add(new authentication { personid = p.personid, requesttime = DateTime.Now.AddMinutes(-1), activityid = work.activityid, toareaid = office.areaid, authentdeviceid = door.authentdeviceid, authtype = AuthType.DigEntry });
            return (p, d, work, door, FakeHttpContext.Controller<AttendanceController>(p.personid));
        }

        /// <summary>
        /// Computes presences from today to tomorrow for one person and returns the newest one.
        /// LastOrDefault yields null when the list for the person is empty, which
        /// DeletingAPresenceAsksFirst relies on after its delete.
        /// </summary>
        static PersonPresence Presence(int personid) => new PresenceComputer(new CsbehereDbContext(), Today, Today.AddDays(1), new[] { personid }).FindPresenceAndPauses()[personid].LastOrDefault();

        [Fact]
        public void AttendancePageListsTheFunds()
        {
            using var t = new TestData();
            var (p, d, work, door, c) = Person(t);
            // The fund is created after the person and gets no persondutyactivity row for this
            // duty, so the person has no allowance in it.
            var fund = t.Activity("Fond", fund: true);
            var model = (AttendanceModel)((ViewResult)c.Attendance()).Model;
            // FondsList items carry the activity id as a string value, hence the ToString in the
            // comparison.
            Assert.Contains(model.FondsList, i => i.Value == fund.activityid.ToString());
            // A fund the person has no allowance in shows zeros.
            var boxes = new SaldoBoxesModel(p.personid, fund.activityid);
            // The top and bottom boxes are both generated before Boxes is read; Item3 of each box
            // is its shown time.
            boxes.GenerateTopBoxes();
            boxes.GenerateBottomBoxes();
            // The two calls give four boxes in all, each at 0:00.
            Assert.Equal(new[] { "0:00", "0:00", "0:00", "0:00" }, boxes.Boxes.Select(b => b.Item3));
            // Rendering the attendance page records it in the session as the current page.
            Assert.Equal("Attendance", c.Session["CurrentPage"]);
        }

        [Fact]
        public void DevicesAreListedAndAWebPassGoesThroughTheAccessServer()
        {
            using var t = new TestData();
            var (p, d, work, door, c) = Person(t);
            // The return value is not used; AllDevices leaves the device list in ViewBag.devices.
            c.AllDevices();
            Assert.Contains(door.authentdeviceid, ((List<authentdevice>)c.ViewBag.devices).Select(x => x.authentdeviceid));
            // The person is linked only to the door, so Single holds. The same call puts the
            // door's area name into ViewBag.AreaName.
            var mine = (PartialViewResult)c.UserDevices();
            Assert.Equal("Dveře", ((List<authentdevice>)mine.Model).Single().name);
            Assert.Equal("Kancelář", ((List<authentdevice>)mine.Model).Single().toarea.name);
            Assert.Equal("Kancelář", c.ViewBag.AreaName);

            // The access client finds the person by nick and returns false when none matches. The
            // session therefore holds the nick before the pass.
            c.Session["UserName"] = p.nick;
            // Run gives the status code and the JSON body as one string.
            Assert.Equal("200 {\"message\":\"Akce proběhla\"}", FakeHttpContext.Run(c, c.OpenSWEntry(door.authentdeviceid)));
            // Because the last event had an activity, the access client records this pass with no
            // activity. The newest presence is therefore a closed one of type SW.
            var pass = Presence(p.personid);
            Assert.Equal((PresenceType.SW, false), (pass.Type, pass.IsOpen));
        }

        [Fact]
        public void TodayAndMonthShowThePresenceOfThePerson()
        {
            using var t = new TestData();
            var (p, d, work, door, c) = Person(t);
            // The today view's model is a single Day holding the open work presence that Person
            // set up.
            var today = (PresenceVisualizer.Day)((PartialViewResult)c.TodayPresence()).Model;
            Assert.Equal(work.activityid, today.Presences.Single().Activity.activityid);
            Assert.Contains(work.activityid, ((List<activity>)c.ViewBag.showedActivities).Select(a => a.activityid));

            // With null the month view shows the selected month, here the current one, with a Day
            // for every calendar day. Index Today.Day - 1 is therefore today.
            var month = (List<PresenceVisualizer.Day>)((PartialViewResult)c.MonthView(null)).Model;
            Assert.Equal(DateTime.DaysInMonth(Today.Year, Today.Month), month.Count);
            Assert.Single(month[Today.Day - 1].Presences);
            // The shown month is kept in the session as SelectedMonth, and later null calls read
            // it from there.
            Assert.Equal(Today.Month, ((DateTime)c.Session["SelectedMonth"]).Month);
            // Passing a date switches SelectedMonth to last month. The next call with null keeps
            // that month, which has no presences.
            c.MonthView(Today.AddMonths(-1));
            Assert.Empty(((List<PresenceVisualizer.Day>)((PartialViewResult)c.MonthView(null)).Model).SelectMany(day => day.Presences));
        }

        [Fact]
        public void OtherMonthShowsBalanceOrTimeInAnActivity()
        {
            using var t = new TestData();
            var (p, d, work, door, c) = Person(t);
            // Gives the first day of last month. For example, on 17 March AddDays(-16) gives 1
            // March and AddMonths(-1) gives 1 February.
            var lastmonth = Today.AddDays(1 - Today.Day).AddMonths(-1);
            // Scheduled time on the third day of last month with no presence against it, so the
            // month's balance comes out as -2:00.
            t.Shift(d, lastmonth.AddDays(2).AddHours(8), 2);
            // A month and no activity give the balance, with the label Saldo za.
            c.OtherMonthsPresence(lastmonth, null);
            Assert.Equal(("Saldo za", "-2:00"), ((string)c.ViewBag.Label, (string)c.ViewBag.OtherMonthSaldo));
            // An activity with no month gives the time used in that activity, for the month kept
            // from the previous call. This is why OtherMonth2 is still last month.
            c.OtherMonthsPresence(null, work.activityid);
            Assert.Equal(("Čerpáno v měsíci", "0:00", lastmonth), ((string)c.ViewBag.Label, (string)c.ViewBag.OtherMonthSaldo, (DateTime)c.ViewBag.OtherMonth2));
            // A date within the month takes the whole calendar month.
            t.Event(p, lastmonth.AddDays(2).AddHours(8), work, d);
            // Together with the entry just above, this leaving event gives two hours in work on
            // the third of last month.
            t.Event(p, lastmonth.AddDays(2).AddHours(10), null, d);
            // The fifteenth is passed, yet the whole month is counted, so the two hours show as
            // 2:00.
            c.OtherMonthsPresence(lastmonth.AddDays(14), work.activityid);
            Assert.Equal("2:00", (string)c.ViewBag.OtherMonthSaldo);
        }

        [Fact]
        public void EditDialogCreatesClosesAndRejectsPresences()
        {
            using var t = new TestData();
            var (p, d, work, door, c) = Person(t);
            // The area behind the person's door, the office, is used as the area of the presences
            // entered below.
            var office = t.Ctx.personswdevices.Where(x => x.personid == p.personid).Select(x => x.authentdevice.toareaid).Single();
            // With no arguments the dialog opens empty. CanEdit follows from caneditownpresence
            // set in Person.
            var form = (EditPresenceDialogModel)((PartialViewResult)c.ShowEditDialog(null, null, null, null, null, null, null, null, null, null, null, null, null)).Model;
            Assert.True(form.CanEdit);

            // Formats an hour of yesterday as the dialog's date-time text; for example, 8 gives
            // yesterday at 08:00.
            string at(int h) => Today.AddDays(-1).AddHours(h).ToString("yyyy-MM-ddTHH:mm");
            // Start and end are both 08:00. The zero-length presence is refused with status 202,
            // and the message is the first element of the model.
            var zero = c.ShowEditDialog(null, null, null, true, MilaLio.Modules.ValueType.Custom, at(8), at(8), MilaLio.Modules.ValueType.Custom, at(8), d.persondutyid, office, work.activityid, "");
            Assert.Equal((202, "Nelze vložit prezenci nulové délky"), (c.Response.StatusCode, ((string[])((PartialViewResult)zero).Model)[0]));

            // 08:00 to 12:00 with the note úřad is saved, and the EditForm view comes back.
            var saved = (PartialViewResult)c.ShowEditDialog(null, null, null, true, MilaLio.Modules.ValueType.Custom, at(8), at(8), MilaLio.Modules.ValueType.Custom, at(12), d.persondutyid, office, work.activityid, "úřad");
            Assert.Equal("EditForm", saved.ViewName);
            // Reads yesterday, from its midnight to today's, to check the stored bounds and note.
            var yesterday = new PresenceComputer(t.Ctx, Today.AddDays(-1), Today, new[] { p.personid }).FindPresenceAndPauses()[p.personid].First();
            Assert.Equal((Today.AddDays(-1).AddHours(8), Today.AddDays(-1).AddHours(12), "úřad"), (yesterday.RoundedInterval.From, yesterday.RoundedInterval.To, yesterday.Note));

            var open = Presence(p.personid);
            // With the open presence's identifier and the third argument true, the dialog comes up
            // in its compact form.
            var closing = (EditPresenceDialogModel)((PartialViewResult)c.ShowEditDialog(open.PresenceIdentifier(), p.personid, true, null, null, null, null, null, null, null, null, null, null)).Model;
            Assert.True(closing.IsCompact);
            // Setting the fourth argument to true as well closes the presence, so the newest
            // presence today is no longer open.
            c.ShowEditDialog(open.PresenceIdentifier(), p.personid, true, true, null, null, null, null, null, null, null, null, null);
            Assert.False(Presence(p.personid).IsOpen);
            // After the close, the old identifier no longer matches a stored presence, so a repeat
            // answers 403 and asks for a page refresh.
            Assert.Equal("403 {\"message\":\"Požadovaná prezence nebyla nalezena, obnovte stránku\"}", FakeHttpContext.Run(c, c.ShowEditDialog(open.PresenceIdentifier(), p.personid, true, true, null, null, null, null, null, null, null, null, null)));
        }

        [Fact]
        public void DeletingAPresenceAsksFirst()
        {
            using var t = new TestData();
            var (p, d, work, door, c) = Person(t);
            // The identifier of today's open work presence from Person.
            string id = Presence(p.personid).PresenceIdentifier();
            // false only asks: the model is a confirmation box whose ConfirmId is
            // confirm-presence-delete.
            var ask = (MessageBox)((PartialViewResult)c.DeletePresence(id, p.personid, false)).Model;
            Assert.Equal(("Opravdu smazat prezenci?", "confirm-presence-delete"), (ask.Text, ask.ConfirmId));
            // true deletes and answers 200 with deleted; afterwards Presence finds nothing today.
            Assert.Equal("200 \"deleted\"", FakeHttpContext.Run(c, c.DeletePresence(id, p.personid, true)));
            Assert.Null(Presence(p.personid));
            // A second delete with the same identifier reports the kind missing instead of
            // failing.
            Assert.Equal("missing", ((MessageBox)((PartialViewResult)c.DeletePresence(id, p.personid, true)).Model).Kind);
        }

        [Fact]
        public void AManagerAuthorizesAnEditedPresence()
        {
            using var t = new TestData();
            var (p, d, work, door, c) = Person(t);
            var manager = t.Person();
            // The relatedperson row makes the second person the first one's manager.
            t.Add(new relatedperson { masterpersonid = manager.personid, relatedpersonid = p.personid, relationtype = (short)CSEntity.RelationType.manager });
            // Writes an edited presence for yesterday, 08:00 to 09:00, straight through the
            // context, for the steps below to authorize.
            t.Ctx.editpresence(p.personid, p.personid, d.persondutyid, door.toareaid.Value, work.activityid, null, false, Today.AddDays(-1).AddHours(8), null, false, Today.AddDays(-1).AddHours(9), 1, null, "", null);
            var edited = new PresenceComputer(t.Ctx, Today.AddDays(-1), Today, new[] { p.personid }).FindPresenceAndPauses()[p.personid].First();

            // The person cannot authorize their own presence, so the answer is 403.
            Assert.StartsWith("403", FakeHttpContext.Run(c, c.AuthorizePresence(edited.PresenceIdentifier(), p.personid, null)));
            // A controller acting as the manager.
            var boss = FakeHttpContext.Controller<AttendanceController>(manager.personid);
            // The manager's call succeeds, and the presence read back afterwards is Authorized.
            Assert.Equal(200, ((HttpStatusCodeResult)boss.AuthorizePresence(edited.PresenceIdentifier(), p.personid, null)).StatusCode);
            var authorized = new PresenceComputer(t.Ctx, Today.AddDays(-1), Today, new[] { p.personid }).FindPresenceAndPauses()[p.personid].First();
            Assert.Equal(AuthState.Authorized, authorized.AuthorizationState);

            string at(int h) => Today.AddDays(-1).AddHours(h).ToString("yyyy-MM-ddTHH:mm");
            // Once the presence is authorized, the manager's edit to 08:00–10:00 is refused with
            // status 202. Deleting it is refused too, with the reason in the message.
            var edit = boss.ShowEditDialog(authorized.PresenceIdentifier(), p.personid, false, true, MilaLio.Modules.ValueType.Custom, null, at(8), MilaLio.Modules.ValueType.Custom, at(10), d.persondutyid, door.toareaid, work.activityid, "");
            Assert.Equal((202, "Úprava zamítnuta"), (boss.Response.StatusCode, ((string[])((PartialViewResult)edit).Model)[0]));
            Assert.Equal("Úprava zamítnuta - Požadovaná úprava by pozměnila už autorizovanou prezenci.", ((MessageBox)((PartialViewResult)boss.DeletePresence(authorized.PresenceIdentifier(), p.personid, true)).Model).Text);
            // The person's CancelLast is also refused, because the newest change is already
            // authorized.
            Assert.Equal("Změna pracovní doby je už autorizována.", ((MessageBox)((PartialViewResult)c.CancelLast(true)).Model).Text);
        }

        [Fact]
        public void CancelLastAsksThenUndoesTheNewestChange()
        {
            using var t = new TestData();
            var (p, d, work, door, c) = Person(t);
            // Before any change is recorded, CancelLast reports that none was found.
            Assert.Equal("Nebyla nalezena žádná změna pracovní doby.", ((MessageBox)((PartialViewResult)c.CancelLast(true)).Model).Text);
            // Deletes today's presence straight through the context, recording a Delete change for
            // CancelLast to undo.
            t.Ctx.deletepresence(p.personid, Presence(p.personid).Presence.basepresence.GetAuthenticationIdForDeleting(), WorkTimeChangeType.Delete);
            // false only asks; the box kind is delete.
            Assert.Equal("delete", ((MessageBox)((PartialViewResult)c.CancelLast(false)).Model).Kind);
            // true undoes the deletion, so today's presence is back afterwards.
            Assert.Equal("200 \"canceled\"", FakeHttpContext.Run(c, c.CancelLast(true)));
            Assert.NotNull(Presence(p.personid));
        }

        [Fact]
        public void VacationDialogOpensComputesSavesAndDeletes()
        {
            using var t = new TestData();
            var (p, d, work, door, c) = Person(t);
            // A leave activity without pass presence, in working mode, used for the vacation
            // blocks.
            var leave = t.Add(new activity { name = "Dovolená", passpresence = false, presencemode = PresenceMode.Working });
            // (DayOfWeek + 6) % 7 counts days since Monday, so this lands on the next Monday. On a
            // Wednesday (3) it is 2 and AddDays(5) reaches Monday; on a Monday it is 0 and
            // AddDays(7) gives the Monday after.
            var monday = Today.AddDays(7 - ((int)Today.DayOfWeek + 6) % 7);

            // Opening with only a start date gives a one-day form from that date.
            var opened = (EditVacationDialogModel)((PartialViewResult)c.ShowVacationDialog(null, null, null, null, null, monday, null, null, false)).Model;
            Assert.Equal((monday, 1.0), (opened.DateFrom, opened.DayCount));
            // A block from Monday to Friday comes to 5 days and 40 hours, which is 8 hours a day
            // for this duty.
            var computed = (EditVacationDialogModel)((PartialViewResult)c.ShowVacationDialog(null, VacationType.Block, d.persondutyid, leave.activityid, monday.AddDays(4), monday, null, null, false)).Model;
            Assert.Equal((5.0, 40.0), (computed.DayCount, computed.HourCount));
            // The last argument true saves the block with the note hory.
            Assert.Equal("200 {\"message\":\"saved\"}", FakeHttpContext.Run(c, c.ShowVacationDialog(null, VacationType.Block, d.persondutyid, leave.activityid, monday.AddDays(4), monday, null, "hory", true)));
            var v = t.Ctx.vacations.Single(x => x.persondutyid == d.persondutyid);

            // Opening by vacation id loads the saved block back into the form.
            var edit = (EditVacationDialogModel)((PartialViewResult)c.ShowVacationDialog(v.vacationid, null, null, null, null, null, null, null, false)).Model;
            Assert.Equal(v.vacationid, edit.VacationId);
            // Another block on that Monday overlaps the saved one and is refused with a collision
            // message.
            Assert.Equal("V kolizi s jinou blokovou prezencí.", ((string[])((PartialViewResult)c.ShowVacationDialog(null, VacationType.Block, d.persondutyid, leave.activityid, monday, monday, null, null, true)).Model)[0]);
            // DeleteVacation only asks with false and deletes with true; a new context then finds
            // no vacation left.
            Assert.Equal("delete", ((MessageBox)((PartialViewResult)c.DeleteVacation(v.vacationid, false)).Model).Kind);
            Assert.Equal("200 \"deleted\"", FakeHttpContext.Run(c, c.DeleteVacation(v.vacationid, true)));
            Assert.Empty(new CsbehereDbContext().vacations.Where(x => x.persondutyid == d.persondutyid));
        }
    }
}
