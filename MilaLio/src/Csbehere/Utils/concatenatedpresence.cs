/*
 * Merges a run of back-to-back presence records of one person into a single interval and answers
 * questions about its authorization, editing and type. A run starts from one record or a list and
 * grows through tryadd. tryadd throws for a record from another person, one that leaves a time
 * gap, or one whose start authentication differs from the run's last end authentication. The
 * state, type and id queries read the boundary authentications in order through
 * allauthentications. DivideByIntervals cuts the run into new instances that hold the same records
 * but carry their own bounds and possibly another activity.
 */
using Lantavex.Base;
using MilaLio.Data;
using MilaLio.PresenceXForms;
using MilaLio.Utils;
using CSBeHereEFModel;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Csbehere.Utils
{
    public class concatenatedpresence
    {
        /// <summary>
        /// Records of the run in time order. The first and last give the original bounds, and the
        /// first one's start authentication decides whether the run is editable.
        /// </summary>
        private readonly List<presence> subitems;
        public concatenatedpresence(presence p)
        {
            subitems = new List<presence>(1) { p };
            personid = p.personid;
            activity = p.activity;
            presencemode = p.presencemode;
            areaid = p.areaid;
            personduty = p.personduty;
            note = p.startauthentication?.note;
            from = p.from;
            to = p.to;
        }
        /// <summary>
        /// All records must share person, activity, mode, area and duty. At most one distinct note
        /// may appear among records that have a start authentication, or Single or SingleOrDefault
        /// throws.
        /// </summary>
        public concatenatedpresence(IEnumerable<presence> presences)
        {
            subitems = presences.ToList();
            personid = subitems.Select(si => si.personid).Distinct().Single();
            activity = subitems.Select(si => si.activity).Distinct().Single();
            presencemode = subitems.Select(p => p.presencemode).Distinct().Single();
            areaid = subitems.Select(si => si.areaid).Distinct().Single();
            personduty = subitems.Select(si => si.personduty).Distinct().Single();
            note = subitems.Where(s => s.startauthentication != null).Select(s => s.startauthentication.note).Distinct().SingleOrDefault();
            from = subitems.First().from;
            to = subitems.Last().to;
        }
        /// <summary>
        /// A broken chain throws, because only the next record of the same chain may be offered. A
        /// mismatch in merged values returns false, so the caller can start a new run. Example: a
        /// run ending at 12:00 takes a record starting at 12:00 that has the same activity id,
        /// area, duty and note, and then ends at that record's to.
        /// </summary>
        public bool tryadd(presence p)
        {
            if (personid != p.personid)
                throw new ArgumentException("trying to add presence with other person");
            if (subitems.Last().endauthentication != p.startauthentication)
                throw new ArgumentException("trying to add presence with wrong start authentication");
            if (to != p.from)
                throw new ArgumentException("trying to add presence with wrong start time");
            // Records without an activity never merge here.
            if (activity != null && p.activity != null && activity.activityid == p.activity.activityid && areaid == p.areaid && personduty?.persondutyid == p.personduty?.persondutyid && note == p.note)
            {
                if (presencemode != p.presencemode)
                    throw new System.InvalidOperationException("presencemode differs?!");
                subitems.Add(p);
                to = p.to;
                return true;
            }
            else
                return false;
        }
        /// <summary>
        /// Yields the first record's start authentication, then every record's end authentication,
        /// skipping nulls. tryadd requires each added start to equal the previous end, so each
        /// boundary appears once.
        /// </summary>
        private IEnumerable<authforpresence> allauthentications
        {
            get
            {
                var first = subitems.First();
                if (first.startauthentication != null)
                    yield return first.startauthentication;
                foreach (var next in subitems.Where(p => p.endauthentication != null))
                {
                    yield return next.endauthentication;
                }
            }
        }

        public PresenceMode presencemode { get; private set; }

        public DateTime? from { get; private set; }
        public DateTime? to { get; private set; }

        public int personid { get; private set; }
        public personduty personduty { get; private set; }
        public CSBeHereEFModel.activity activity { get; private set; }
        public int? areaid { get; private set; }

        /// <summary>
        /// With an activity every authentication counts. Without one, only those requested before
        /// enddateplus1 count.
        /// </summary>
        public bool HasWorkTimeChangesWithoutAuthorization(DateTime enddateplus1)
        {
            if (activity != null)//worktime interval
            {
                return allauthentications.SelectMany(a => a.WorktimeChangeIdsWithoutAuthorization()).Any();
            }
            else //standard presence - can have worktime changes inside
            {
                return allauthentications.Where(a => a.requesttime < enddateplus1).SelectMany(a => a.WorktimeChangeIdsWithoutAuthorization()).Any();
            }
        }

        public IEnumerable<int> presauthids => allauthentications.SelectMany(a => a.presauthids()).Distinct();

        public bool isauthorized
        {
            get
            {
                // True once any single boundary carries a presauthid.
                return allauthentications.Any(a => a.presauthid != null);
            }
        }

        public string note { get; private set; }

        public bool CanEditNote
        {
            get
            {
                return subitems.First().startauthentication != null;
            }
        }

        /// <summary>
        /// Read from the records, so an activity set by DivideByIntervals does not change it.
        /// </summary>
        internal CSBeHereEFModel.activity getoriginalactivity()
        {
            return subitems.Select(si => si.activity).Distinct().Single();
        }

        /// <summary>
        /// Unlike from, which DivideByIntervals may narrow, this comes from the first record.
        /// </summary>
        public DateTime? originalfrom
        {
            get
            {
                return subitems.First().from;
            }
        }

        public DateTime? originalto
        {
            get
            {
                return subitems.Last().to;
            }
        }

        /// <summary>
        /// Throws if no authentication created a worktime change, and again if all of those already
        /// have a presauthid. Otherwise it returns the created ids that still lack one.
        /// </summary>
        internal IEnumerable<int> GetWtcidsToReallyAuthorize()
        {
            if (!allauthentications.Where(a => a.createdwtcid != null).Select(a => a.createdwtcid.Value).Distinct().ToList().Any())
                throw new ApplicationException("presence is not an edited presence?!");
            var res = allauthentications.Where(a => a.createdwtcid != null && a.presauthid == null).Select(a => a.createdwtcid.Value).ToList();
            if (!res.Any())
                throw new System.InvalidOperationException("Already authorized!");
            return res;
        }

        public int? GetAuthenticationIdForDeleting()
        {
            return subitems.First().startauthentication?.authenticationid;
        }

        internal int? GetstartauthenticationidForEditing()
        {
            return subitems.First().startauthentication?.authenticationid;
        }

        public IEnumerable<int> GetinnerauthenticationidsForEditing()
        {
            // Inner boundaries are the start authentications of the records after the first, read
            // lazily.
            return subitems.Skip(1).Select(i => i.startauthentication.authenticationid);
        }

        public bool CanEditOrDelete()
        {
            return subitems.First().startauthentication != null;
        }

        /// <summary>
        /// NotEvaluated throws. Otherwise a single NotAuthorized outweighs any Authorized, and a
        /// run with neither, including one with no authentications, is NotAuthorizable.
        /// </summary>
        internal AuthState GetAuthorizationState()
        {
            if (allauthentications.Any(a => a.authstate == AuthorizationState.NotEvaluated))
                throw new Exception("authorization info not evaluated!");
            if (allauthentications.Any(a => a.authstate == AuthorizationState.NotAuthorized))
                return AuthState.NotAuthorized;
            else if (allauthentications.Any(a => a.authstate == AuthorizationState.Authorized))
                return AuthState.Authorized;
            return AuthState.NotAuthorizable;
        }

        /// <summary>
        /// A boundary without a device makes the run Edited, ahead of SW. Only when all boundaries
        /// have devices does an SW auth type make it SW.
        /// </summary>
        internal PresenceType GetPresenceType()
        {
            if (allauthentications.Any(a => a.authentdeviceid == null))
                return PresenceType.Edited;
            if (allauthentications.Any(a => a.authtype.IsSW()))
                return PresenceType.SW;
            else
                return PresenceType.HW;
        }

        internal AuthType? getlastauthtype()
        {
            // Last throws when the run has no boundary authentication.
            return allauthentications.Last().authtype;
        }

        internal IEnumerable<concatenatedpresence> DivideByIntervals(IEnumerable<shiftinstance> intervals, CSBeHereEFModel.activity intervalactivity, DateTime? maxpausetime)
        {
            // flatten receives the unchanged run, a copy with new bounds, and a copy with new
            // bounds and intervalactivity. Each copy gets its own list of the same records.
            return PresenceUtils.flatten(this.from, this.to, maxpausetime, intervals, () => this,
                (from, to) => new concatenatedpresence(subitems) { from = from, to = to },
                (_, sfrom, sto) => new concatenatedpresence(subitems) { from = sfrom, to = sto, activity = intervalactivity }).ToList();
        }
    }
}
