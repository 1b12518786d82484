/*
 * Drives the vacation dialog model through adding, editing, removing and authorizing block
 * vacations against the database. People sets up a person, a manager linked to them by a manager
 * relation, a leave activity that doesn't pass presence, and a duty starting a month before the
 * fixed Monday. Save repeats the dialog's own sequence and returns the model, so each test can
 * read its error message and its day and hour counts.
 */
using CSBeHereEFModel;
using CSBeHereWEB.Models.Attendance;
using MilaLio;
using MilaLio.Const;
using Xunit;

namespace Tests
{
    public class VacationTests
    {
        static readonly DateTime Monday = new DateTime(2026, 6, 1);

        static (person p, person manager, personduty d, activity leave) People(TestData t)
        {
            var p = t.Person();
            var manager = t.Person();
            t.Add(new relatedperson { masterpersonid = manager.personid, relatedpersonid = p.personid, relationtype = (short)CSEntity.RelationType.manager });
            var leave = t.Add(new activity { name = "Dovolená", passpresence = false, presencemode = PresenceMode.Working });
            return (p, manager, t.Duty(p, Monday.AddMonths(-1)), leave);
        }

        /// <summary>Saves the posted block as ShowVacationDialog does.</summary>
        static EditVacationDialogModel Save(CsbehereDbContext ctx, int? logged, person p, vacation original, DateTime from, DateTime to, DayPart? fraction, personduty d, activity act)
        {
            // Arguments follow the constructor's order, so the end date comes before the start
            // date; the note is fixed.
            var model = new EditVacationDialogModel(ctx, logged, p, original, VacationType.Block, to, from, fraction, d.persondutyid, act.activityid, "moře");
            // Saving happens only if the model can confirm and the add or edit dialog opens;
            // otherwise the returned model carries whatever ErrorMessage it set.
            if (model.CanConfirm && (original != null ? model.ShowEditDialog() : model.ShowAddDialog(out _)))
                model.SaveChangesAndCheckOverlap();
            return model;
        }

        [Fact]
        public void AManagerAddsEditsAndDeletesABlock()
        {
            using var t = new TestData();
            var (p, manager, d, leave) = People(t);

            using var dialogctx = new CsbehereDbContext();
            // The dialog is opened with a separate context and a person loaded from it, and it
            // must pick the person's only duty and have no vacation id.
            var opened = new EditVacationDialogModel(dialogctx, manager.personid, dialogctx.persons.Find(p.personid), VacationType.Block, Monday);
            Assert.True(opened.ShowAddDialog(out _));
            Assert.Equal(d.persondutyid, opened.PersonDuty.persondutyid);
            Assert.Null(opened.VacationId);

            // Seven calendar days from Monday are expected to count as 5 days and 40 hours, that
            // is 5 working days times the duty's 8 day hours.
            var added = Save(t.Ctx, manager.personid, p, null, Monday, Monday.AddDays(6), null, d, leave);
            Assert.True(string.IsNullOrEmpty(added.ErrorMessage), added.ErrorMessage);
            Assert.Equal((5.0, 40.0), (added.DayCount, added.HourCount));
            var v = t.Ctx.vacations.Single(x => x.persondutyid == d.persondutyid);
            Assert.Equal((Monday, Monday.AddDays(6), "moře"), (v.datefrom, v.dateto, v.note));

            var edit = new EditVacationDialogModel(v, manager.personid, t.Ctx);
            Assert.Equal(v.vacationid, edit.VacationId);
            // The edit shrinks the block to the second half of Tuesday: 0.5 day and 4 of 8 hours,
            // which the presence computer places from hour 4 to hour 8.
            Save(t.Ctx, manager.personid, p, v, Monday.AddDays(1), Monday.AddDays(1), DayPart.SecondHalf, d, leave);
            var half = new EditVacationDialogModel(t.Ctx.vacations.Single(x => x.vacationid == v.vacationid), manager.personid, t.Ctx);
            Assert.Equal((DayPart.SecondHalf, 0.5, 4.0), (half.Fraction.Value, half.DayCount, half.HourCount));
            var blocks = new PresenceComputer(t.Ctx, Monday, Monday.AddDays(7), new[] { p.personid }).FindHolidayPresence().Single().Presence;
            Assert.Equal(new[] { (Monday.AddDays(1).AddHours(4), Monday.AddDays(1).AddHours(8)) }, blocks.Select(b => (b.RoundedInterval.From, b.RoundedInterval.To)));

            t.Ctx.RemoveVacation(v, manager.personid);
            t.Ctx.SaveChanges();
            Assert.Empty(t.Ctx.vacations.Where(x => x.persondutyid == d.persondutyid));
        }

        [Fact]
        public void OverlapsRightsAndAuthorizationAreChecked()
        {
            using var t = new TestData();
            var (p, manager, d, leave) = People(t);
            Save(t.Ctx, p.personid, p, null, Monday, Monday, DayPart.FirstHalf, d, leave);
            var own = t.Ctx.vacations.Single(x => x.persondutyid == d.persondutyid);

            // Monday through Tuesday covers the saved half day, so this save is refused with the
            // collision message.
            Assert.Equal("V kolizi s jinou blokovou prezencí.", Save(t.Ctx, p.personid, p, null, Monday, Monday.AddDays(1), null, d, leave).ErrorMessage);
            // The second half of the same Monday touches the first half but doesn't overlap it.
            Assert.True(string.IsNullOrEmpty(Save(t.Ctx, p.personid, p, null, Monday, Monday, DayPart.SecondHalf, d, leave).ErrorMessage));
            Assert.True(p.VacationsOverlap(t.Ctx) == false);

            var stranger = t.Person();
            // A person with no manager relation to p gets the permission message.
            Assert.Equal(CSBeHereResources.Sentences.YouDoNotHavePermissionEditBlockActivities, Save(t.Ctx, stranger.personid, p, null, Monday.AddDays(2), Monday.AddDays(2), null, d, leave).ErrorMessage);

            // Linking the vacation to an authorization record locks it against editing by p, while
            // the manager can still open it for editing.
            own.presauthid = t.Add(new presauth { madeat = DateTime.Now }).presauthid;
            t.Ctx.SaveChanges();
            var locked = new EditVacationDialogModel(own, p.personid, t.Ctx);
            Assert.False(locked.ShowEditDialog());
            Assert.Equal(CSBeHereResources.Sentences.ThisBlockIsAuthorizedCannotEdit, locked.ErrorMessage);
            Assert.True(new EditVacationDialogModel(own, manager.personid, t.Ctx).ShowEditDialog());
        }
    }
}
