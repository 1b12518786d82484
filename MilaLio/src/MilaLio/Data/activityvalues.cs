/*
 * Holds a person duty and an activity with several time amounts; the future yearly fund is the
 * early fund minus the planned time.
 */
using System;
using CSBeHereEFModel;

namespace MilaLio.Data
{
    public class activityvalues
    {
        public required personduty personduty { get; set; }
        public required activity activity { get; set; }
        public TimeSpan lastdays_ts { get; set; }
        public TimeSpan planned_ts { get; set; }
        public TimeSpan fundtodayearly_ts { get; set; }
        public TimeSpan futurefundyearly_ts { get { return fundtodayearly_ts - planned_ts; } }
    }
}
