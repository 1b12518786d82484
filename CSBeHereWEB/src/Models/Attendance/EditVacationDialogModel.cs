/*
 * Presents a block-absence edit dialog over state kept in VacationBase. It offers dropdown lists
 * for activities, duties and half-day fractions, date strings for form inputs, and day and hour
 * lengths that are computed lazily and then cached. The three constructors cover an existing
 * vacation, a new one starting on given days, and one rebuilt from posted values. CanConfirm
 * collects validation messages into ErrorMessage. SaveChangesAndCheckOverlap writes inside a
 * transaction and commits only if the person's vacations do not overlap.
 */
using CSBeHereEFModel;
using Lantavex.Entity;
using CSBeHereResources;
using MilaLio.Const;
using MilaLio.Data;
using MilaLio.Modules;
using MilaLio.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;

namespace CSBeHereWEB.Models.Attendance
{
    public class EditVacationDialogModel : VacationBase
    {
        /// <summary>
        /// Cached lengths, null until ComputeTime fills both of them together.
        /// </summary>
        private double? dayCount;

        private double? hourCount;

        public bool DialogShowen { get; set; }

        /// <summary>
        /// The first read triggers ComputeTime. Later reads return the cached value even after the
        /// dates or duty change, until ComputeTime is called again.
        /// </summary>
        public double DayCount
        {
            get
            {
                if (!dayCount.HasValue)
                {
                    ComputeTime();
                }

                return dayCount.Value;
            }
        }

        public double HourCount
        {
            get
            {
                if (!hourCount.HasValue)
                {
                    ComputeTime();
                }

                return hourCount.Value;
            }
        }

        public VacationType Vtype => vtype;

        public int? VacationPersonId => editedPerson?.personid;

        public List<SelectListItem> AvialableActivitiesSelect => base.Activities.ToList().ConvertAll(a => new SelectListItem
        {
            Text = a.name,
            Value = a.activityid.ToString(),
            Selected = base.Activity?.activityid == a.activityid
        });

        public List<SelectListItem> PersonDutiesSelect => (from a in base.PersonDuties
                                                           select new SelectListItem
                                                           {
                                                               Text = a.name,
                                                               Value = a.persondutyid.ToString(),
                                                               Selected = base.PersonDuty?.persondutyid == a.persondutyid
                                                           }).ToList();

        /// <summary>
        /// Only the two half-day options are offered. Each Value is the enum name, for example
        /// "FirstHalf", and the option equal to Fraction is marked selected.
        /// </summary>
        public List<SelectListItem> FractionList
        {
            get
            {
                List<SelectListItem> list = new List<SelectListItem>();
                list.Add(new SelectListItem
                {
                    Text = generally.FirstHalf,
                    Value = DayPart.FirstHalf.ToString(),
                    Selected = (base.Fraction == DayPart.FirstHalf)
                });
                list.Add(new SelectListItem
                {
                    Text = generally.SecondHalf,
                    Value = DayPart.SecondHalf.ToString(),
                    Selected = (base.Fraction == DayPart.SecondHalf)
                });
                return list;
            }
        }

        public string DateFromForm => base.DateFrom.ToString("yyyy-MM-dd");

        public string DateToForm => base.DateTo.ToString("yyyy-MM-dd");

        /// <summary>
        /// With no original vacation, the test compares null with 0, which is true, so null is
        /// returned. A vacation whose id is still 0 also gives null; any other vacation gives its
        /// id.
        /// </summary>
        public int? VacationId
        {
            get
            {
                if (originalVacation?.vacationid != 0)
                {
                    return originalVacation?.vacationid;
                }

                return null;
            }
        }

        /// <summary>
        /// Reading this has a side effect: ErrorMessage is rewritten with every failed rule (date
        /// order, activity, duty, overlap), joined by newlines. An empty message means every check
        /// passed. For example, a missing activity and a missing duty give a two-line message and
        /// false.
        /// </summary>
        public bool CanConfirm
        {
            get
            {
                List<string> list = new List<string>();
                if (base.DateFrom > base.DateTo)
                {
                    list.Add("Prezence má čas ukončení před časem zahájení.");
                }

                if (base.Activity == null)
                {
                    list.Add("Pole Aktivita je povinné.");
                }

                if (base.PersonDuty == null)
                {
                    list.Add("Pole Úvazek je povinné.");
                }

                if (_isOverlapping)
                {
                    list.Add("V kolizi s jinou blokovou prezencí.");
                }

                base.ErrorMessage = string.Join("\n", list);
                return base.ErrorMessage == string.Empty;
            }
        }

        public EditVacationDialogModel(vacation vacation, int loggedPersonId, CsbehereDbContext ctx)
            : base(vacation, ctx)
        {
            base.LoggedPersonId = loggedPersonId;
            DialogShowen = true;
        }

        /// <summary>
        /// Only this constructor stores vtype. dayto may be omitted and is then passed to the base
        /// as null.
        /// </summary>
        public EditVacationDialogModel(CsbehereDbContext ctx, int? loggedPersonId, person person, VacationType vtype, DateTime dayfrom, DateTime? dayto = null)
            : base(ctx, person, dayfrom, dayto)
        {
            base.LoggedPersonId = loggedPersonId;
            this.vtype = vtype;
            DialogShowen = true;
        }

        public EditVacationDialogModel(CsbehereDbContext ctx, int? loggedPersonId, person editedPerson, vacation originalVacation, VacationType? vtype, DateTime? dateTo, DateTime? dateFrom, DayPart? fraction, int? duty, int? activity, string note)
            : base(ctx, loggedPersonId, editedPerson, originalVacation, vtype, dateTo, dateFrom, fraction, duty, activity, note)
        {
            base.LoggedPersonId = loggedPersonId;
            DialogShowen = true;
        }

        /// <summary>
        /// Both lengths come from context functions given the duty, the date range and
        /// timefrom/timeto. PersonDuty must be set before this is called.
        /// </summary>
        public void ComputeTime()
        {
            dayCount = _ctx.vacationlength_days(base.PersonDuty.persondutyid, base.DateFrom, base.DateTo, timefrom, timeto);
            hourCount = _ctx.vacationlength_hours(base.PersonDuty.persondutyid, base.DateFrom, base.DateTo, timefrom, timeto);
        }

        /// <summary>
        /// A user without vacation-change rights is refused for another person's block. For their
        /// own block, they are refused only if it has an authorization (presauthid set). Each
        /// refusal stores its reason in ErrorMessage.
        /// </summary>
        protected override bool EnsureRightsOK()
        {
            if (!editedPerson.HaveRightForVacationChanges(_ctx, base.LoggedPersonId))
            {
                if (base.LoggedPersonId != editedPerson.personid)
                {
                    base.ErrorMessage = Sentences.YouDoNotHavePermissionEditBlockActivities;
                    return false;
                }

                // This branch reads originalVacation, so it requires the dialog to have one.
                if (originalVacation.presauthid.HasValue)
                {
                    base.ErrorMessage = Sentences.ThisBlockIsAuthorizedCannotEdit;
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// The save runs inside the transaction so the overlap check sees the new rows. On overlap,
        /// the using block ends without Commit, leaving the transaction uncommitted, and an error
        /// message is set.
        /// </summary>
        public bool SaveChangesAndCheckOverlap()
        {
            using (TransactionForNotifications transactionForNotifications = _ctx.BeginTransaction())
            {
                _ctx.SaveChanges();
                if (!editedPerson.VacationsOverlap(_ctx))
                {
                    transactionForNotifications.Commit();
                    return true;
                }
            }

            base.ErrorMessage = Sentences.ErrorSavingHolidayChanges;
            return false;
        }

        /// <summary>
        /// Every constructor sets DialogShowen to true, so the dialog shows unless a caller clears
        /// it.
        /// </summary>
        protected override bool ShowDialog()
        {
            return DialogShowen;
        }
    }
}
