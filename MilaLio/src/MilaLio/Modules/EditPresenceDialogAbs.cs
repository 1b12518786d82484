/*
 * Backs a dialog that creates or edits a person's presence, exposing bindable properties and a
 * validation state before it passes the result to a database procedure. Each constructor records
 * the person and the kind of change, then calls initContextData, which loads the neighbouring
 * authentications, the allowed areas and activities and the person's duties. Only after that are
 * the custom times and the start and end modes set. The setters of Area, Activity, the two modes
 * and a Custom time that is in use refresh CanConfirm and ErrorMessage, and both of these re-run
 * GetErrors. Save turns the chosen modes into the nullable arguments of editpresence.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Lantavex.Base;
using MilaLio.Data;
using Csbehere.Utils;
using CSBeHereEFModel;
using System.Diagnostics;

namespace MilaLio.Modules {
    public abstract class EditPresenceDialogAbs : VMBase {
        protected DateTime _otherBeginning;
        protected DateTime _otherEnd;
        private IEnumerable<activity> _activities;
        private IEnumerable<area> _areas;
        private IEnumerable<personduty> _personduties;
        protected area _area;
        protected activity _activity;
        protected int? _loggedpersonid;
        protected int _personid;
        /// <summary>
        /// These three are fixed by the constructor and passed unchanged to editpresence; for a new
        /// presence they are CreateNew, null and an empty string.
        /// </summary>
        private readonly WorkTimeChangeType _wtctype;
        private readonly int? _originalstartauthid;
        private readonly string _innerauthenticationids;
        protected ValueType _presenceBegining;
        protected ValueType _presenceEnd;
        protected string _note;
        /// <summary>
        /// Subtracts only the millisecond component, so 10:15:30.750 becomes 10:15:30.000.
        /// </summary>
        private static DateTime DeleteMilliseconds(DateTime d) {
            return d.AddMilliseconds(-d.Millisecond);
        }
        /// <summary>
        /// When true, the two custom-time setters store values with milliseconds removed; only
        /// those setters read it.
        /// </summary>
        protected bool RoundOtherTimes { private get; set; }
        public DateTime OtherBeginning {
            get {
                return _otherBeginning;
            }
            set {
                // Errors are refreshed only when the value actually changed and the beginning is
                // in Custom mode, because only then does OtherBeginning take part in LengthOK.
                if (SetProperty(ref _otherBeginning, RoundOtherTimes ? DeleteMilliseconds(value) : value)
                        && this.PresenceBegining == ValueType.Custom)
                    this.NotifyErrorsChanged();
            }
        }
        public DateTime OtherEnd {
            get {
                return _otherEnd;
            }
            set {
                // Same rule as OtherBeginning, tied to PresenceEnd being Custom.
                if (SetProperty(ref _otherEnd, RoundOtherTimes ? DeleteMilliseconds(value) : value) 
                        && this.PresenceEnd == ValueType.Custom)
                    this.NotifyErrorsChanged();
            }
        }
        public IEnumerable<activity> AvialableActivities {
            get {
                return _activities;
            }
            private set {
                SetProperty(ref _activities, value);
            }
        }
        public IEnumerable<area> AvailableAreas {
            get {
                return _areas;
            }
            private set {
                SetProperty(ref _areas, value);
            }
        }
        public IEnumerable<personduty> PersonDuties {
            get {
                return _personduties;
            }
            set {
                SetProperty(ref _personduties, value);
            }
        }
        /// <summary>
        /// Set by initContextData without change notification; it may stay null, and Save then
        /// passes a null duty id.
        /// </summary>
        public personduty PersonDuty { get; set; }
        public area Area {
            get {
                return _area;
            }
            set {
                if (SetProperty(ref _area, value))
                    NotifyErrorsChanged();
            }
        }
        /// <summary>
        /// False when either list is empty. That happens when the person has no rights, or when the
        /// presence's original area or activity is not in the loaded list.
        /// </summary>
        public bool CanEdit {
            get {
                return AvailableAreas.Any() && AvialableActivities.Any();
            }
        }
        public activity Activity {
            get {
                return _activity;
            }
            set {
                if (SetProperty(ref _activity, value))
                    NotifyErrorsChanged();
            }
        }
        public ValueType PresenceBegining {
            get {
                return _presenceBegining;
            }
            set {
                if (SetProperty(ref _presenceBegining, value))
                    NotifyErrorsChanged();
            }
        }
        public ValueType PresenceEnd {
            get {
                return _presenceEnd;
            }
            set {
                if (SetProperty(ref _presenceEnd, value))
                    NotifyErrorsChanged();
            }
        }
        public string Note {
            get {
                return _note;
            }
            set {
                SetProperty(ref _note, value);
            }
        }
        public bool CanEditNote { get; }
        public effauthentication PreviousAuthentication { get; private set; }
        public effauthentication NextAuthentication { get; private set; }
        public bool IsCompact { get; }
        /// <summary>
        /// Yields each current problem lazily; CanConfirm stops at the first one, while
        /// ErrorMessage joins them all, one per line.
        /// </summary>
        private IEnumerable<string> GetErrors() {
            if (!CanEdit) yield return "Není k dispozici žádná vhodná aktivia nebo oblast";
            if (Activity == null) yield return "Pole Aktivita je povinné";
            if (Area == null) yield return "Pole Oblast je povinné";
            if (!LengthOK()) yield return "Nelze vložit prezenci nulové délky";
        }
        /// <summary>
        /// Raises only the two derived properties; each setter has already raised its own property
        /// through SetProperty.
        /// </summary>
        protected void NotifyErrorsChanged() {
            RaisePropertyChanged(nameof(CanConfirm));
            RaisePropertyChanged(nameof(ErrorMessage));
        }
        public string ErrorMessage {
            get { return string.Join(Environment.NewLine, GetErrors()); }
        }
        public bool CanConfirm {
            get { return !GetErrors().Any(); }
        }
        /// <summary>
        /// Each side is sent as exactly one of three things: an authentication id for Nearest, a
        /// now flag for Now, or a time for Custom. An UnsetValue end sends null, false and null.
        /// </summary>
        public void Save() {
            if (Area == null) throw new InvalidOperationException("Saving without area");
            if (Activity == null) throw new InvalidOperationException("Saving without activity");

            int? nearestauthbeforeid = (_presenceBegining != ValueType.Nearest ? (int?)null : PreviousAuthentication.authenticationid);
            bool now = (_presenceBegining == ValueType.Now);
            DateTime? otherBeginning = (_presenceBegining != ValueType.Custom ? (DateTime?)null : OtherBeginning);

            int? nearestauthafterid = (_presenceEnd != ValueType.Nearest ? (int?)null : NextAuthentication.authenticationid);
            bool closingnow = (_presenceEnd == ValueType.Now);
            DateTime? otherEnd = (_presenceEnd != ValueType.Custom ? (DateTime?)null : OtherEnd);

            // Opens a new context for each save. An exception recognised by
            // IsExceptionAlreadyAuthorizedException is rethrown as
            // PresenceAlreadyAuthorizedException with the original as the inner exception; other
            // exceptions propagate unchanged.
            using (var dbcontext = new CsbehereDbContext()) {
                try {
                    dbcontext.editpresence(_loggedpersonid, _personid, PersonDuty?.persondutyid, Area.areaid, Activity.activityid, nearestauthbeforeid, now, otherBeginning, nearestauthafterid, closingnow, otherEnd, (short)_wtctype, _originalstartauthid, _innerauthenticationids, _note);
                } catch (Exception ex) when (PresenceAlreadyAuthorizedException.IsExceptionAlreadyAuthorizedException(ex)) {
                    throw new PresenceAlreadyAuthorizedException(ex.Message, ex);
                }
            }
        }
        /// <summary>
        /// Prepares the editing of an existing presence: the original authentication ids come from
        /// the presence, the beginning is Custom at originalfrom, and the end depends on fillEnd.
        /// </summary>
        protected EditPresenceDialogAbs(int? loggedPersonId, concatenatedpresence personPresence, bool fillEnd) {
            _loggedpersonid = loggedPersonId;
            _personid = personPresence.personid;
            _originalstartauthid = personPresence.GetstartauthenticationidForEditing();
            _innerauthenticationids = string.Join(",", personPresence.GetinnerauthenticationidsForEditing());
            _wtctype = WorkTimeChangeType.ChangeExisting;
            Note = personPresence.note;
            // Construction fails for presences whose note cannot be edited.
            if (!personPresence.CanEditNote) throw new ApplicationException("presence without editable note?! wtf?");
            CanEditNote = true;

            // The presence's own original span is the search window. PreviousAuthentication is
            // therefore the last authentication before it, and NextAuthentication the first one
            // after it; an open presence is searched from the current time.
            initContextData(
                isauthorized: personPresence.isauthorized,
                areaid: personPresence.areaid,
                activityid: personPresence.getoriginalactivity()?.activityid,
                persondutyid: personPresence.personduty?.persondutyid,
                nearestauthbefore: personPresence.originalfrom.Value,
                nearestauthafter: personPresence.originalto ?? DateTime.Now);

            // originalfrom must have a value here, since .Value throws on null.
            OtherBeginning = personPresence.originalfrom.Value;
            OtherEnd = personPresence.originalto ?? DateTime.Now;
            PresenceBegining = ValueType.Custom;
            
            // With fillEnd, the presence must still be open and is closed at the moment of saving
            // in compact form. Otherwise an open presence keeps an unset end, and a closed one
            // gets a Custom end at OtherEnd.
            if (fillEnd) {
                if (personPresence.to != null) throw new InvalidOperationException("attempt to close already closed presence!");
                PresenceEnd = ValueType.Now;
                IsCompact = true;
            } else {
                if (personPresence.to == null)
                    PresenceEnd = ValueType.UnsetValue;
                else
                    PresenceEnd = ValueType.Custom;
            }
        }
        /// <summary>
        /// Prepares a new presence with no preselected area, activity or duty. Both neighbour
        /// searches use the same moment.
        /// </summary>
        protected EditPresenceDialogAbs(int? loggedPersonId, int personid, DateTime currentDateTime) {
            DateTime currentmom = DeleteMilliseconds(currentDateTime);
            // Checks that removing the milliseconds left zero milliseconds, because this moment
            // becomes both custom times.
            if (currentmom.Millisecond != 0) throw new Exception("creating time without milliseconds failed");
            _loggedpersonid = loggedPersonId;
            _personid = personid;
            _originalstartauthid = null;
            _innerauthenticationids = "";
            _wtctype = WorkTimeChangeType.CreateNew;
            Note = "";
            CanEditNote = true;
            initContextData(
                isauthorized: false,
                areaid: null, 
                activityid: null, 
                persondutyid: null, 
                nearestauthbefore: currentmom,
                nearestauthafter: currentmom);

            OtherBeginning = currentmom;
            OtherEnd = currentmom;

            // The beginning starts in Custom mode at the current moment; without a clock-in after
            // it the end is left unset, else it starts in Custom mode too.
            PresenceBegining = ValueType.Custom;
            PresenceEnd = NextAuthentication == null ? ValueType.UnsetValue : ValueType.Custom;
        }
        /// <summary>
        /// Called by both constructors before the custom times and modes are set, so the
        /// neighbouring authentications and available lists exist when validation first runs.
        /// </summary>
        protected void initContextData(bool isauthorized, int? areaid, int? activityid, int? persondutyid, DateTime nearestauthbefore, DateTime nearestauthafter) {
            using (var dbcontext = new CsbehereDbContext()) {
                // The strict < and > leave out authentications exactly at the boundary times.
                PreviousAuthentication = dbcontext.effauthentications.Where(pir => pir.personid == _personid && pir.requesttime < nearestauthbefore).OrderByDescending(pir => pir.requesttime).FirstOrDefault();
                NextAuthentication = dbcontext.effauthentications.Where(pir => pir.personid == _personid && pir.requesttime > nearestauthafter).OrderBy(pir => pir.requesttime).FirstOrDefault();

                // A person allowed to change another person's presence gets every area and every
                // pass-presence activity. Otherwise the logged person's own areas are offered only
                // when they edit their own unauthorized presence and have the right to edit their
                // own presence.
                bool chpopp = dbcontext.CanPersonChangePassPresenceOfOtherPerson(_loggedpersonid, _personid);
                if (chpopp) {
                    AvailableAreas = dbcontext.areas.ToList();
                } else if (!isauthorized && _personid == _loggedpersonid && dbcontext.persons.Find(_loggedpersonid).caneditownpresence) {
                    AvailableAreas = dbcontext.persons.Find(_loggedpersonid).allareas(dbcontext).ToList();
                } else {
                    AvailableAreas = Enumerable.Empty<area>();
                }
                if (!areaid.HasValue) {
                    Area = null;
                } else {
                    Area = AvailableAreas.SingleOrDefault(a => a.areaid == areaid);
                    // If the presence's area is not among the allowed ones, the list is emptied so
                    // that CanEdit turns false and the no-suitable-option error appears.
                    if (Area == null)
                        AvailableAreas = Enumerable.Empty<area>();
                }

                if (chpopp) {
                    AvialableActivities = dbcontext.activities.Where(a => a.passpresence == true).OrderBy(a => a.normalordering).ToList();
                } else {
                    // Activities come from the logged person's list, not the edited person's,
                    // filtered to pass-presence ones and sorted by normalordering.
                    AvialableActivities = (from paa in dbcontext.person_allactivities
                                           join a in dbcontext.activities on paa.activityid equals a.activityid
                                           where paa.personid == _loggedpersonid && a.passpresence == true
                                           orderby a.normalordering
                                           select a).ToList();
                }

                if (!activityid.HasValue) {
                    Activity = null;
                } else {
                    Activity = AvialableActivities.SingleOrDefault(a => a.activityid == activityid);
                    // Same emptying rule as for the area.
                    if (Activity == null) 
                        AvialableActivities = Enumerable.Empty<activity>();
                }

                // Takes the duties valid today for the person, plus the presence's own duty by id
                // even if it has expired, so the current choice stays selectable; && binds before
                // ||.
                PersonDuties = dbcontext.personduties
                                    .Where(pd => pd.personid == _personid
                                        && pd.fromdate <= DateTime.Today && (!pd.todate.HasValue || pd.todate >= DateTime.Today)
                                        || pd.persondutyid == persondutyid)
                                    .ToList();
                if (persondutyid.HasValue)
                    PersonDuty = PersonDuties.SingleOrDefault(pd => pd.persondutyid == persondutyid.Value);

                // With exactly one loaded duty and none chosen, that duty is preselected; for
                // example, a single duty valid today is picked for a new presence.
                if (PersonDuty == null && PersonDuties.Count() == 1) PersonDuty = PersonDuties.Single();
            }
        }
        /// <summary>
        /// With a Now beginning, the end must be unset. Otherwise an unset or Now end passes, and
        /// any other end must be strictly later than the start: Custom 8:00 to 8:00 fails, while
        /// 8:00 to 8:01 passes.
        /// </summary>
        private bool LengthOK() {
            DateTime s;
            switch (PresenceBegining) {
                case ValueType.Now:
                    return PresenceEnd == ValueType.UnsetValue;
                case ValueType.Nearest: {
                        s = PreviousAuthentication.requesttime;
                        break;
                    }
                case ValueType.Custom: {
                        s = OtherBeginning;
                        break;
                    }
                // A presence without a beginning cannot be saved.
                case ValueType.UnsetValue:
                    return false;
                default: throw new Exception("Neocekavana hodnota PresenceBeginning");
            }
            DateTime e;
            switch (PresenceEnd) {
                case ValueType.UnsetValue:
                case ValueType.Now: {
                        return true;
                    }
                case ValueType.Nearest: {
                        e = NextAuthentication.requesttime;
                        break;
                    }
                case ValueType.Custom: {
                        e = OtherEnd;
                        break;
                    }
                default: throw new Exception("Neocekavana hodnota PresenceEnd");
            }
            return e > s;
        }
    }
}
