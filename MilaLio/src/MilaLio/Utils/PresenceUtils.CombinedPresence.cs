/*
 * Builds lists of presence entries, grouped per duty and person, from a PresenceComputer.
 * computecombinedpresence_all merges two sources into one sequence: the presences and pauses,
 * expanded day by day, and the block presences with their vacation data. Groups from the two
 * sources that share a duty and person id are concatenated. computecombinedpresence drops entries
 * whose span is not positive, then drops groups left empty. computeenrichedcombinedpresence pairs
 * duties of known persons with their presences, adds wage and reporting fields, and appends groups
 * that have no duty as total reporting.
 */
using Csbehere.Utils;
using CSBeHereEFModel;
using en = CSBeHereEFModel.person;
using en2 = Csbehere.Utils.onepresence;
using CSEntity;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Policy;

namespace MilaLio.Utils
{
    public static partial class PresenceUtils
    {


        public static IEnumerable<combinedpresences> computecombinedpresence_all(PresenceComputer pc)
        {
            // The scope carries pc so that expandbyday and generateonepresence can both read it.
            var scope = new PresenceComputerScope { pc = pc };
            // ToList runs the day expansion once; the lazy queries below read blocks1 again each
            // time they are enumerated.
            var blocks1 = (from p in pc.presencesandpauses
                           select scope.expandbyday(p)).ToList();

            // Flattens each person's day pieces into pairs of the whole piece set and one piece,
            // so generateonepresence sees both.
            var blocks2 = from personpieces in blocks1
                          from b in personpieces.pieces
                          select new persondaypiece<persondaypieces<person, IEnumerable<daypiece<personduty, DateTime?, DateTime?, activity, concatenatedpresence, DateTime?, DateTime?, string, int?>>>, daypiece<personduty, DateTime?, DateTime?, activity, concatenatedpresence, DateTime?, DateTime?, string, int?>>(personpieces, b);


            var lp = pc.blockpresences;

            // Ordering by person, duty and start before grouping keeps each group's entries in
            // start order; from and to are copied unchanged into the raw fields.
            var lpp1 = from bp in lp
                       orderby bp.bp.personid, bp.bp.persondutyid, bp.bp.datetimefrom
                       group new onepresence
                       {
                           @from = bp.bp.datetimefrom,
                           to = bp.bp.datetimeto,
                           rawfrom = bp.bp.datetimefrom,
                           rawto = bp.bp.datetimeto,
                           activity = bp.act,
                           vacationid = bp.vac?.vacationid,
                           note = bp.vac?.note,
                           authorizationmissing = new VacationScope { bp = bp }.isauthorizationmissing
                       } by new { bp.personduty, bp.bp.personid } into pg
                       select pg;

            // The key has the same member names as the key of lpp1, so the two sequences can be
            // concatenated and regrouped.
            var lpp2 = from p in blocks2
                       group generateonepresence(p, scope) by new { p.piece.personduty, p.personpieces.person.personid };


            // Groups from both sources with an equal key merge into one; within a merged group,
            // entries from lpp2 precede those from lpp1.
            var res = from rpi in lpp2.Concat(lpp1)
                      group rpi by rpi.Key into g
                      select new combinedpresences { personid = g.Key.personid, personduty = g.Key.personduty, presence = g.SelectMany(a => a) };
            // The result is lazy, so each enumeration recomputes everything.
            return res;
        }




        /// <summary>
        /// The raw combined presences, accounding also for various fine tunings.
        /// Compared to computecombinedpresence_all there are a few diiferences:
        /// eliminates empty transfers,
        /// joins different legs of the same transfer (the others are already joined).
        /// </summary>
        public static IEnumerable<combinedpresences> computecombinedpresence(PresenceComputer pc)
        {
            // ToList is needed so that the filtered sequence assigned to each item is kept on that
            // item.
            List<combinedpresences> l1 = computecombinedpresence_all(pc).ToList();
            // Transfer entries are kept only when their quarter-hour rounded span is positive.
            // TransferAtWorkID entries also need leg2is2_fromrtfstartordwork. Other entries only
            // need a positive raw span; an open span lasts until now.
            l1.ForEach(cp => cp.presence = cp.presence.Where(pi => (pi.activity.dotransfer && ((pi.activity.activityid != CSBeHereEFModel.Properties.Settings.Default.TransferAtWorkID) || pi.leg2is2_fromrtfstartordwork) && (pi.from < (pi.to ?? DateTime.Now))) ||
                                                                    (!pi.activity.dotransfer && (pi.rawfrom < (pi.rawto ?? DateTime.Now))))
                                   );
            // Removes groups whose entries were all filtered out.
            return l1.Where(cp => cp.presence.Any());

        }

        public static IEnumerable<enrichedcombinedpresence> computeenrichedcombinedpresence(PresenceComputer pc)
        {
            // Materialized because the list is joined against below and also reused for the
            // duty-less groups.
            var lpi = computecombinedpresence(pc).ToList();

            // GroupJoin with DefaultIfEmpty gives every duty at least one row, with a null ppi
            // when it has no presences. The where then keeps that row only if the duty overlaps
            // the range from startdate up to, but not including, enddateplus1. For example, a duty
            // starting exactly on enddateplus1 with no presences is dropped.
            var otherenrichedpis = from a in (from p in pc.persons.Values
                                              from pd in p.personduties
                                              select new { p, pd }).GroupJoin(lpi, a => (int?)a.pd.persondutyid, ppi => ppi.personduty?.persondutyid, (a, ippi) => new { a, ippi = ippi.DefaultIfEmpty() })
                                   from ppi in a.ippi
                                   where (a.a.pd.fromdate < pc.enddateplus1 && (a.a.pd.todate == null || a.a.pd.todate >= pc.startdate)) || ppi != null
                                   select new enrichedcombinedpresence
                                   {
                                       persondutyid = a.a.pd.persondutyid,
                                       person = a.a.p,
                                       reportingtype = a.a.pd.reportingtype,
                                       dayhours = a.a.pd.dayhours,
                                       hourlywage = a.a.pd.hourlywage,
                                       fixedwage = a.a.pd.fixedwage,
                                       presence = ppi != null ? ppi.presence : Array.Empty<onepresence>(),
                                       mealticketsafterhours = a.a.pd.mealticketafterhours
                                   };

            // Groups without a duty never match the join above, because their key is null, so they
            // are added here.
            var enrichedpisfor_nopersonduty = from ppi in lpi where ppi.personduty == null select new enrichedcombinedpresence { persondutyid = null, person = pc.persons[ppi.personid], reportingtype = ReportingType.total, dayhours = null, hourlywage = null, fixedwage = null, presence = ppi.presence, mealticketsafterhours = null };

            var c = otherenrichedpis.Concat(enrichedpisfor_nopersonduty);

            return c;
        }







    }
}
