/*
 * Holds one person's duty statistics for the date range from startdate up to but excluding
 * enddateplus1: presence and duty totals, the minute balance carried between months, and
 * per-activity fund hours. The minute properties are linked, so setting startminutes can recompute
 * endminutes, and the correction is always derived as endminutes minus the computed end.
 * ActivityFundInfos is built once from fundedactivities and the month activity-sum dictionaries,
 * so those inputs must be set before its first read. SaveWork and SaveActivities stage the edited
 * values on the given context only when the range is exactly one whole month.
 */
using CSBeHereEFModel;
using Lantavex.Base;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Csbehere.Utils
{
    public class personstat : VMBase
    {
        public DateTime startdate { get; set; }
        public DateTime enddateplus1 { get; set; }
        public List<activity> fundedactivities { get; set; }
        public personduty personduty { get; set; }
        public bool hassomepreviousworksum { get; set; }
        public persondutymonthworksum prevworksum { get; set; }
        public persondutymonthworksum worksum { get; set; }
        public persondutymonthworksum nextworksum { get; set; }
        public bool hassomenextworksum { get; set; }
        public person person { get; set; }

        public TimeSpan presencesum { get; set; }
        public TimeSpan dutysum { get; set; }
        /// <summary>
        /// Positive when presence exceeds duty, e.g. 170 h presence and 160 h duty give +10 h.
        /// </summary>
        public TimeSpan balance => presencesum - dutysum;
        public NullingDictionary<int, TimeSpan> activitysums { get; set; }
        public NullingDictionary<int, double> activitydaycounts { get; set; }
        public DefaultingDictionary<int, string> activitydays { get; set; }

        public bool? containsunauthorized { get; set; }
        public double? odpracovanodni { get; set; }
        public double? odpracovanohodin { get; set; }
        public double? prescasdni { get; set; }
        public double? wage { get; set; }

        private int? _startminutes = null;
        private int? _endminutes = null;
        public int? startminutes
        {
            get => _startminutes;
            set
            {
                _startminutes = value;
                // Reads the just-stored value, so endminutes is recomputed only for a non-null
                // start and only while the end is editable.
                if (startminutes != null)
                {
                    if (caneditendminutes)
                    {
                        endminutes = computedendminutes;
                        RaisePropertyChanged(nameof(endminutes));
                    }
                }
                RaisePropertyChanged(nameof(startminutes));
                RaisePropertyChanged(nameof(saldocorrection_minutes));
                RaisePropertyChanged(nameof(saldocorrection_ts));
            }
        }

        /// <summary>
        /// Carries the start balance forward by the month's balance and floors to whole minutes.
        /// For example, start 120, presence 9600 min and duty 9000 min give 720. Negative fractions
        /// floor downward, e.g. -10.5 becomes -11.
        /// </summary>
        public int? computedendminutes => startminutes == null ? null : (int?)Math.Floor(startminutes.Value + presencesum.TotalMinutes - dutysum.TotalMinutes);

        public int? endminutes
        {
            get => _endminutes;
            set
            {
                _endminutes = value;
                RaisePropertyChanged(nameof(endminutes));
                RaisePropertyChanged(nameof(saldocorrection_minutes));
                RaisePropertyChanged(nameof(saldocorrection_ts));
            }
        }
        public int? saldocorrection_minutes
        {
            // The user's adjustment on top of the computed end, e.g. end 750 against computed 720
            // gives 30; null when either minute value is missing.
            get => endminutes == null || startminutes == null ? null : endminutes - computedendminutes;
            set
            {
                // Writes the backing field directly instead of the endminutes setter and raises
                // all three notifications itself; without a start there is nothing to correct
                // from, so the end is cleared.
                if (startminutes != null && value != null)
                {
                    _endminutes = computedendminutes + value.Value;
                }
                else
                {
                    _endminutes = null;
                }
                RaisePropertyChanged(nameof(saldocorrection_minutes));
                RaisePropertyChanged(nameof(saldocorrection_ts));
                RaisePropertyChanged(nameof(endminutes));
            }
        }
        public TimeSpan? saldocorrection_ts
        {
            get => saldocorrection_minutes == null ? null : (TimeSpan?)TimeSpan.FromMinutes(saldocorrection_minutes.Value);
            set
            {
                if (value != null)
                {
                    // The int cast truncates toward zero, so 90.7 minutes becomes 90 and -1.5
                    // becomes -1.
                    saldocorrection_minutes = (int)value.Value.TotalMinutes;
                }
                else
                {
                    saldocorrection_minutes = null;
                }
            }
        }

        /// <summary>
        /// True only when the range starts on day 1 and ends exactly one month later, e.g. 1 March
        /// to 1 April.
        /// </summary>
        private bool isonewholemonth => startdate.Day == 1 && enddateplus1 == startdate.AddMonths(1);
        /// <summary>
        /// The start balance may be typed only when no earlier month already fixes it.
        /// </summary>
        public bool caneditstartminutes => isonewholemonth && !hassomepreviousworksum;
        /// <summary>
        /// The end balance additionally requires the range to have finished, since enddateplus1
        /// must not lie in the future.
        /// </summary>
        public bool caneditendminutes => isonewholemonth && !hassomenextworksum && enddateplus1 <= DateTime.Now;
        /// <summary>
        /// Flags a stored start for this month that does not match the stored end of the previous
        /// month.
        /// </summary>
        public bool starthoursconflict => worksum != null && prevworksum != null && worksum.monthstartminutes != prevworksum.monthendminutes;


        public string note { get; set; }

        public Dictionary<activity, persondutymonthactivitysum> prevmonthactsums { get; set; }
        public Dictionary<activity, persondutymonthactivitysum> thisactsums { get; set; }
        public Dictionary<activity, persondutymonthactivitysum> nextmonthactsums { get; set; }
        public Dictionary<activity, persondutymonthactivitysum> prevfoundactsums { get; set; }
        public Dictionary<activity, persondutymonthactivitysum> nextfoundactsums { get; set; }

        /// <summary>
        /// Editable row for one activity's fund hours: the opening hours, the hours used in the
        /// range and the closing hours, with the correction derived from them.
        /// </summary>
        public class activitysum : VMBase
        {
            public persondutyactivity PDA { get; }
            public bool Saved { get; }
            private decimal? startValue;
            public decimal? StartValue { get => startValue; set { if (SetProperty(ref startValue, value)) { OnPropertyChanged(nameof(Correction)); Changed = true; } } }
            public decimal UsedValue { get; }
            public decimal? Correction
            {
                // Correction is what the closing value differs from start minus used. For example,
                // start 40, used 10 and final 35 give 5.
                get => FinalValue == null || StartValue == null ? null : (decimal?)(FinalValue.Value - StartValue.Value + UsedValue);
                set
                {
                    // Does nothing while either value is null. It moves the closing value when
                    // that is editable, otherwise the opening value, keeping final = start - used
                    // + correction; e.g. start 40, used 10, correction 5 sets final to 35.
                    if (StartValue != null && FinalValue != null)
                    {
                        if (!FinalValueReadOnly)
                            FinalValue = StartValue.Value - UsedValue + value ?? default;
                        else if (!StartValueReadOnly)
                            StartValue = FinalValue.Value + UsedValue - value ?? default;
                        else
                            throw new InvalidOperationException("both values readonly?!");
                    }
                }
            }
            private decimal? finalValue;
            public decimal? FinalValue { get => finalValue; set { if (SetProperty(ref finalValue, value)) { OnPropertyChanged(nameof(Correction)); Changed = true; } } }
            public bool StartValueReadOnly { get; }
            public bool FinalValueReadOnly { get; }
            public bool CorrectionReadOnly => StartValueReadOnly && FinalValueReadOnly;
            private bool changed;
            public bool Changed
            {
                get => changed;
                // StateText depends on Changed, so its binding is refreshed too.
                private set { if (SetProperty(ref changed, value)) OnPropertyChanged(nameof(StateText)); }
            }

            /// <summary>
            /// Picks one of four labels from whether the row was loaded from a saved record and
            /// whether it has been edited since.
            /// </summary>
            public string StateText => Saved ?
                (Changed ? "Změněno" : "Uloženo") :
                (Changed ? "Vytvořeno" : "Neuloženo");

            public string StartValueToolTip => !StartValueReadOnly ? null : "Nelze změnit - předchozí měsíc uložen";
            public string FinalValueToolTip => !FinalValueReadOnly ? null : "Nelze změnit - následující měsíc uložen";
            public string StateTextToolTip
            {
                get
                {
                    List<string> tt = new List<string>();

                    if (StartValueReadOnly)
                        tt.Add("Předchozí měsíc uložen");
                    if (FinalValueReadOnly)
                        tt.Add("Následují měsíc uložen");
                    // One line per saved neighbouring month; an empty string when neither is
                    // saved.
                    return string.Join(Environment.NewLine, tt);
                }
            }



            public activitysum(CSBeHereEFModel.persondutyactivity pDA, bool saved, decimal? startValue, decimal usedValue, decimal? finalValue, bool startValueReadOnly, bool finalValueReadOnly)
            {
                this.PDA = pDA;
                this.Saved = saved;
                this.StartValue = startValue;
                this.UsedValue = usedValue;
                this.FinalValue = finalValue;
                this.StartValueReadOnly = startValueReadOnly;
                this.FinalValueReadOnly = finalValueReadOnly;
                // The setters above mark the row as changed, so the flag is reset after
                // construction.
                Changed = false;
            }
        }
        /// <summary>
        /// Built on first read and never rebuilt, so later changes to the input dictionaries are
        /// not reflected.
        /// </summary>
        private Dictionary<int, activitysum> activityfundinfos = null;
        public Dictionary<int, activitysum> ActivityFundInfos
        {
            get
            {
                if (activityfundinfos == null)
                {
                    // Keyed by activityid. An entry is null when the duty has no fund for the
                    // activity or starts on or after the end of the range. SingleOrDefault throws
                    // if the duty lists the activity twice.
                    activityfundinfos = fundedactivities.ToDictionary(
                    fa => fa.activityid,
                    fa =>
                    {
                        var pda = personduty.persondutyactivities.SingleOrDefault(pda => pda.activityid == fa.activityid);
                        if (pda == null || pda.firstyearfund == null)
                            return null;

                        if (personduty.fromdate >= enddateplus1)
                            return null;
                        decimal? startValue, finalValue;
                        // A null dictionary or null entry counts as zero hours used.
                        decimal usedValue = (decimal)(activitysums?[fa.activityid] ?? TimeSpan.Zero).TotalHours;

                        finalValue = null;
                        // Sources are tried in order: this month's saved row, then the previous
                        // month's end, then any earlier saved month, then the next month's saved
                        // start, and finally the yearly fund.
                        if (thisactsums.TryGetValue(fa, out var tas))
                        {
                            startValue = tas.monthstarthours;
                            finalValue = tas.monthendhours;
                        }
                        else
                        {

                            if (prevmonthactsums.TryGetValue(fa, out var pas))
                            {
                                if (pas.monthendhours != null)
                                    startValue = pas.monthendhours.Value + (startdate.Month == 1 ? pda.nextyearfund : decimal.Zero);
                                else
                                    startValue = null;
                            }
                            else
                            {
                                // An older saved month exists but not the adjacent one, so the
                                // opening hours cannot be derived.
                                if (prevfoundactsums.TryGetValue(fa, out _))
                                    startValue = null;
                                else
                                {
                                    if (nextmonthactsums.TryGetValue(fa, out var nas))
                                    {
                                        var offset = nas.monthstarthours;
                                        var csourceoffset = enddateplus1.Month == 1 ? pda.nextyearfund : decimal.Zero;
                                        // Works backward from the next month. For example, a next
                                        // start of 100 when the next month is January, with
                                        // nextyearfund 80, gives final 20; with 5 used, the start
                                        // is 25.
                                        finalValue = offset - csourceoffset;
                                        startValue = finalValue + usedValue;
                                    }
                                    else
                                    {
                                        // Uses the first-year fund in the year the duty began and
                                        // the next-year fund in any later year; a range before
                                        // that year throws.
                                        if (startdate.Year > personduty.fromdate.Year)
                                            startValue = pda.nextyearfund;
                                        else if (startdate.Year == personduty.fromdate.Year)
                                            startValue = pda.firstyearfund;
                                        else
                                            throw new Exception("weird year");
                                    }
                                }
                            }
                        }

                        // The closing value defaults to start minus used, e.g. 40 - 10 = 30,
                        // unless some later month is saved, in which case it stays unset.
                        if (!finalValue.HasValue && !nextfoundactsums.TryGetValue(fa, out _) && startValue.HasValue)
                            finalValue = startValue.Value - usedValue;
                        // A saved previous month locks the start, and a saved next month locks the
                        // final value.
                        return new activitysum(pda, thisactsums.ContainsKey(fa), startValue, usedValue, finalValue, prevmonthactsums.ContainsKey(fa), nextmonthactsums.ContainsKey(fa));
                    });
                }
                return activityfundinfos;
            }
        }

        /// <summary>
        /// Returns whether a month row was added, modified or removed. The changes are only tracked
        /// on dbctx, and persisting them is left to the caller.
        /// </summary>
        public bool SaveWork(CsbehereDbContext dbctx)
        {
            if (!isonewholemonth)
                throw new InvalidOperationException("cannot save, is not one whole month!");
            var changed = false;
            var pd = dbctx.personduties.Single(pd => pd.persondutyid == personduty.persondutyid);
            // Month rows are keyed by their first day, which equals startdate for a whole month.
            var pdmws = pd.persondutymonthworksums.SingleOrDefault(pdmws => pdmws.month == startdate);

            if (startminutes != null)
            {
                if (pdmws == null)
                {
                    pdmws = new persondutymonthworksum { personduty = pd, month = startdate };
                    pd.persondutymonthworksums.Add(pdmws);
                    changed = true;
                }
                // Skips the write when start, end and note all match the stored row, so unchanged
                // data does not report a change.
                if (pdmws.monthstartminutes != startminutes.Value
                    || pdmws.monthendminutes != endminutes
                    || pdmws.note != note)
                {
                    pdmws.monthstartminutes = startminutes.Value;
                    pdmws.monthendminutes = endminutes;
                    pdmws.note = note;
                    changed = true;
                }
            }
            else
            {
                if (endminutes != null)
                {
                    // An end without a start is accepted only when the next month holds a sum; the
                    // month's own row is then removed.
                    if (nextworksum == null)
                        throw new InvalidOperationException("startminutes null, endminutes not null, no next month - not savable");
                    if (pdmws != null)
                    {
                        dbctx.persondutymonthworksums.Remove(pdmws);
                        changed = true;
                    }
                }
                else
                {
                    if (pdmws != null)
                    {
                        dbctx.persondutymonthworksums.Remove(pdmws);
                        changed = true;
                    }
                }
            }
            return changed;
        }

        /// <summary>
        /// Null entries, for activities without a fund, are ignored.
        /// </summary>
        public bool SomeActivityChanged() => ActivityFundInfos.Values.Any(afi => afi != null && afi.Changed);
        public void SaveActivities(CsbehereDbContext dbctx)
        {
            if (!isonewholemonth)
                throw new InvalidOperationException("cannot save, is not one whole month!");

            var pd = dbctx.personduties.Single(pd => pd.persondutyid == personduty.persondutyid);
            // Existing rows for this month by activityid; ToDictionary throws if the month has two
            // rows for one activity.
            var pdmas = pd.persondutymonthactivitysums.Where(pdmas => pdmas.month == startdate).ToDictionary(pdmas => pdmas.activityid);
            // Reading Value throws on any entry still missing a start or final value, which
            // UnsavableActivities reports beforehand.
            foreach (var afi in ActivityFundInfos.Where(afi => afi.Value != null))
            {
                if (!pdmas.TryGetValue(afi.Key, out var pdma))
                {
                    pdma = new persondutymonthactivitysum
                    {
                        personduty = pd,
                        activityid = afi.Key,
                        month = startdate,
                        monthstarthours = afi.Value.StartValue.Value,
                        monthendhours = afi.Value.FinalValue.Value
                    };
                    pd.persondutymonthactivitysums.Add(pdma);
                }
                else
                {
                    // Unchanged rows are left untouched.
                    if (pdma.monthstarthours == afi.Value.StartValue.Value && pdma.monthendhours == afi.Value.FinalValue.Value)
                        continue;
                    pdma.monthstarthours = afi.Value.StartValue.Value;
                    pdma.monthendhours = afi.Value.FinalValue.Value;
                }
            }
        }
        /// <summary>
        /// Yields one message per funded activity lacking either value, saying its values are not
        /// set.
        /// </summary>
        public IEnumerable<string> UnsavableActivities()
        {
            foreach (var afi in ActivityFundInfos.Values.WhereNotNull())
                if (!afi.FinalValue.HasValue || !afi.StartValue.HasValue)
                    yield return $"{afi.PDA.activity.name} nemá nastavené hodnoty";
        }
    }
}
