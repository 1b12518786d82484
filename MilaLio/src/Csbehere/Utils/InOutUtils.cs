/*
 * Holds the data shapes used when presence records are merged, rounded and reported, and computes
 * meal tickets over finished records. roundedpresence forwards its read-only values to a
 * concatenatedpresence and adds rounded bounds. onepresence is the computed record, keeping both
 * its final and its raw bounds. combinedpresences and enrichedcombinedpresence group such records
 * for one person. fillmealtickes writes mealtickets into each onepresence, so it has to run after
 * their from and to are set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CSBeHereEFModel;
using Csbehere.Utils;
using MilaLio.Data;
using Lantavex.Base;
using Microsoft.EntityFrameworkCore;
using MilaLio.PresenceXForms;
using MilaLio.Utils;

namespace Csbehere.Utils
{
    //some helper presence class that is used only internally
    //it is read-only, so settings values is erroronious
    //for algrigation the presences are flatten - repeating values are concatenated to one common present
    public class roundedpresence
    {
        public concatenatedpresence basepresence { get; set; }

        public DateTime? roundedfrom { get; set; }
        public DateTime? roundedto { get; set; }

        /// <summary>
        /// Each forwarded value reads basepresence on every access, so basepresence must be set
        /// before any of them is read; the rounded bounds are kept apart from these unrounded ones.
        /// </summary>
        public DateTime? from => basepresence.from;
        public DateTime? to => basepresence.to;
        public int personid => basepresence.personid;
        public personduty personduty => basepresence.personduty;
        public activity activity => basepresence.activity;
        public PresenceMode presencemode => basepresence.presencemode;
        public int? areaid => basepresence.areaid;
    }

    public class roundedpresenceandpauses
    {
        public roundedpresence rp { get; }
        public List<PositiveInterval> pauses { get; }
        
        public roundedpresenceandpauses(roundedpresence arp, List<PositiveInterval> apauses)
        {
            rp = arp;
            pauses = apauses;
        }
    }


    /// <summary>
    /// presence record after computing intervals, concatenation and rounding.
    /// it also holds raww values from filtered presence
    /// </summary>
    public class onepresence
    {
        public DateTime? from;
        public DateTime? to;
        public DateTime? rawfrom;
        public DateTime? rawto;
        public activity activity;
        public string name;
        public string description;
        public int? vacationid;
        public int? holidayid;
        public string note;
        public int? areaid;
        public System.Func<bool> authorizationmissing;
        public System.Collections.Generic.IEnumerable<int> presauthids;
        public int? mealtickets;
        /// <summary>The second leg of a transfer that starts at work; nothing sets it here.</summary>
        public bool leg2is2_fromrtfstartordwork;

        /// <summary>
        /// An open end counts as the current time and an open start as startdatefornull, and a
        /// negative span is clamped to zero. Example: from 8:00, to null and now 10:30 gives 2:30.
        /// </summary>
        public TimeSpan getlength(DateTime startdatefornull)
        {
            return GenericMinMax.Max(TimeSpan.Zero, (this.to ?? DateTime.Now) - (from ?? startdatefornull));
        }

        /// <summary>
        /// An open end uses enddatefornull here, so the result does not depend on the current time.
        /// </summary>
        public TimeSpan getlength(DateTime startdatefornull, DateTime enddatefornull)
        {
            return GenericMinMax.Max(TimeSpan.Zero, (this.to ?? enddatefornull) - (from ?? startdatefornull));
        }

        public string TimeDescription()
        {
            if (from != null)
            {
                // A span of exactly one day from its start is shown as only the start's short
                // date, and any other closed span shows both full timestamps.
                if (to != null)
                    if (to == from.Value.AddDays(1))
                        return from.Value.ToString("d");
                    else
                        return $"{from.Value.ToString()} - {to.Value.ToString()}";
                else //(to == null)
                    return $"{from.Value.ToString()} - ?";
            }
            else // (from == null)
            {
                if (to != null)
                    return $"? - {to.Value.ToString()}";
                else
                    return "Neomezeno";
            }
        }

        public override string ToString()
        {
            return this.TimeDescription();
        }
    }

    public static class mealticketcomputations
    {
        private static void computemealtickets(this System.Collections.Generic.IEnumerable<onepresence> presence, decimal mealtickersafterhours)
        {
            System.TimeSpan ticketspan = System.TimeSpan.FromHours((double)mealtickersafterhours);
            System.TimeSpan sum = System.TimeSpan.Zero;
            System.DateTime ondate = System.DateTime.MinValue;
            // Records are walked by start time, so the records that start on one calendar date
            // come together and the sum is reset once per new date. ondate starts at MinValue, so
            // the first record opens a day. A record with no from throws at p.from.Value.
            foreach (var p in presence.OrderBy(p => p.from))
            {
                var f = p.from.Value;
                var t = p.to ?? System.DateTime.Now;
                if (f.Date > ondate)
                {
                    sum = System.TimeSpan.Zero;
                    ondate = f.Date;
                }
                // Every record first gets zero. Only Home mode time adds to the day's sum, and
                // other records leave the sum untouched.
                p.mealtickets = 0;
                if (p.activity?.presencemode == PresenceMode.Home)
                {
                    sum += t - f;
                    // Each whole ticketspan earns one ticket on the record that completed it, and
                    // the remainder carries to later records of the same day. Example: with a 6 h
                    // threshold, Home records of 4 h then 3 h on one day get 0 then 1 ticket, with
                    // 1 h left over.
                    for (; sum >= ticketspan; sum = sum.Subtract(ticketspan))
                    {
                        p.mealtickets += 1;
                    }
                }
            }
        }
        private static void setnomealtickets(this System.Collections.Generic.IEnumerable<onepresence> presence)
        {
            foreach (var p in presence)
            {
                p.mealtickets = 0;
            }
        }
        /// <summary>
        /// A null threshold sets every record to zero instead of computing tickets.
        /// </summary>
        public static void fillmealtickes(this System.Collections.Generic.IEnumerable<onepresence> presence, decimal? mealtickersafterhours)
        {
            if (mealtickersafterhours != null)
            {
                computemealtickets(presence, mealtickersafterhours.Value);
            }
            else
            {
                setnomealtickets(presence);
            }
        }
    }

    public class combinedpresences
    {
        public int personid;
        public personduty personduty;
        public System.Collections.Generic.IEnumerable<onepresence> presence;
    }

    public class enrichedcombinedpresence
    {
        public int? persondutyid;
        public person person;
        public ReportingType reportingtype;
        public decimal? dayhours;
        public decimal? hourlywage;
        public decimal? fixedwage;
        public decimal? mealticketsafterhours;
        public System.Collections.Generic.IEnumerable<onepresence> presence;

        /// <summary>
        /// Invokes each record's authorizationmissing delegate, so the answer reflects the state at
        /// call time.
        /// </summary>
        public bool containsunauthorized()
        {
            return presence.Any(op => op.authorizationmissing());
        }

        /// <summary>
        /// The result is lazy, so the delegates run again on each enumeration.
        /// </summary>
        public System.Collections.Generic.IEnumerable<onepresence> GetUnauthorized()
        {
            return presence.Where(op => op.authorizationmissing());
        }
    }
}
