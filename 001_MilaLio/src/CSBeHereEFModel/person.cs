using Microsoft.EntityFrameworkCore;

namespace CSBeHereEFModel
{
    public partial class person
    {
        /// <summary>The areas that the roles of this person give.</summary>
        public IEnumerable<area> allareas(CsbehereDbContext dbctx)
            => dbctx.areas.FromSqlInterpolated($"select a.* from area a where a.areaid in (select ra.areaid from rolearea ra join personrole pr on pr.roleid = ra.roleid where pr.personid = {personid})");
    }
}
