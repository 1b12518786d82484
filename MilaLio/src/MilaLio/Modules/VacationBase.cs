using CSBeHereEFModel;
using Lantavex.Base;
using MilaLio.Const;

namespace MilaLio.Modules
{
    /// <summary>
    /// A block presence (vacation) being added or edited: its person, duty, activity, days and
    /// half day. ShowEditDialog and ShowAddDialog check the rights, show the dialog and apply the
    /// values to the vacation in the context; the caller saves it.
    /// </summary>
    public abstract class VacationBase : VMBase
    {
        protected CsbehereDbContext _ctx;
        protected bool _isOverlapping;
        protected person editedPerson;
        protected vacation originalVacation;
        protected VacationType vtype;
        /// <summary>The part of the first and of the last day taken: 0/1 whole days, 0/0.5 first half, 0.5/1 second half.</summary>
        protected decimal timefrom;
        protected decimal timeto;
        private string _note;

        public int? LoggedPersonId { get; set; }
        public string ErrorMessage { get; protected set; }
        public IEnumerable<activity> Activities { get; private set; }
        public activity Activity { get; set; }
        public IEnumerable<personduty> PersonDuties { get; private set; }
        public personduty PersonDuty { get; set; }
        public DayPart? Fraction { get; private set; }
        public DateTime DateFrom { get; private set; }
        public DateTime DateTo { get; private set; }
        public string Note => _note;

        /// <summary>Opens an existing block.</summary>
        protected VacationBase(vacation vacation, CsbehereDbContext ctx)
        {
            _ctx = ctx;
            originalVacation = vacation;
            editedPerson = vacation.personduty.person;
            SetDays(vacation.datefrom, vacation.dateto, vacation.timefrom == 0.5M ? DayPart.SecondHalf : vacation.timeto == 0.5M ? DayPart.FirstHalf : (DayPart?)null);
            LoadLists(vacation.persondutyid, vacation.activityid);
            _note = vacation.note;
        }

        /// <summary>Starts a new block of the person on dayfrom (to dayto).</summary>
        protected VacationBase(CsbehereDbContext ctx, person person, DateTime dayfrom, DateTime? dayto)
        {
            _ctx = ctx;
            editedPerson = person;
            SetDays(dayfrom, dayto ?? dayfrom, null);
            LoadLists(null, null);
        }

        /// <summary>Rebuilds the block from the posted values; a half day takes only dateFrom.</summary>
        protected VacationBase(CsbehereDbContext ctx, int? loggedPersonId, person editedPerson, vacation originalVacation, VacationType? vtype, DateTime? dateTo, DateTime? dateFrom,
            DayPart? fraction, int? duty, int? activity, string note)
        {
            _ctx = ctx;
            LoggedPersonId = loggedPersonId;
            this.editedPerson = editedPerson;
            this.originalVacation = originalVacation;
            this.vtype = vtype.GetValueOrDefault();
            DateTime from = dateFrom ?? DateTime.Today;
            SetDays(from, fraction != null ? from : dateTo ?? from, fraction);
            LoadLists(duty, activity);
            _note = note;
            _isOverlapping = ctx.vacations.Where(v => v.personduty.personid == editedPerson.personid && v.vacationid != (originalVacation == null ? 0 : originalVacation.vacationid)).ToList()
                .Any(v => Overlap(v.datefrom, v.dateto, v.timefrom, v.timeto, DateFrom, DateTo, timefrom, timeto));
        }

        /// <summary>Two blocks overlap when their days with the parts of their first and last days overlap.</summary>
        public static bool Overlap(DateTime from1, DateTime to1, decimal timefrom1, decimal timeto1, DateTime from2, DateTime to2, decimal timefrom2, decimal timeto2)
            => from1.Date.AddDays((double)timefrom1) < to2.Date.AddDays((double)timeto2) && from2.Date.AddDays((double)timefrom2) < to1.Date.AddDays((double)timeto1);

        private void SetDays(DateTime from, DateTime to, DayPart? fraction)
        {
            DateFrom = from.Date;
            DateTo = to.Date;
            Fraction = fraction;
            timefrom = fraction == DayPart.SecondHalf ? 0.5M : 0;
            timeto = fraction == DayPart.FirstHalf ? 0.5M : 1;
        }

        /// <summary>The block activities (not pass presence) and the duties of the person valid on DateFrom.</summary>
        private void LoadLists(int? duty, int? activity)
        {
            Activities = _ctx.activities.Where(a => !a.passpresence).OrderBy(a => a.normalordering).ToList();
            Activity = Activities.SingleOrDefault(a => a.activityid == activity);
            PersonDuties = _ctx.personduties.Where(pd => pd.personid == editedPerson.personid
                && (pd.fromdate <= DateFrom && (pd.todate == null || pd.todate >= DateFrom) || pd.persondutyid == duty)).ToList();
            PersonDuty = PersonDuties.SingleOrDefault(pd => pd.persondutyid == duty) ?? (PersonDuties.Count() == 1 ? PersonDuties.Single() : null);
        }

        protected abstract bool EnsureRightsOK();

        protected abstract bool ShowDialog();

        public bool ShowEditDialog()
        {
            if (!EnsureRightsOK() || !ShowDialog())
                return false;
            Apply(originalVacation);
            return true;
        }

        public bool ShowAddDialog(out vacation result)
        {
            result = null;
            originalVacation = new vacation();
            if (!EnsureRightsOK() || !ShowDialog())
                return false;
            Apply(originalVacation);
            _ctx.vacations.Add(originalVacation);
            result = originalVacation;
            return true;
        }

        private void Apply(vacation v)
        {
            v.personduty = PersonDuty;
            v.activity = Activity;
            v.datefrom = DateFrom;
            v.dateto = DateTo;
            v.timefrom = timefrom;
            v.timeto = timeto;
            v.note = _note;
        }
    }
}
