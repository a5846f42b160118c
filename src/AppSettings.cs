/*
 * Keeps user settings in one in-memory object guarded by a single lock and stores them as indented
 * JSON. Every property reads and writes under that lock and brings values into their allowed set
 * on both get and set. Load reads the file resolved by AppPaths and copies it in through
 * ApplyLoaded, which applies the same rules. Save always writes the current file name and then
 * raises SettingsSaved. Import parses JSON, applies it and saves. A missing or unreadable file
 * leaves the current values in place.
 */
using Newtonsoft.Json;

namespace CalendarWidget
{
    public static class AppSettings
    {
        /// <summary>
        /// One lock covers every property and also Load, Save, export and import, so readers never
        /// see a load that is only partly applied.
        /// </summary>
        private static readonly object _lock = new();
        /// <summary>
        /// Starts with the defaults below; Load and import overwrite it field by field and do not
        /// replace the object.
        /// </summary>
        private static SettingsData _data = new();

        /// <summary>
        /// This type is what gets serialized, so its property names are the JSON keys. Keys missing
        /// from a file keep the initializer defaults, because Newtonsoft.Json sets only the
        /// properties it finds.
        /// </summary>
        private class SettingsData
        {
            public double Opacity { get; set; } = 1.0;
            public string SchemeId { get; set; } = "light";
            public bool SoundsEnabled { get; set; } = true;
            public string SoonSoundId { get; set; } = "p01";
            public string OrganizerSoundId { get; set; } = "p02";
            public string ParticipantSoundId { get; set; } = "p03";
            public int WeatherRefreshMinutes { get; set; } = 15;
            public string WeatherCity { get; set; } = "";
            /// <summary>
            /// Stored as an int, so the file holds a number; 0 is EventFilterMode.All.
            /// </summary>
            public int EventFilter { get; set; }
            public bool AlwaysOnTop { get; set; } = false;
            public bool UseDarkTheme { get; set; } = false;
            public int ListFontSize { get; set; } = 14;
            public int ListDensity { get; set; } = 1;
            public string CalDavUrl { get; set; } = DefaultCalDavUrl;
            public string WeatherUrl { get; set; } = DefaultWeatherUrl;
        }

        private const string DefaultCalDavUrl = "https://caldav.yandex.ru/";
        private const string DefaultWeatherUrl = "https://wttr.in/";

        private static string SettingsPath => AppPaths.SettingsPath;

        /// <summary>
        /// Raised on the saving thread while the lock is still held, and only after a successful
        /// write, so handlers run before Save returns.
        /// </summary>
        public static event Action? SettingsSaved;

        public static double Opacity
        {
            get { lock (_lock) return _data.Opacity; }
            // Out-of-range values are clamped: 0.3 becomes 0.5 and 1.2 becomes 1.0.
            set { lock (_lock) _data.Opacity = Math.Clamp(value, 0.5, 1.0); }
        }

        public static string SchemeId
        {
            // A null stored value reads back as "light", the same fallback the setter uses.
            get { lock (_lock) return _data.SchemeId ?? "light"; }
            set { lock (_lock) _data.SchemeId = value ?? "light"; }
        }

        public static bool SoundsEnabled
        {
            get { lock (_lock) return _data.SoundsEnabled; }
            set { lock (_lock) _data.SoundsEnabled = value; }
        }

        public static string SoonSoundId
        {
            get { lock (_lock) return _data.SoonSoundId ?? "p01"; }
            set { lock (_lock) _data.SoonSoundId = value ?? "p01"; }
        }

        public static string OrganizerSoundId
        {
            get { lock (_lock) return _data.OrganizerSoundId ?? "p02"; }
            set { lock (_lock) _data.OrganizerSoundId = value ?? "p02"; }
        }

        public static string ParticipantSoundId
        {
            get { lock (_lock) return _data.ParticipantSoundId ?? "p03"; }
            set { lock (_lock) _data.ParticipantSoundId = value ?? "p03"; }
        }

        /// <summary>Интервал обновления погоды: 5, 15, 30 или 60 минут.</summary>
        public static int WeatherRefreshMinutes
        {
            // Any value outside the four allowed ones becomes 15; for example, 10 is stored as 15.
            get { lock (_lock) return NormalizeWeatherRefreshMinutes(_data.WeatherRefreshMinutes); }
            set { lock (_lock) _data.WeatherRefreshMinutes = NormalizeWeatherRefreshMinutes(value); }
        }

        /// <summary>Город для погоды (пусто — по IP).</summary>
        public static string WeatherCity
        {
            get { lock (_lock) return _data.WeatherCity ?? ""; }
            // The value is trimmed, so " Moscow " is stored as "Moscow", and null becomes an empty
            // string.
            set { lock (_lock) _data.WeatherCity = (value ?? "").Trim(); }
        }

        /// <summary>Какие события показывать: все, только я организатор или только с участниками.</summary>
        public static EventFilterMode EventFilter
        {
            // An undefined number such as 7 reads as All, through NormalizeEventFilter.
            get { lock (_lock) return NormalizeEventFilter((EventFilterMode)_data.EventFilter); }
            set { lock (_lock) _data.EventFilter = (int)NormalizeEventFilter(value); }
        }

        /// <summary>Поверх всех окон.</summary>
        public static bool AlwaysOnTop
        {
            get { lock (_lock) return _data.AlwaysOnTop; }
            set { lock (_lock) _data.AlwaysOnTop = value; }
        }

        /// <summary>Темное оформление интерфейса (приложение).</summary>
        public static bool UseDarkTheme
        {
            get { lock (_lock) return _data.UseDarkTheme; }
            set { lock (_lock) _data.UseDarkTheme = value; }
        }

        /// <summary>Размер текста в списке на главном окне: 12, 14 или 16 pt.</summary>
        public static int ListFontSize
        {
            get { lock (_lock) return NormalizeListFontSize(_data.ListFontSize); }
            set { lock (_lock) _data.ListFontSize = NormalizeListFontSize(value); }
        }

        /// <summary>Плотность списка: 0 компактно, 1 обычно, 2 свободно.</summary>
        public static int ListDensity
        {
            // Clamped to the three levels: 5 becomes 2 and -1 becomes 0.
            get { lock (_lock) return Math.Clamp(_data.ListDensity, 0, 2); }
            set { lock (_lock) _data.ListDensity = Math.Clamp(value, 0, 2); }
        }

        /// <summary>Адрес CalDAV-сервера (по умолчанию Яндекс); пусто — адрес по умолчанию.</summary>
        public static string CalDavUrl
        {
            // Blank or whitespace-only input falls back to the default address; any other value is
            // trimmed.
            get { lock (_lock) return NormalizeUrl(_data.CalDavUrl, DefaultCalDavUrl); }
            set { lock (_lock) _data.CalDavUrl = NormalizeUrl(value, DefaultCalDavUrl); }
        }

        /// <summary>Адрес сервиса погоды (wttr.in); пусто — адрес по умолчанию.</summary>
        public static string WeatherUrl
        {
            get { lock (_lock) return NormalizeUrl(_data.WeatherUrl, DefaultWeatherUrl); }
            set { lock (_lock) _data.WeatherUrl = NormalizeUrl(value, DefaultWeatherUrl); }
        }

        /// <summary>
        /// Reads SchemeId once, under the lock, and then scans ColorScheme.All without the lock.
        /// Matching ignores case. An unknown id returns the first scheme in the list.
        /// </summary>
        public static ColorScheme GetScheme()
        {
            var id = SchemeId;
            foreach (var s in ColorScheme.All)
            {
                if (string.Equals(s.Id, id, StringComparison.OrdinalIgnoreCase))
                {
                    return s;
                }
            }

            return ColorScheme.All[0];
        }

        public static void Load()
        {
            lock (_lock)
            {
                try
                {
                    // On first run there is no file, so the defaults stay in effect.
                    if (!File.Exists(SettingsPath))
                    {
                        return;
                    }

                    var json = File.ReadAllText(SettingsPath, System.Text.Encoding.UTF8);
                    // Read or parse errors go to the empty catch and leave the settings unchanged.
                    // A JSON text of "null" yields null and is ignored.
                    var loaded = JsonConvert.DeserializeObject<SettingsData>(json);
                    if (loaded != null)
                    {
                        ApplyLoaded(loaded);
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Sends every field through the same rules as the setters, so a file with Opacity 0 or
        /// ListFontSize 13 loads as 0.5 and 14. Callers must hold _lock.
        /// </summary>
        private static void ApplyLoaded(SettingsData loaded)
        {
            _data.Opacity = Math.Clamp(loaded.Opacity, 0.5, 1.0);
            _data.SchemeId = loaded.SchemeId ?? "light";
            _data.SoundsEnabled = loaded.SoundsEnabled;
            _data.SoonSoundId = loaded.SoonSoundId ?? "p01";
            _data.OrganizerSoundId = loaded.OrganizerSoundId ?? "p02";
            _data.ParticipantSoundId = loaded.ParticipantSoundId ?? "p03";
            _data.WeatherRefreshMinutes = NormalizeWeatherRefreshMinutes(loaded.WeatherRefreshMinutes);
            _data.WeatherCity = loaded.WeatherCity ?? "";
            _data.EventFilter = (int)NormalizeEventFilter((EventFilterMode)loaded.EventFilter);
            _data.AlwaysOnTop = loaded.AlwaysOnTop;
            _data.UseDarkTheme = loaded.UseDarkTheme;
            _data.ListFontSize = NormalizeListFontSize(loaded.ListFontSize);
            _data.ListDensity = Math.Clamp(loaded.ListDensity, 0, 2);
            _data.CalDavUrl = NormalizeUrl(loaded.CalDavUrl, DefaultCalDavUrl);
            _data.WeatherUrl = NormalizeUrl(loaded.WeatherUrl, DefaultWeatherUrl);
        }

        /// <summary>False when the file could not be written.</summary>
        public static bool Save()
        {
            lock (_lock)
            {
                var written = false;
                try
                {
                    var json = JsonConvert.SerializeObject(_data, Formatting.Indented);
                    // Writes the current file name even when the settings came from the older
                    // file, so the next Load resolves to this file.
                    File.WriteAllText(AppPaths.PreferredPath("raspisanie_settings.json"), json, System.Text.Encoding.UTF8);
                    written = true;
                    // The flag is set before the event is raised, so an exception thrown by a
                    // handler is swallowed and Save still returns true.
                    SettingsSaved?.Invoke();
                }
                catch
                {
                }
                return written;
            }
        }
        /// <summary>
        /// Returns the in-memory values as JSON without touching the disk.
        /// </summary>
        public static string ExportSettingsJson()
        {
            lock (_lock)
            {
                return JsonConvert.SerializeObject(_data, Formatting.Indented);
            }
        }

        /// <summary>
        /// On success, error is null and the method returns true. On failure, error holds either a
        /// message for the user or the exception text.
        /// </summary>
        public static bool TryImportSettingsJson(string json, out string? error)
        {
            error = null;
            try
            {
                // Malformed JSON throws, and the catch below turns it into a false result with the
                // parser's message.
                var loaded = JsonConvert.DeserializeObject<SettingsData>(json);
                if (loaded == null)
                {
                    error = "Пустой файл.";
                    return false;
                }

                lock (_lock)
                {
                    // Values are applied before saving, so if the write then fails, the imported
                    // settings stay in effect in memory.
                    ApplyLoaded(loaded);
                }

                // Persists immediately and raises SettingsSaved, so listeners see the imported
                // values; a file that cannot be written fails the import.
                if (!Save())
                {
                    error = "Не удалось записать файл настроек.";
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }
        private static int NormalizeWeatherRefreshMinutes(int minutes)
            => minutes is 5 or 15 or 30 or 60 ? minutes : 15;

        private static EventFilterMode NormalizeEventFilter(EventFilterMode mode)
            => Enum.IsDefined(typeof(EventFilterMode), mode)
                ? mode
                : EventFilterMode.All;

        private static int NormalizeListFontSize(int size)
            => size is 12 or 14 or 16 ? size : 14;

        private static string NormalizeUrl(string? url, string fallback)
            => string.IsNullOrWhiteSpace(url) ? fallback : url.Trim();
    }

    /// <summary>Какие события показывает главное окно (AppSettings.EventFilter).</summary>
    public enum EventFilterMode
    {
        /// <summary>
        /// These numbers are written to the settings file, so changing them changes how saved files
        /// are read.
        /// </summary>
        All = 0,
        OrganizerOnly = 1,
        ParticipantOnly = 2
    }
}
