/*
 * Name of the NotificationPersons setting, shared as a constant so lookups match.
 */
namespace MilaLio
{
    public static class SettingsNames
    {
        public const string NotificationPersons = "NotificationPersons";
    }
}
