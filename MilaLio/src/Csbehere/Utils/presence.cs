/*
 * A span between two clock events: the bounding events, the times, the person, duty, activity and
 * area, plus a mode and a note taken from the activity and the starting event.
 */
using CSBeHereEFModel;
using MilaLio.Utils;

namespace Csbehere.Utils
{
    /// <summary>The span between two clock events of a person (PresenceUtils.presencefromauthentications).</summary>
    public class presence
    {
        public authforpresence startauthentication { get; set; }
        public authforpresence endauthentication { get; set; }
        public DateTime? from { get; set; }
        public DateTime? to { get; set; }
        public int personid { get; set; }
        public personduty personduty { get; set; }
        public activity activity { get; set; }
        public int? areaid { get; set; }
        /// <summary>
        /// With no activity the mode is None, so PresenceModeExtensions neither includes nor
        /// processes the span.
        /// </summary>
        public PresenceMode presencemode => activity?.presencemode ?? PresenceMode.None;
        public string note => startauthentication?.note;
    }
}
