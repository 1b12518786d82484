using System.ComponentModel.DataAnnotations.Schema;
using Lantavex.Base;
using Microsoft.EntityFrameworkCore;

namespace CSBeHereEFModel
{
    public partial class person
    {
        private ICollection<personstdactivity> _personstdactivities = new List<personstdactivity>();
        public ICollection<personstdactivity> personstdactivities { get => Lazy(ref _personstdactivities); set => _personstdactivities = value; }

        /// <summary>The standard activity of the person in each activity category (null where there is none).</summary>
        [NotMapped]
        public DefaultingDictionary<int, activity> stdactivities => personstdactivities.ToDefaultingDictionary(s => (int)s.actcatid, s => s.activity);

        /// <summary>A new one-off token with which the person's web passes are signed.</summary>
        public void GenerateLoginToken() => logintoken = Guid.NewGuid().ToString("N");

        /// <summary>The areas that the roles of this person give.</summary>
        public IEnumerable<area> allareas(CsbehereDbContext dbctx)
            => dbctx.areas.FromSqlInterpolated($"select a.* from area a where a.areaid in (select ra.areaid from rolearea ra join personrole pr on pr.roleid = ra.roleid where pr.personid = {personid})");

        /// <summary>Whether two block presences of this person overlap.</summary>
        public bool VacationsOverlap(CsbehereDbContext dbctx)
        {
            var vacs = dbctx.vacations.Where(v => v.personduty.personid == personid).ToList();
            return vacs.Any(a => vacs.Any(b => a != b && MilaLio.Modules.VacationBase.Overlap(a.datefrom, a.dateto, a.timefrom, a.timeto, b.datefrom, b.dateto, b.timefrom, b.timeto)));
        }
    }

    /// <summary>The standard activity of a person in an activity category.</summary>
    public class personstdactivity : entitybase
    {
        public int personid { get; set; }
        public short actcatid { get; set; }
        public int activityid { get; set; }
        private activity _activity;
        public activity activity { get => Lazy(ref _activity); set => _activity = value; }
    }
}
