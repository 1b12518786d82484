namespace CSBeHereEFModel
{
    /// <summary>
    /// How time in an activity counts. None is the time outside any activity (before the first
    /// and after the last clock event).
    /// </summary>
    public enum PresenceMode
    {
        None = 0,
        Working = 1,
        worktime = Working,
        Home = 2,
    }

    public static class PresenceModeExtensions
    {
        /// <summary>Counts into the presence totals.</summary>
        public static bool ToBeIncluded(this PresenceMode mode) => mode != PresenceMode.None;

        public static bool ToBeProcessed(this PresenceMode mode) => mode != PresenceMode.None;

        /// <summary>Leaving to or coming from this mode rounds the working time.</summary>
        public static bool IsNotWorkingRounding(this PresenceMode mode) => mode == PresenceMode.None;
    }

    public enum ReportingType
    {
        total = 0,
        DAYS = 1,
        HOURS = 2,
        WAGE = 3,
        FIXEDWAGE = 4,
    }

    public enum RoundingUnit
    {
        Stay = 0,
        Minute = 1,
        FiveMinutes = 2,
        QuaterHour = 3,
        HalfHour = 4,
        Hour = 5,
    }

    /// <summary>
    /// How a clock event was made: by hand (an edit), at a door device, or from the web.
    /// </summary>
    public enum AuthType
    {
        Manual = 0,
        DigEntry = 1,
        WWW = 2,
    }

    public static class AuthTypeExtensions
    {
        public static bool IsSW(this AuthType authtype) => authtype == AuthType.WWW;
    }

    public enum WorkTimeChangeType : short
    {
        CreateNew = 1,
        ChangeExisting = 2,
        Delete = 3,
    }

    /// <summary>The kind of a block presence; its activity tells what it is.</summary>
    public enum VacationType
    {
        Block = 0,
    }
}

namespace CSEntity
{
    public enum RelationType
    {
        manager = 1,
    }
}
