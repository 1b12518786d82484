/*
 * Decides whether a logged-in person may change another person's vacation. It allows the change
 * when no logged-in id is given, and otherwise requires a manager relation from the logged-in
 * person to this person.
 */
using CSBeHereEFModel;
using System;
using System.Linq;
using System.Linq.Expressions;

namespace MilaLio.Utils
{
    public static class ModelExtensions
    {
        [Obsolete("use csbeheredbcontext.CanPersonChangeBlockPresenceOfOtherPerson or person.VacationCanBeEditedBy or person.VacationCanBeEditedBy_Expression")]
        public static bool HaveRightForVacationChanges(this person person, CsbehereDbContext dbctx, int? loggedPersonId)
        {
            if (loggedPersonId != null)
            {
                // SingleOrDefault throws if more than one matching manager row exists for the
                // pair; no row gives null and so false.
                var loggedRelated = dbctx.relatedpersons.SingleOrDefault(rp => rp.masterpersonid == loggedPersonId && rp.relatedpersonid == person.personid && (int)rp.relationtype == (int)CSEntity.RelationType.manager);
                return loggedRelated != null;
            }
            else
                return true;
        }
    }
}
