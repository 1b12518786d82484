/*
 * Adapts the attendance-edit state held in EditPresenceDialogAbs to a web form. Its properties
 * turn the base's available areas, activities and person duties into dropdown items with the
 * current choice marked, and format times for datetime-local inputs and for display. One
 * constructor opens an existing concatenated presence and keeps a base64 identifier. The other
 * starts a new presence for a person at the earlier of now and a parsed initial time. SetNewValues
 * then writes posted form values into the base state, changing only what was supplied.
 */
using CSBeHereEFModel;
using Csbehere.Utils;
using Lantavex.Base;
using CSBeHereWEB.Extensions;
using CSBeHereResources;
using MilaLio.Modules;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;

namespace CSBeHereWEB.Models.Attendance
{
    public class EditPresenceDialogModel : EditPresenceDialogAbs
    {
        /// <summary>
        /// Selection compares ids, so the current area is still marked when the base holds a stub
        /// entity created by SetNewValues that carries only an id.
        /// </summary>
        public List<SelectListItem> AvailableAreasSelect => base.AvailableAreas.ToList().ConvertAll(a => new SelectListItem
        {
            Text = a.name,
            Value = a.areaid.ToString(),
            Selected = base.Area?.areaid == a.areaid
        });

        public List<SelectListItem> AvialableActivitiesSelect => base.AvialableActivities.ToList().ConvertAll(a => new SelectListItem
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
        /// The pattern gives minute precision with a literal T separator, the value format read by
        /// HTML datetime-local inputs.
        /// </summary>
        public string OtherEndForm => base.OtherEnd.ToString("yyyy-MM-ddTHH:mm");

        public string OtherBeginningForm => base.OtherBeginning.ToString("yyyy-MM-ddTHH:mm");

        /// <summary>
        /// Upper limit for the beginning picker: the current server-local time, to the minute.
        /// </summary>
        public string OtherBeginningMax => DateTime.Now.ToString("yyyy-MM-ddTHH:mm");

        /// <summary>
        /// Returns an empty string when there is no previous authentication; otherwise its request
        /// time with seconds.
        /// </summary>
        public string TimeAvailableFromString
        {
            get
            {
                if (base.PreviousAuthentication != null)
                {
                    return base.PreviousAuthentication.requesttime.ToString("dd. MM. yyyy HH:mm:ss");
                }

                return "";
            }
        }

        public string TimeAvailableToString
        {
            get
            {
                if (base.NextAuthentication != null)
                {
                    return base.NextAuthentication.requesttime.ToString("dd. MM. yyyy HH:mm:ss");
                }

                return "";
            }
        }

        public string Base64Identifier { get; }

        public int PresenceUserID { get; set; }

        public string InitTime { get; }

        /// <summary>
        /// A null argument keeps the base's current value. The two person ids and RoundOtherTimes
        /// are set unconditionally, with RoundOtherTimes set before any time is assigned.
        /// </summary>
        public void SetNewValues(int loggedpersonid, int personid, int? persondutyid, int? areaid, int? activityid, MilaLio.Modules.ValueType? presenceBegining, DateTime? from, MilaLio.Modules.ValueType? presenceEnd, DateTime? to, string note)
        {
            base.RoundOtherTimes = true;
            _loggedpersonid = loggedpersonid;
            _personid = personid;
            if (persondutyid.HasValue)
            {
                // Single throws if the posted id matches none, or more than one, of the base's
                // PersonDuties.
                base.PersonDuty = base.PersonDuties.Single(pd => pd.persondutyid == persondutyid.Value);
            }

            if (areaid.HasValue)
            {
                // A missing area or activity is replaced by a new entity holding only the id; an
                // existing one has its id overwritten in place.
                if (base.Area == null)
                {
                    base.Area = new area();
                }

                base.Area.areaid = areaid.Value;
            }

            if (activityid.HasValue)
            {
                if (base.Activity == null)
                {
                    base.Activity = new activity();
                }

                base.Activity.activityid = activityid.Value;
            }

            if (presenceBegining.HasValue)
            {
                base.PresenceBegining = presenceBegining.Value;
            }

            if (from.HasValue)
            {
                base.OtherBeginning = from.Value;
            }

            if (presenceEnd.HasValue)
            {
                base.PresenceEnd = presenceEnd.Value;
            }

            if (to.HasValue)
            {
                base.OtherEnd = to.Value;
            }

            // The note is assigned only when the dialog is not compact, and then even a null note
            // replaces the previous one.
            if (!base.IsCompact)
            {
                base.Note = note;
            }
        }

        public EditPresenceDialogModel(string base64identifier, int? loggedPersonId, concatenatedpresence personPresence, bool fillEnd)
            : base(loggedPersonId, personPresence, fillEnd)
        {
            Base64Identifier = base64identifier;
        }

        /// <summary>
        /// When initTime does not parse, ToDateTime yields null and now is used. A future initTime
        /// is clamped to now by Min; for example, an initTime one hour ahead starts the presence at
        /// the current time.
        /// </summary>
        public EditPresenceDialogModel(int loggedpersonId, int personId, string initTime)
            : base(loggedpersonId, personId, GenericMinMax.Min(DateTime.Now, initTime.ToDateTime() ?? DateTime.Now))
        {
            InitTime = initTime;
        }
    }
}
