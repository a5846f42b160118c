/*
 * Builds the paths of the error log, settings, events cache, credentials and CalDAV log, all in
 * the executable's folder. Each path comes from ResolveWritePath, which picks between a current
 * file name and an older one. PreferredPath ignores the older name, and the save methods in
 * AppSettings and CalendarCacheService use it for writing. After the first save, the current file
 * exists, so later reads resolve to it.
 */
namespace CalendarWidget
{
    /// <summary>
    /// Пути рядом с EXE: запись всегда в raspisanie_*; чтение — с откатом на старые имена.
    /// </summary>
    internal static class AppPaths
    {
        public const string DisplayName = "Расписание";

        public static string ErrorLogPath => ResolveWritePath(
            "raspisanie_error.txt",
            "calendarwidget_error.txt");

        public static string SettingsPath => ResolveWritePath(
            "raspisanie_settings.json",
            "calendarwidget_settings.json");

        public static string EventsCachePath => ResolveWritePath(
            "raspisanie_events_cache.json",
            "calendarwidget_events_cache.json");

        public static string CredentialsPath => ResolveWritePath(
            "raspisanie_credentials.dat",
            "calendarwidget_credentials.dat");

        public static string CalDavLogPath => ResolveWritePath(
            "raspisanie_caldav_log.txt",
            "calendarwidget_caldav_log.txt");

        /// <summary>Базовое имя для экспорта настроек (не перезаписывает старый файл).</summary>
        public static string SettingsExportBaseName => "raspisanie_settings";

        private static string ResolveWritePath(string preferred, string legacy)
        {
            var dir = AppContext.BaseDirectory;
            var prefPath = Path.Combine(dir, preferred);
            var legPath = Path.Combine(dir, legacy);
            // The older name wins only when the current file is missing and the older one exists.
            // If only calendarwidget_settings.json exists, that path is returned. If both or
            // neither exist, the raspisanie_ path is returned.
            if (!File.Exists(prefPath) && File.Exists(legPath))
            {
                return legPath;
            }

            return prefPath;
        }

        public static string PreferredPath(string preferred)
            => Path.Combine(AppContext.BaseDirectory, preferred);
    }
}
