/*
 * Stores the last list of calendar events as JSON along with a UTC timestamp, and reads the list
 * back at startup. Save always writes the current file name. TryLoad reads the path resolved by
 * AppPaths, which can be the older file until the first save. Both methods swallow errors: a
 * failed save does nothing, and a failed load returns null.
 */
using Newtonsoft.Json;

namespace CalendarWidget
{
    /// <summary>
    /// Последний успешный список событий на диске — быстрый запуск и оффлайн без ожидания сети.
    /// </summary>
    public static class CalendarCacheService
    {
        private static string CachePath => AppPaths.EventsCachePath;

        public static void Save(IReadOnlyList<CalendarEvent> events)
        {
            try
            {
                // The events are copied into a new list, so the JSON reflects a snapshot of the
                // input.
                var dto = new CacheDto
                {
                    SavedAtUtc = DateTime.UtcNow,
                    Events = new List<CalendarEvent>(events)
                };
                var json = JsonConvert.SerializeObject(dto, Formatting.Indented);
                File.WriteAllText(AppPaths.PreferredPath("raspisanie_events_cache.json"), json, System.Text.Encoding.UTF8);
            }
            catch
            {
            }
        }

        public static List<CalendarEvent>? TryLoad()
        {
            try
            {
                // Null means there is no cache to show. It is also returned when the file has no
                // Events key or cannot be read or parsed.
                if (!File.Exists(CachePath))
                {
                    return null;
                }

                var json = File.ReadAllText(CachePath, System.Text.Encoding.UTF8);
                var dto = JsonConvert.DeserializeObject<CacheDto>(json);
                // Only the events are returned; SavedAtUtc is written but never read here.
                return dto?.Events;
            }
            catch
            {
                return null;
            }
        }

        private sealed class CacheDto
        {
            public DateTime SavedAtUtc { get; set; }
            public List<CalendarEvent>? Events { get; set; }
        }
    }
}
