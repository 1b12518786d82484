/*
 * Runs whole presence changes against the database: the edit dialog, authorization, deletion, undo
 * of the newest change, and setpresence. After each change it rebuilds the person's day with
 * PresenceComputer to check the outcome. People seeds a person, his manager, a duty starting a
 * month before Day, a work activity and an area. Create fills a dialog with custom bounds and
 * saves it, failing with the dialog's own error text if it can't be confirmed. Presences reads
 * through a new context over Day only.
 */
using Csbehere.Utils;
using CSBeHereEFModel;
using MilaLio;
using MilaLio.Data;
using MilaLio.Modules;
using MilaLio.Utils;
using Xunit;
using ValueType = MilaLio.Modules.ValueType;

namespace Tests
{
    public class PresenceChangeTests
    {
        /// <summary>
        /// The dialog base is abstract. This subclass only exposes its two constructors: one for a
        /// new presence of a person at a given time, one for an existing concatenated presence.
        /// </summary>
        class Dialog : EditPresenceDialogAbs
        {
            public Dialog(int? logged, int personid, DateTime now) : base(logged, personid, now) { }
            public Dialog(int? logged, concatenatedpresence presence, bool fillEnd) : base(logged, presence, fillEnd) { }
        }

        static readonly DateTime Day = new DateTime(2026, 4, 7);

        static DateTime At(double hours) => Day.AddHours(hours);

        /// <summary>A person and a manager of his.</summary>
        static (person p, person manager, personduty d, activity work, area office) People(TestData t)
        {
            var p = t.Person();
            var manager = t.Person();
            t.Add(new relatedperson { masterpersonid = manager.personid, relatedpersonid = p.personid, relationtype = (short)CSEntity.RelationType.manager });
            return (p, manager, t.Duty(p, Day.AddMonths(-1)), t.Activity("Práce"), t.Add(new area { name = "Kancelář" }));
        }

        static List<PersonPresence> Presences(int personid)
        {
            using var ctx = new CsbehereDbContext();
            return new PresenceComputer(ctx, Day, Day.AddDays(1), new[] { personid }).FindPresenceAndPauses()[personid];
        }

        static void Create(int? logged, person p, activity act, area area, DateTime from, DateTime to)
        {
            // The activity and area must be picked from the lists the dialog offers. An activity
            // outside the logged user's rights makes Single throw here.
            var dialog = new Dialog(logged, p.personid, from);
            dialog.Activity = dialog.AvialableActivities.Single(a => a.activityid == act.activityid);
            dialog.Area = dialog.AvailableAreas.Single(a => a.areaid == area.areaid);
            // Custom bounds make the dialog run from the time it was opened with up to OtherEnd.
            dialog.PresenceBegining = ValueType.Custom;
            dialog.PresenceEnd = ValueType.Custom;
            dialog.OtherEnd = to;
            // If the dialog refuses, its error message becomes the assertion text.
            Assert.True(dialog.CanConfirm, dialog.ErrorMessage);
            dialog.Save();
        }

        [Fact]
        public void AManagerCreatesEditsAuthorizesAndDeletesAPresence()
        {
            using var t = new TestData();
            var (p, manager, d, work, office) = People(t);
            Create(manager.personid, p, work, office, At(8), At(12));

            var created = Presences(p.personid).Single();
            // A presence typed in by hand is of type Edited and waits for authorization.
            Assert.Equal((At(8), At(12), PresenceType.Edited, AuthState.NotAuthorized), (created.RoundedInterval.From, created.RoundedInterval.To, created.Type, created.AuthorizationState));
            Assert.Equal(office.areaid, created.Area.areaid);
            // The manager may edit it; an unrelated person may not.
            Assert.True(created.CanByEditedBy(manager.personid));
            Assert.False(created.CanByEditedBy(t.Person().personid));

            // Opening the saved presence with fillEnd false loads its 8–12 bounds and marks the
            // end as custom.
            var edit = new Dialog(manager.personid, created.Presence.basepresence, false);
            Assert.Equal((At(8), At(12), ValueType.Custom), (edit.OtherBeginning, edit.OtherEnd, edit.PresenceEnd));
            edit.OtherBeginning = At(9);
            edit.OtherEnd = At(13);
            edit.Note = "lékař";
            edit.Save();
            var edited = Presences(p.personid).Single();
            Assert.Equal((At(9), At(13), "lékař"), (edited.RoundedInterval.From, edited.RoundedInterval.To, edited.Note));

            // Authorizing takes the deduplicated ids of the work time changes behind the presence.
            // A second attempt with the same ids throws.
            t.Ctx.TestAndAuthorizePresences(edited.GetWorkTimeChangeIdsToAuthorize().Distinct().ToArray(), new int[0], manager.personid);
            var authorized = Presences(p.personid).Single();
            Assert.Equal(AuthState.Authorized, authorized.AuthorizationState);
            Assert.Throws<InvalidOperationException>(() => t.Ctx.TestAndAuthorizePresences(edited.GetWorkTimeChangeIdsToAuthorize().ToArray(), new int[0], manager.personid));
            // Once authorized, the presence refuses both editing and deletion.
            var refused = new Dialog(manager.personid, authorized.Presence.basepresence, false) { OtherEnd = At(14) };
            Assert.Throws<PresenceAlreadyAuthorizedException>(() => refused.Save());
            Assert.ThrowsAny<Exception>(() => t.Ctx.deletepresence(manager.personid, authorized.Presence.basepresence.GetAuthenticationIdForDeleting(), WorkTimeChangeType.Delete));

            // A second presence from 14 to 16 is not authorized and can still be deleted, which
            // leaves only the 9:00 one.
            Create(manager.personid, p, work, office, At(14), At(16));
            var afternoon = Presences(p.personid).Last();
            t.Ctx.deletepresence(manager.personid, afternoon.Presence.basepresence.GetAuthenticationIdForDeleting(), WorkTimeChangeType.Delete);
            Assert.Equal(new[] { At(9) }, Presences(p.personid).Select(pp => pp.RoundedInterval.From));
        }

        [Fact]
        public void APresenceInsideAnotherKeepsItsEnd()
        {
            using var t = new TestData();
            var (p, manager, d, work, office) = People(t);
            var doctor = t.Activity("Lékař");
            t.Event(p, At(8), work, d);
            t.Event(p, At(16), null, d);
            Create(manager.personid, p, doctor, office, At(10), At(11));
            // The clock gives work from 8 to 16. A doctor visit from 10 to 11 typed inside it
            // splits the work in two, and the later part keeps the original 16:00 end.
            Assert.Equal(new[] { (At(8), At(10), "Práce"), (At(10), At(11), "Lékař"), (At(11), At(16), "Práce") },
                Presences(p.personid).Select(pp => (pp.RoundedInterval.From, pp.RoundedInterval.To, pp.Activity.name)));
        }

        [Fact]
        public void CancelLastUndoesOnlyTheNewestChange()
        {
            using var t = new TestData();
            var (p, manager, d, work, office) = People(t);
            t.Event(p, At(8), work, d);
            t.Event(p, At(12), null, d);
            var original = Presences(p.personid).Single();
            var edit = new Dialog(manager.personid, original.Presence.basepresence, false) { OtherEnd = At(15) };
            edit.Area = edit.AvailableAreas.Single(a => a.areaid == office.areaid);
            edit.Save();
            Create(manager.personid, p, work, office, At(16), At(17));
            // Ordered by id, changes[0] is the edit to 15:00 and changes[1] is the new 16–17
            // presence.
            var changes = t.Ctx.worktimechanges.Where(w => w.personid == p.personid).OrderBy(w => w.worktimechangeid).ToList();

            // Undo refuses a change that has a newer one after it. It reports this in the message
            // and leaves both presences in place.
            Assert.False(MyWorkTimeChangesUtils.CancelLast(t.Ctx, changes[0], p.personid, out var message, out _));
            Assert.StartsWith("Mazaná změna už není poslední", message);
            Assert.Equal(2, Presences(p.personid).Count);

            // Undoing the newest change removes 16–17. The edit can then be undone, which restores
            // the clock presence 8–12 with its HW type.
            Assert.True(MyWorkTimeChangesUtils.CancelLast(t.Ctx, changes[1], p.personid, out message, out _));
            Assert.Equal(new[] { (At(8), At(15)) }, Presences(p.personid).Select(pp => (pp.RoundedInterval.From, pp.RoundedInterval.To)));
            Assert.True(MyWorkTimeChangesUtils.CancelLast(t.Ctx, changes[0], p.personid, out message, out _));
            Assert.Equal(new[] { (At(8), At(12), PresenceType.HW) }, Presences(p.personid).Select(pp => (pp.RoundedInterval.From, pp.RoundedInterval.To, pp.Type)));
            // A change that was already undone is refused with a message of its own.
            Assert.False(MyWorkTimeChangesUtils.CancelLast(t.Ctx, changes[0], p.personid, out message, out _));
            Assert.Equal("Někdo již tuto změnu prezence smazal", message);
        }

        [Fact]
        public void TheDialogOffersOwnRightsAndReportsItsErrors()
        {
            using var t = new TestData();
            // The person may edit his own presence, and his role decides which areas and
            // activities the dialog offers.
            var p = t.Person(caneditownpresence: true);
            var role = t.Add(new role { name = "Zaměstnanec" });
            var work = t.Activity("Práce");
            var office = t.Add(new area { name = "Dílna" });
            t.Add(new personrole { personid = p.personid, roleid = role.roleid });
            t.Add(new rolearea { roleid = role.roleid, areaid = office.areaid });
            t.Add(new roleactivity { roleid = role.roleid, activityid = work.activityid });

            // With no activity, no area and an end equal to the start, all three errors are
            // reported at once, one per line. Normalizing line breaks keeps the comparison
            // independent of the platform.
            var dialog = new Dialog(p.personid, p.personid, At(8)) { PresenceEnd = ValueType.Custom };
            Assert.Equal(new[] { office.areaid }, dialog.AvailableAreas.Select(a => a.areaid));
            Assert.Equal(new[] { work.activityid }, dialog.AvialableActivities.Select(a => a.activityid));
            Assert.Equal("Pole Aktivita je povinné\nPole Oblast je povinné\nNelze vložit prezenci nulové délky", dialog.ErrorMessage.Replace(Environment.NewLine, "\n"));
            dialog.Activity = work;
            dialog.Area = office;
            dialog.OtherEnd = At(9);
            Assert.True(dialog.CanConfirm);
            // An unset start makes the dialog unconfirmable even when everything else is valid.
            dialog.PresenceBegining = ValueType.UnsetValue;
            Assert.False(dialog.CanConfirm);

            var other = t.Person();
            // The right to edit his own presence doesn't reach a person he has no relation to.
            Assert.False(new Dialog(p.personid, other.personid, At(8)).CanEdit);
        }

        [Fact]
        public void AClubPassEntersAndLeavesAnActivity()
        {
            using var t = new TestData();
            // The helper's work activity serves as the club here, and the manager acts as teacher.
            var (child, teacher, d, club, office) = People(t);
            t.Ctx.setpresence(teacher.personid, child.personid, null, null, club.activityid, At(12), null, (short)WorkTimeChangeType.CreateNew, "oběd");
            // Entering with an activity and a note at 12:00, then calling with no activity at
            // 15:00, yields one 12–15 presence that carries the note.
            t.Ctx.setpresence(teacher.personid, child.personid, null, null, null, At(15), null, (short)WorkTimeChangeType.CreateNew, null);
            var pass = Presences(child.personid).Single();
            Assert.Equal((At(12), At(15), "oběd", club.activityid), (pass.RoundedInterval.From, pass.RoundedInterval.To, pass.Note, pass.Activity.activityid));
        }
    }
}
