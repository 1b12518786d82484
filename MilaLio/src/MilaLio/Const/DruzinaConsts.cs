/*
 * Holds the single short constant actcatid_druzina, set to 1, for shared use.
 */
using CSBeHereEFModel;

namespace MilaLio.Const
{
    public static class DruzinaConsts
    {
        public const short actcatid_druzina = 1;   
    }
}
