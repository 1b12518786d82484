/*
 * Turns a person's rounded presences into dated day pieces and then into presence records for a
 * computation period. Each rounded presence and its sub-activity segments go through flatten and
 * then dividebyday. The results are filtered to the period held by the scope's PresenceComputer.
 * Small scope objects hold the period, the flags and the rules used when combining presences;
 * their fields must be set before their methods run.
 */
using CSBeHereEFModel;
using Lantavex.Base;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Z.EntityFramework.Plus;
using Microsoft.EntityFrameworkCore;
using Csbehere.Utils;

namespace MilaLio.Utils
{
	public static partial class PresenceUtils
	{
		/// <summary>
		/// The authorizationmissing delegate is deferred, so it reads scope.pc.enddateplus1 when it
		/// is invoked, not when the record is built.
		/// </summary>
		private static onepresence generateonepresence(persondaypiece<persondaypieces<person, IEnumerable<daypiece<personduty, DateTime?, DateTime?, activity, concatenatedpresence, DateTime?, DateTime?, string, int?>>>, daypiece<personduty, DateTime?, DateTime?, activity, concatenatedpresence, DateTime?, DateTime?, string, int?>> a, PresenceComputerScope scope)
		{
			return new onepresence()
			{
				from = a.piece.from,
				to = a.piece.to,
				activity = a.piece.activity,
				authorizationmissing = () => a.piece.basepresence.HasWorkTimeChangesWithoutAuthorization(scope.pc.enddateplus1),
				presauthids = a.piece.basepresence.presauthids,
				rawfrom = a.piece.rawfrom,
				rawto = a.piece.rawto,
				note=a.piece.note,
				areaid=a.piece.areaid
			};
		}

		private sealed partial class PresenceComputerScope
		{
			/// <summary>
			/// Supplies startdate and enddateplus1 to expandbyday and to the deferred authorization
			/// check, so it must be assigned before either runs.
			/// </summary>
			public PresenceComputer pc;

			/// <summary>
			/// flatten gets three factories: the whole presence (rounded bounds, raw bounds, note),
			/// a bare from/to pair used as both rounded and raw with no note, and a segment that
			/// takes its own activity and raw bounds. Open bounds fall back to pc.startdate and now
			/// for dividebyday, and rebuilt pieces keep their old bounds where the new one is null.
			/// A piece is kept if it starts within [startdate, enddateplus1) or ends within
			/// (startdate, enddateplus1]. With March as the period, 28 Feb 22:00 to 1 Mar 00:00 is
			/// dropped.
			/// </summary>
			internal persondaypieces<person, IEnumerable<daypiece<personduty, DateTime?, DateTime?, activity, concatenatedpresence, DateTime?, DateTime?, string, int?>>> expandbyday(ValueTuple<person, List<ValueTuple<roundedpresence, List<simplefromtoactivity>>>> ar) => new persondaypieces<person, IEnumerable<daypiece<personduty, DateTime?, DateTime?, activity, concatenatedpresence, DateTime?, DateTime?, string, int?>>>(ar.Item1, dividebyday(ar.Item2.SelectMany(r => flatten(r.Item1.roundedfrom, r.Item1.roundedto, default(DateTime?), r.Item2, () => new daypiece<personduty, DateTime?, DateTime?, activity, concatenatedpresence, DateTime?, DateTime?, string, int?>(r.Item1.personduty, r.Item1.roundedfrom, r.Item1.roundedto, r.Item1.activity, r.Item1.basepresence, r.Item1.from, r.Item1.to, r.Item1.basepresence.note, r.Item1.areaid), (from, to) => new daypiece<personduty, DateTime?, DateTime?, activity, concatenatedpresence, DateTime?, DateTime?, string, int?>(r.Item1.personduty, from, to, r.Item1.activity, r.Item1.basepresence, from, to, null, r.Item1.areaid), (sfta, sfrom, sto) => new daypiece<personduty, DateTime?, DateTime?, activity, concatenatedpresence, DateTime?, DateTime?, string, int?>(r.Item1.personduty, sfrom, sto, sfta.Activity, r.Item1.basepresence, sfta.From, sfta.To, null, r.Item1.areaid))), rp => true, rp => rp.from ?? pc.startdate, rp => rp.to ?? DateTime.Now, (rp, from, to) => new daypiece<personduty, DateTime?, DateTime?, activity, concatenatedpresence, DateTime?, DateTime?, string, int?>(
				rp.personduty,
				from ?? rp.from,
				to ?? rp.to,
				rp.activity,
				rp.basepresence,
				from ?? rp.rawfrom,
				to ?? rp.rawto,
				rp.note,
				rp.areaid)).Where(i => i.from.HasValue && i.from.Value >= pc.startdate && i.from.Value < pc.enddateplus1 || i.to.HasValue && i.to.Value > pc.startdate && i.to.Value <= pc.enddateplus1));
		}

		/// <summary>
		/// Tells whether a block presence's vacation lacks an authorization.
		/// </summary>
		private sealed class VacationScope
		{
			public blockpresence_etc bp;

			/// <summary>
			/// Gives false when there is no vacation at all.
			/// </summary>
			internal bool isauthorizationmissing() => bp.vac != null && bp.vac.presauth == null;
		}

		private sealed partial class CombineScope
		{
			/// <summary>
			/// Exclusive end of the period, the day after the last included day.
			/// </summary>
			public DateTime enddateplus1;
			public DateTime startdate;
			public List<int> dutyids;
			public bool isonewholemonth;
			public bool iswholemonths;
			public List<activity> fundedactivities;
			public bool evaluateauthorizations;
			public Func<onepresence, TimeSpan> presencelenght;
			public Func<onepresence, TimeSpan> workingTimelength;

			/// <summary>
			/// A duty counts if its dates overlap the period, with an open todate meaning no end,
			/// or if its id is in dutyids whatever its dates. dutyids must not be null.
			/// </summary>
			internal bool isdutyrelevant(personduty pd) => (pd.fromdate < enddateplus1 && (!pd.todate.HasValue || pd.todate.Value >= startdate)) || dutyids.Contains(pd.persondutyid);

			/// <summary>
			/// A null input gives zero. Only presences whose mode passes ToBeIncluded are summed,
			/// each measured against startdate.
			/// </summary>
			internal TimeSpan presencelength(combinedpresences cp) => cp == null ? TimeSpan.Zero : cp.presence.Where(op => op.activity.presencemode.ToBeIncluded()).Sum(op => op.getlength(startdate));

			/// <summary>
			/// Same as presencelength, but only worktime presences count.
			/// </summary>
			internal TimeSpan worktimelength(combinedpresences cp) => cp == null ? TimeSpan.Zero : cp.presence.Where(op => op.activity.presencemode == PresenceMode.worktime).Sum(op => op.getlength(startdate));

			/// <summary>
			/// SingleOrDefault throws if more than one saved sum falls in the period.
			/// </summary>
			internal persondutymonthworksum currentmonthworksum(personduty pd) => isonewholemonth ? pd.persondutymonthworksums.SingleOrDefault(pdmws => pdmws.month >= startdate && pdmws.month < enddateplus1) : null;

			/// <summary>
			/// With startdate on 1 March, this picks a sum whose month lies in February.
			/// </summary>
			internal persondutymonthworksum previousmonthworksum(personduty pd) => iswholemonths ? pd.persondutymonthworksums.SingleOrDefault(pdmws => pdmws.month >= startdate.AddMonths(-1) && pdmws.month < startdate) : null;

			/// <summary>
			/// Picks the month that starts at enddateplus1.
			/// </summary>
			internal persondutymonthworksum nextmonthworksum(personduty pd) => iswholemonths ? pd.persondutymonthworksums.SingleOrDefault(pdmws => pdmws.month >= enddateplus1 && pdmws.month < enddateplus1.AddMonths(1)) : null;

			/// <summary>
			/// Gives null rather than an empty sequence when the period is not one whole month, so
			/// callers must check for null.
			/// </summary>
			internal IEnumerable<persondutymonthactivitysum> currentmonthactivitysums(personduty pd) => isonewholemonth ? pd.persondutymonthactivitysums.Where(pdmas => pdmas.month >= startdate && pdmas.month < enddateplus1) : null;

			/// <summary>
			/// Gives null unless iswholemonths is set.
			/// </summary>
			internal IEnumerable<persondutymonthactivitysum> previousmonthactivitysums(personduty pd) => iswholemonths ? pd.persondutymonthactivitysums.Where(pdmas => pdmas.month >= startdate.AddMonths(-1) && pdmas.month < startdate) : null;

			/// <summary>
			/// Gives null unless iswholemonths is set.
			/// </summary>
			internal IEnumerable<persondutymonthactivitysum> nextmonthactivitysums(personduty pd) => iswholemonths ? pd.persondutymonthactivitysums.Where(pdmas => pdmas.month >= enddateplus1 && pdmas.month < enddateplus1.AddMonths(1)) : null;

			/// <summary>
			/// The latest saved sum of each activity before the period, however far back.
			/// </summary>
			internal Dictionary<activity, persondutymonthactivitysum> previousfoundactivitysums(personduty pd) => pd.persondutymonthactivitysums.Where(pdmas => pdmas.month < startdate).GroupBy(pdmas => pdmas.activity).ToDictionary(g => g.Key, g => g.OrderBy(pdmas => pdmas.month).Last());

			/// <summary>
			/// The earliest saved sum of each activity after the period.
			/// </summary>
			internal Dictionary<activity, persondutymonthactivitysum> nextfoundactivitysums(personduty pd) => pd.persondutymonthactivitysums.Where(pdmas => pdmas.month >= enddateplus1).GroupBy(pdmas => pdmas.activity).ToDictionary(g => g.Key, g => g.OrderBy(pdmas => pdmas.month).First());
		}
	}
}
