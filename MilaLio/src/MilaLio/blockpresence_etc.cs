/*
 * Bundles one computed block-presence row with its related vacation, activity and person duty
 * records.
 */
using CSBeHereEFModel;

namespace MilaLio
{
    public class blockpresence_etc
    {
        public computeblockpresence_Result bp { get; set; }
        public vacation vac { get; set; }
        public activity act { get; set; }
        public personduty personduty { get; set; }
    }
}
