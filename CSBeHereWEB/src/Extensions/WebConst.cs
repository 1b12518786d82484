/*
 * Holds page and view names as string constants, grouped by page, so controllers and views use one
 * spelling of each name.
 */
namespace CSBeHereWEB
{
    /// <summary>Page and view names.</summary>
    public static class WebConst
    {
        public static class Attendance
        {
            public const string This = "Attendance";
            public const string UserDevices = "UserDevices";
        }

        public static class School
        {
            public const string AddPresent = "AddPresent";
        }
    }
}
