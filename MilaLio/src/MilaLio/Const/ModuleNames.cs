/*
 * String keys for application modules, kept in one place so every reference uses the same
 * spelling.
 */
namespace MilaLio.Const
{
    public static class ModuleNames
    {
        public const string DRUZINA = "Druzina";
        public const string ROLES = "Roles";
        public const string DASHBOARD = "Dashboard";
        public const string DAY_OVERVIEW = "DayOverview";
        public const string PERSONS = "Persons";
    }
}
