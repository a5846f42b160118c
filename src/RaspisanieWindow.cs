/*
 * Shows today's and tomorrow's calendar events as coloured cards, plays sound reminders around
 * their start times, lets the user move events they organise, and stores the calendar login
 * encrypted for the current Windows user. MainWindow builds the UI in code. It first renders a
 * cached list, then replaces it from CalendarService every five minutes. A 30-second tick plays
 * due reminders and re-renders the cards. A settings save re-applies the look, filter and timers
 * through the SettingsSaved event. Card colours come from ColorScheme, which intensifies each
 * preset's card tint against its window background. Credentials come from CredentialsService,
 * which tries the encrypted file first and then a two-line text file.
 */
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using System.Runtime.InteropServices;

namespace CalendarWidget
{
    /// <summary>
    /// One calendar entry as the window uses it: the list bucket (today or tomorrow), the card
    /// colour, the reminder timing and whether the event can be moved all derive from these
    /// properties.
    /// </summary>
    public class CalendarEvent
    {
        public DateTime Start { get; set; }
        public DateTime End { get; set; }
        public string Summary { get; set; } = "";
        public bool IsAllDay { get; set; }
        /// <summary>
        /// Defaults to true, so an event whose organiser is never set counts as the user's own: it
        /// gets the organiser colour, passes the OrganizerOnly filter and can be moved if it has an
        /// EventUri.
        /// </summary>
        public bool IsOrganizer { get; set; } = true;
        public string? Location { get; set; }
        /// <summary>
        /// Used with Summary and Start to build the reminder key, and required (non-empty) before a
        /// card offers the move menu.
        /// </summary>
        public string? EventUri { get; set; }
    }

    /// <summary>Цветовая схема окна «Расписание».</summary>
    public sealed class ColorScheme
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        /// <summary>Цвет окна (фон внутренней области).</summary>
        public byte WindowR { get; set; }
        public byte WindowG { get; set; }
        public byte WindowB { get; set; }
        /// <summary>Карточка: я организатор.</summary>
        public byte CardOrganizerR { get; set; }
        public byte CardOrganizerG { get; set; }
        public byte CardOrganizerB { get; set; }
        /// <summary>Карточка: я участник.</summary>
        public byte CardParticipantR { get; set; }
        public byte CardParticipantG { get; set; }
        public byte CardParticipantB { get; set; }
        /// <summary>Карточка: скоро.</summary>
        public byte CardSoonR { get; set; }
        public byte CardSoonG { get; set; }
        public byte CardSoonB { get; set; }

        /// <summary>
        /// Alpha is always 255, so the scheme never makes the background itself translucent; window
        /// translucency is applied separately through SetWindowOpacity.
        /// </summary>
        public Windows.UI.Color WindowColor => ColorHelper.FromArgb(255, WindowR, WindowG, WindowB);
        /// <summary>
        /// The stored card bytes are only a starting tint; the shown colour is pushed twice as far
        /// from the window colour. For example, in the light scheme the organizer red channel 232
        /// against background 249 becomes 249 + 2 × (232 − 249) = 215.
        /// </summary>
        public Windows.UI.Color CardOrganizerColor => EnhanceTwofold(WindowColor, ColorHelper.FromArgb(255, CardOrganizerR, CardOrganizerG, CardOrganizerB));
        public Windows.UI.Color CardParticipantColor => EnhanceTwofold(WindowColor, ColorHelper.FromArgb(255, CardParticipantR, CardParticipantG, CardParticipantB));
        public Windows.UI.Color CardSoonColor => EnhanceTwofold(WindowColor, ColorHelper.FromArgb(255, CardSoonR, CardSoonG, CardSoonB));

        /// <summary>Усиливает заготовку в 2 раза относительно фона: result = background + 2 × (source − background).</summary>
        private static Windows.UI.Color EnhanceTwofold(Windows.UI.Color background, Windows.UI.Color source)
        {
            // Works per channel in int so the difference can go negative and the result can leave
            // the byte range before clamping. For example, sky background blue 240 with soon blue
            // 255 gives 270, which is clamped to 255; dark background 45 with organizer red 55
            // gives 65.
            byte Channel(byte bg, byte src)
            {
                int diff = src - bg;
                int value = bg + diff * 2;
                if (value < 0) value = 0;
                if (value > 255) value = 255;
                return (byte)value;
            }
            return ColorHelper.FromArgb(255, Channel(background.R, source.R), Channel(background.G, source.G), Channel(background.B, source.B));
        }

        /// <summary>
        /// AppSettings.GetScheme presumably chooses from this list; the Id values are the keys a
        /// stored setting would match, so renaming an Id would stop an existing saved choice from
        /// matching.
        /// </summary>
        public static IReadOnlyList<ColorScheme> All { get; } = new List<ColorScheme>
        {
            // Светлая — фон #F9F5F0 (249,245,240)
            new ColorScheme { Id = "light", Name = "Светлая (по умолчанию)",
                WindowR = 249, WindowG = 245, WindowB = 240,
                CardOrganizerR = 232, CardOrganizerG = 245, CardOrganizerB = 232,
                CardParticipantR = 255, CardParticipantG = 252, CardParticipantB = 230,
                CardSoonR = 255, CardSoonG = 240, CardSoonB = 200 },
            // Песочная
            new ColorScheme { Id = "sand", Name = "Песочная",
                WindowR = 253, WindowG = 248, WindowB = 236,
                CardOrganizerR = 245, CardOrganizerG = 235, CardOrganizerB = 210,
                CardParticipantR = 255, CardParticipantG = 250, CardParticipantB = 225,
                CardSoonR = 255, CardSoonG = 230, CardSoonB = 180 },
            // Мятная
            new ColorScheme { Id = "mint", Name = "Мятная",
                WindowR = 240, WindowG = 252, WindowB = 248,
                CardOrganizerR = 220, CardOrganizerG = 248, CardOrganizerB = 235,
                CardParticipantR = 230, CardParticipantG = 252, CardParticipantB = 245,
                CardSoonR = 200, CardSoonG = 255, CardSoonB = 230 },
            // Лаванда
            new ColorScheme { Id = "lavender", Name = "Лаванда",
                WindowR = 248, WindowG = 245, WindowB = 255,
                CardOrganizerR = 235, CardOrganizerG = 228, CardOrganizerB = 252,
                CardParticipantR = 245, CardParticipantG = 240, CardParticipantB = 255,
                CardSoonR = 220, CardSoonG = 210, CardSoonB = 255 },
            // Персиковая
            new ColorScheme { Id = "peach", Name = "Персиковая",
                WindowR = 255, WindowG = 248, WindowB = 240,
                CardOrganizerR = 255, CardOrganizerG = 235, CardOrganizerB = 218,
                CardParticipantR = 255, CardParticipantG = 242, CardParticipantB = 228,
                CardSoonR = 255, CardSoonG = 218, CardSoonB = 185 },
            // Небесная
            new ColorScheme { Id = "sky", Name = "Небесная",
                WindowR = 240, WindowG = 248, WindowB = 255,
                CardOrganizerR = 220, CardOrganizerG = 238, CardOrganizerB = 252,
                CardParticipantR = 235, CardParticipantG = 245, CardParticipantB = 255,
                CardSoonR = 180, CardSoonG = 220, CardSoonB = 255 },
            // Серая
            new ColorScheme { Id = "gray", Name = "Серая",
                WindowR = 248, WindowG = 248, WindowB = 248,
                CardOrganizerR = 235, CardOrganizerG = 240, CardOrganizerB = 235,
                CardParticipantR = 242, CardParticipantG = 242, CardParticipantB = 242,
                CardSoonR = 220, CardSoonG = 225, CardSoonB = 230 },
            // Сливки
            new ColorScheme { Id = "cream", Name = "Сливки",
                WindowR = 255, WindowG = 253, WindowB = 248,
                CardOrganizerR = 250, CardOrganizerG = 248, CardOrganizerB = 240,
                CardParticipantR = 255, CardParticipantG = 252, CardParticipantB = 245,
                CardSoonR = 255, CardSoonG = 245, CardSoonB = 220 },
            // Лесная
            new ColorScheme { Id = "forest", Name = "Лесная",
                WindowR = 242, WindowG = 248, WindowB = 242,
                CardOrganizerR = 225, CardOrganizerG = 242, CardOrganizerB = 225,
                CardParticipantR = 238, CardParticipantG = 248, CardParticipantB = 235,
                CardSoonR = 200, CardSoonG = 230, CardSoonB = 200 },
            // Розовая
            new ColorScheme { Id = "rose", Name = "Розовая",
                WindowR = 255, WindowG = 248, WindowB = 250,
                CardOrganizerR = 255, CardOrganizerG = 232, CardOrganizerB = 238,
                CardParticipantR = 255, CardParticipantG = 240, CardParticipantB = 245,
                CardSoonR = 255, CardSoonG = 218, CardSoonB = 228 },
            // Тёмная
            new ColorScheme { Id = "dark", Name = "Тёмная",
                WindowR = 45, WindowG = 45, WindowB = 48,
                CardOrganizerR = 55, CardOrganizerG = 65, CardOrganizerB = 55,
                CardParticipantR = 60, CardParticipantG = 60, CardParticipantB = 55,
                CardSoonR = 80, CardSoonG = 70, CardSoonB = 50 }
        };
    }

    /// <summary>
    /// Сохранение учётных данных (Яндекс): шифрование через DPAPI (ProtectedData).
    /// Файл лежит рядом с EXE (AppPaths.CredentialsPath).
    /// При отсутствии файла пароля читает из каталога exe: строка 1 — логин, строка 2 — пароль (старый формат).
    /// </summary>
    public static class CredentialsService
    {
        /// <summary>
        /// Read location, used by Load and HasStoredCredentials; Save writes through
        /// AppPaths.PreferredPath instead, so both AppPaths members must resolve to the same file
        /// for a save to be found again.
        /// </summary>
        private static string CredentialsPath => AppPaths.CredentialsPath;
        public const string PasswordFileName = "password.txt";
        private const string CredentialsFileName = "raspisanie_credentials.dat";
        /// <summary>
        /// Extra entropy passed to both Protect and Unprotect; data protected with one value cannot
        /// be unprotected with another, so changing this string makes every existing credentials
        /// file unreadable and Load falls back to the text file.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("CalendarWidget.CalDAV.v1");

        /// <summary>
        /// Загружает логин и пароль: сначала зашифрованный файл, иначе password.txt (2 строки).
        /// </summary>
        public static (string? Email, string? Password) Load()
        {
            // Any failure here (missing access, data protected by another Windows user, corrupt
            // bytes) is swallowed, and control moves on to the text-file fallback.
            try
            {
                string path = CredentialsPath;
                if (File.Exists(path))
                {
                    byte[] file = File.ReadAllBytes(path);
                    byte[] decrypted = ProtectedData.Unprotect(file, Entropy, DataProtectionScope.CurrentUser);
                    string content = Encoding.UTF8.GetString(decrypted);
                    // The plaintext is "email\npassword", as written by Save; only the first
                    // newline splits it, so a password containing a newline keeps it.
                    int i = content.IndexOf('\n');
                    string email = i >= 0 ? content.AsSpan(0, i).Trim().ToString() : content.Trim();
                    // The password part is not trimmed here, unlike in the text-file branch. A
                    // file with an empty email or password is treated like a missing one and falls
                    // through to password.txt.
                    string pass = i >= 0 ? content.Substring(i + 1) : "";
                    if (!string.IsNullOrEmpty(email) && !string.IsNullOrEmpty(pass))
                        return (email, pass);
                }
            }
            catch { }

            // Fallback: password.txt in the application base directory, first line the login and
            // second line the password, both trimmed. Extra lines are ignored, and a missing file
            // or either value empty yields (null, null).
            try
            {
                string txtPath = Path.Combine(AppContext.BaseDirectory, PasswordFileName);
                if (!File.Exists(txtPath))
                    return (null, null);
                string[] lines = File.ReadAllLines(txtPath, Encoding.UTF8);
                string? email = lines.Length > 0 ? lines[0].Trim() : null;
                string? password = lines.Length > 1 ? lines[1].Trim() : null;
                if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(password))
                    return (null, null);
                return (email, password);
            }
            catch
            {
                return (null, null);
            }
        }

        /// <summary>
        /// Сохраняет логин и пароль в зашифрованный файл рядом с EXE.
        /// </summary>
        public static void Save(string email, string password)
        {
            // Blank input is ignored silently, so an empty settings form never overwrites stored
            // credentials; encryption or write errors are also swallowed, so the caller gets no
            // signal of failure.
            if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(password)) return;
            try
            {
                // The email is trimmed but the password is stored exactly as given, matching how
                // Load splits on the first newline.
                string content = email.Trim() + "\n" + password;
                byte[] plain = Encoding.UTF8.GetBytes(content);
                byte[] cipher = ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser);
                // DataProtectionScope.CurrentUser ties the file to this Windows account: another
                // user on the same machine cannot unprotect it.
                File.WriteAllBytes(AppPaths.PreferredPath(CredentialsFileName), cipher);
            }
            catch { }
        }

        /// <summary>Есть ли сохранённый файл с учётными данными.</summary>
        public static bool HasStoredCredentials()
        {
            // Reports only that the file exists, not that it decrypts or holds both values; Load
            // can still return nulls when this is true.
            try { return File.Exists(CredentialsPath); } catch { return false; }
        }
    }

    /// <summary>
    /// Главное окно «Расписание»: события на сегодня и завтра карточками, фильтр, статус и вход в
    /// настройки. Правила карточки вынесены в статические члены, чтобы их можно было проверить без окна.
    /// </summary>
    public sealed class MainWindow : Window
    {
        /// <summary>
        /// Shared by IsSoon (card colour) and DueReminder (when the «скоро» tone starts), so
        /// changing it moves both together.
        /// </summary>
        private static readonly TimeSpan SoonWindow = TimeSpan.FromMinutes(5);
        private static readonly TimeSpan RefreshInterval = TimeSpan.FromMinutes(5);
        /// <summary>How long after its start the start tone is still due, so a tick every 30 s meets it.</summary>
        private static readonly TimeSpan StartToneWindow = TimeSpan.FromMinutes(1);

        /// <summary>
        /// Fields below are created once in the constructor; _events is replaced wholesale by the
        /// cache, a refresh or nothing, and every Render reads it.
        /// </summary>
        private readonly CalendarService _calendarService = new();
        private readonly Grid _root;
        private readonly ComboBox _filterCombo;
        private readonly TextBlock _statusText;
        private readonly TextBlock _weatherText;
        private readonly StackPanel _listPanel;
        private readonly DispatcherQueueTimer _refreshTimer;
        private readonly DispatcherQueueTimer _tickTimer;
        private readonly DispatcherQueueTimer _weatherTimer;
        /// <summary>
        /// Starts empty so Render and PlayDueReminders work before any cache or network data
        /// exists.
        /// </summary>
        private List<CalendarEvent> _events = new();
        /// <summary>
        /// Set for the duration of a fetch so the refresh timer, a settings save and a successful
        /// move cannot start overlapping requests; a call that arrives meanwhile simply returns.
        /// </summary>
        private bool _fetching;
        /// <summary>Reminders already played, by event and due moment, so a re-fetch does not repeat them.</summary>
        private readonly HashSet<string> _playedReminders = new();
        /// <summary>Local postponements of reminders, by event, where the server did not keep a move.</summary>
        private readonly Dictionary<string, TimeSpan> _postponements = new();

        public MainWindow()
        {
            // Settings must be loaded before the combo index, the look and the first Render read
            // them.
            AppSettings.Load();
            Title = AppPaths.DisplayName;

            var header = new StackPanel { Spacing = 6, Margin = new Thickness(12, 12, 12, 6) };
            var controls = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            // Items follow EventFilterMode: index = (int)mode.
            _filterCombo = new ComboBox { MinWidth = 160 };
            // Insertion order matters: the selected index is cast straight to EventFilterMode and
            // back.
            _filterCombo.Items.Add("Все");
            _filterCombo.Items.Add("Я организатор");
            _filterCombo.Items.Add("С участниками");
            _filterCombo.SelectedIndex = (int)AppSettings.EventFilter;
            _filterCombo.SelectionChanged += (_, _) =>
            {
                // SelectedIndex is −1 when nothing is selected; Math.Max maps that to index 0
                // ("Все").
                var mode = (EventFilterMode)Math.Max(0, _filterCombo.SelectedIndex);
                // OnSettingsSaved sets SelectedIndex programmatically, which raises this handler
                // again; the equality check stops that from saving again and re-raising
                // SettingsSaved in a loop.
                if (mode == AppSettings.EventFilter)
                    return;
                AppSettings.EventFilter = mode;
                AppSettings.Save();
            };
            var settingsButton = new Button { Content = "Настройки" };
            // Each click opens a new settings window; the settings are applied back here only
            // through AppSettings.SettingsSaved.
            settingsButton.Click += (_, _) => new SettingsWindow().Activate();
            controls.Children.Add(_filterCombo);
            controls.Children.Add(settingsButton);
            header.Children.Add(controls);
            _weatherText = new TextBlock { Text = "Погода: …" };
            header.Children.Add(_weatherText);
            _statusText = new TextBlock { Opacity = 0.8, TextWrapping = TextWrapping.Wrap };
            header.Children.Add(_statusText);

            _listPanel = new StackPanel { Margin = new Thickness(12, 6, 12, 12) };
            var scroll = new ScrollViewer { Content = _listPanel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

            _root = new Grid();
            _root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            _root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            Grid.SetRow(scroll, 1);
            _root.Children.Add(header);
            _root.Children.Add(scroll);
            Content = _root;

            // ApplyLook sets _root's background and theme, so it must run after _root is assigned
            // to Content.
            ApplyLook();
            // The cache gives a list at once, before the network answers (or when it is offline).
            var cached = CalendarCacheService.TryLoad();
            if (cached != null)
                _events = cached;
            Render();

            // The first timer tick comes only after five minutes; the immediate fetch is started
            // separately at the end of the constructor.
            _refreshTimer = DispatcherQueue.CreateTimer();
            _refreshTimer.Interval = RefreshInterval;
            _refreshTimer.Tick += async (_, _) => await RefreshAsync();
            _refreshTimer.Start();
            // Plays the reminders that are due and re-renders, so a card turns "soon" when its time comes.
            _tickTimer = DispatcherQueue.CreateTimer();
            // Thirty seconds is below the one-minute StartToneWindow, so every start tone falls on
            // at least one tick; Render here also lets cards change to the «скоро» colour without
            // a fetch.
            _tickTimer.Interval = TimeSpan.FromSeconds(30);
            _tickTimer.Tick += (_, _) =>
            {
                PlayDueReminders();
                Render();
            };
            _tickTimer.Start();
            _weatherTimer = DispatcherQueue.CreateTimer();
            _weatherTimer.Tick += async (_, _) => await RefreshWeatherAsync();
            // The weather timer's interval depends on a setting, so it is set and started through
            // RestartWeatherTimer, which a settings save calls again.
            RestartWeatherTimer();

            AppSettings.SettingsSaved += OnSettingsSaved;
            // SettingsSaved is a static event, so without unsubscribing, a closed window would
            // stay referenced and keep handling saves.
            Closed += (_, _) =>
            {
                AppSettings.SettingsSaved -= OnSettingsSaved;
                _refreshTimer.Stop();
                _tickTimer.Stop();
                _weatherTimer.Stop();
            };
            // Both calls are fire-and-forget; their results reach the UI only through the status
            // and weather text they set.
            _ = RefreshAsync();
            _ = RefreshWeatherAsync();
        }

        /// <summary>The event starts within the next 5 minutes (an event already started is not "soon").</summary>
        public static bool IsSoon(CalendarEvent ev, DateTime now)
            => ev.Start >= now && ev.Start - now <= SoonWindow;

        /// <summary>Whether the filter keeps the event: all, only those I organise, or only the others.</summary>
        public static bool PassesFilter(CalendarEvent ev, EventFilterMode mode) => mode switch
        {
            EventFilterMode.OrganizerOnly => ev.IsOrganizer,
            EventFilterMode.ParticipantOnly => !ev.IsOrganizer,
            _ => true
        };

        /// <summary>
        /// The reminder due for an event of today at a moment, with the moment it is due for: the
        /// «скоро» tone within 5 minutes before the start, the organiser's or participant's tone in the
        /// first minute from the start; null otherwise, for an all-day event, or while sounds are off.
        /// A local postponement moves the start the reminders are counted from.
        /// </summary>
        public static (string SoundId, DateTime DueAt)? DueReminder(CalendarEvent ev, DateTime now, TimeSpan postponement)
        {
            // Example with a start at 10:00 and no postponement: from 09:55 up to just before
            // 10:00 the soon tone is due at 09:55; from 10:00:00 to 10:00:59 the organiser or
            // participant tone is due at 10:00; otherwise the result is null. With a 10-minute
            // postponement, all of these moments shift by ten minutes.
            var start = ev.Start + postponement;
            // Only events whose shifted start falls on the current date qualify, so tomorrow's
            // events stay silent, and a postponement that pushes the start past midnight silences
            // today's reminders.
            if (!AppSettings.SoundsEnabled || ev.IsAllDay || start.Date != now.Date)
                return null;
            // The lower bound is inclusive and the upper bound exclusive, so at the exact start
            // moment the start tone is chosen rather than the soon tone.
            if (now >= start - SoonWindow && now < start)
                return (AppSettings.SoonSoundId, start - SoonWindow);
            if (now >= start && now < start + StartToneWindow)
                return (ev.IsOrganizer ? AppSettings.OrganizerSoundId : AppSettings.ParticipantSoundId, start);
            return null;
        }

        /// <summary>
        /// Identifies an event across re-fetches without an id; if Start, Summary or EventUri
        /// change (for example after a successful server move), it is treated as a new event with
        /// fresh reminders and no local postponement.
        /// </summary>
        private static string EventKey(CalendarEvent ev) => $"{ev.EventUri}|{ev.Summary}|{ev.Start:O}";

        /// <summary>
        /// Each tick asks DueReminder for every loaded event, including ones filtered out of the
        /// list, and plays each reminder at most once.
        /// </summary>
        private void PlayDueReminders()
        {
            var now = DateTime.Now;
            foreach (var ev in _events)
            {
                var key = EventKey(ev);
                var due = DueReminder(ev, now, _postponements.GetValueOrDefault(key));
                // HashSet.Add returns false for a key already present, so the same event and due
                // moment sounds only once across ticks and fetches, while a postponement yields a
                // new DueAt and so a new reminder. The set is never pruned during the window's
                // life.
                if (due is { } reminder && _playedReminders.Add($"{key}|{reminder.DueAt:O}"))
                    SoundService.PlayPresetAsync(reminder.SoundId);
            }
        }

        /// <summary>
        /// Moves the event on the server; where that fails, its reminders are postponed here by the
        /// same offset instead.
        /// </summary>
        private async Task MoveEventAsync(CalendarEvent ev, TimeSpan offset)
        {
            // Returns when credentials are missing, with the status line already asking for them.
            if (LoadCredentialsOrAsk() is not var (email, password))
                return;

            // EventUri is non-empty here because CreateCard offers the move menu only for events
            // that have one.
            var (success, error) = await _calendarService.UpdateEventTimesAsync(email, password, ev.EventUri!, offset);
            if (success)
            {
                // Re-fetches so the list and reminder keys reflect the moved times; the move
                // message is written after the refresh so it replaces the "Обновлено" text.
                await RefreshAsync();
                _statusText.Text = $"«{ev.Summary}» перенесено на {offset.TotalMinutes:0} мин.";
                return;
            }

            var key = EventKey(ev);
            // Offsets add up: moving by 5 and then by 10 minutes after two failures postpones the
            // reminders by 15 minutes. Only reminders move; the card still shows the original
            // time.
            _postponements[key] = _postponements.GetValueOrDefault(key) + offset;
            _statusText.Text = error ?? "Не удалось перенести событие.";
        }

        /// <summary>
        /// SettingsSaved is raised under the settings lock and from whichever code saved, so the
        /// work is queued on this window's thread.
        /// </summary>
        private void OnSettingsSaved()
        {
            // TryEnqueue returns at once; the lambda runs later on this window's UI thread,
            // outside the settings lock.
            DispatcherQueue.TryEnqueue(() =>
            {
                // Assigned only when different, which keeps SelectionChanged from firing
                // needlessly.
                if (_filterCombo.SelectedIndex != (int)AppSettings.EventFilter)
                    _filterCombo.SelectedIndex = (int)AppSettings.EventFilter;
                ApplyLook();
                Render();
                // The credentials, the city and the weather interval may have changed with the settings.
                _ = RefreshAsync();
                RestartWeatherTimer();
                _ = RefreshWeatherAsync();
            });
        }

        /// <summary>The stored credentials; without both, null, and the status line asks for them.</summary>
        private (string Email, string Password)? LoadCredentialsOrAsk()
        {
            // Reads the credentials on every call, so credentials saved in settings take effect on
            // the next refresh or move without restarting.
            var (email, password) = CredentialsService.Load();
            if (!string.IsNullOrEmpty(email) && !string.IsNullOrEmpty(password))
                return (email, password);
            _statusText.Text = "Введите логин и пароль приложения в «Настройки».";
            return null;
        }

        private async Task RefreshAsync()
        {
            // When a fetch is already running, the check short-circuits before reading
            // credentials, so the status line is left as it is.
            if (_fetching || LoadCredentialsOrAsk() is not var (email, password))
                return;

            // The finally block resets the flag even if the await throws, so one failed request
            // cannot block later refreshes.
            _fetching = true;
            try
            {
                _statusText.Text = "Обновление…";
                var (success, events) = await _calendarService.GetTodaysEventsAsync(email, password);
                if (success && events != null)
                {
                    _events = events;
                    CalendarCacheService.Save(events);
                    _statusText.Text = $"Обновлено в {DateTime.Now:HH:mm}";
                    Render();
                }
                else
                {
                    // What is shown stays: the cached or last fetched list.
                    _statusText.Text = _calendarService.LastError ?? "Не удалось получить события.";
                }
            }
            finally
            {
                _fetching = false;
            }
        }

        /// <summary>
        /// Stopping before changing the interval restarts the countdown from now, so a settings
        /// save also postpones the next scheduled weather tick by a full interval.
        /// </summary>
        private void RestartWeatherTimer()
        {
            _weatherTimer.Stop();
            // The setting is read as whole minutes.
            _weatherTimer.Interval = TimeSpan.FromMinutes(AppSettings.WeatherRefreshMinutes);
            _weatherTimer.Start();
        }

        private async Task RefreshWeatherAsync()
        {
            // A null result shows "нет данных"; the previous weather text is replaced rather than
            // kept.
            var weather = await WeatherService.GetCurrentAsync(AppSettings.WeatherCity);
            _weatherText.Text = "Погода: " + (weather ?? "нет данных");
        }

        private void Render()
        {
            // Rebuilds every card from _events on each call (every tick, fetch and settings save),
            // so no card state survives between renders.
            _listPanel.Children.Clear();
            var now = DateTime.Now;
            var today = DateTime.Today;
            var scheme = AppSettings.GetScheme();
            var filter = AppSettings.EventFilter;
            int fontSize = AppSettings.ListFontSize;
            int density = AppSettings.ListDensity;
            // Density 0 gives padding 6 and spacing 2, density 2 gives 14 and 10, and any other
            // value gives 10 and 6.
            double padding = density switch { 0 => 6, 2 => 14, _ => 10 };
            _listPanel.Spacing = density switch { 0 => 2, 2 => 10, _ => 6 };

            // Each event lands in exactly one bucket. For example, one running from yesterday
            // 22:00 to 01:00 today goes under today; one that ended yesterday at 23:00 fails both
            // time tests and is dropped; one starting after tomorrow matches neither day.
            foreach (var (title, day) in new[] { ("Сегодня", today), ("Завтра", today.AddDays(1)) })
            {
                _listPanel.Children.Add(new TextBlock
                {
                    Text = title,
                    FontSize = fontSize + 2,
                    FontWeight = FontWeights.SemiBold,
                    Margin = new Thickness(0, padding / 2, 0, 0)
                });
                // An event that began before today and is still running is listed under today.
                var dayEvents = _events
                    .Where(e => PassesFilter(e, filter) && (e.End > today || e.Start >= today)
                                && (e.Start < today ? today : e.Start.Date) == day)
                    .OrderBy(e => e.Start)
                    .ToList();
                if (dayEvents.Count == 0)
                {
                    _listPanel.Children.Add(new TextBlock { Text = "Нет событий", FontSize = fontSize, Opacity = 0.6 });
                    continue;
                }

                foreach (var ev in dayEvents)
                    _listPanel.Children.Add(CreateCard(ev, scheme, now, fontSize, padding));
            }
        }

        private Border CreateCard(CalendarEvent ev, ColorScheme scheme, DateTime now, int fontSize, double padding)
        {
            // «Скоро» takes priority over the organiser/participant colour, and IsSoon is false
            // once the start has passed, so a card returns to its normal colour at the start time.
            var color = IsSoon(ev, now) ? scheme.CardSoonColor
                : ev.IsOrganizer ? scheme.CardOrganizerColor
                : scheme.CardParticipantColor;
            var text = new StackPanel { Spacing = 2 };
            text.Children.Add(new TextBlock
            {
                Text = ev.IsAllDay ? "Весь день" : $"{ev.Start:HH:mm}–{ev.End:HH:mm}",
                FontSize = fontSize,
                FontWeight = FontWeights.SemiBold
            });
            text.Children.Add(new TextBlock { Text = ev.Summary, FontSize = fontSize, TextWrapping = TextWrapping.Wrap });
            if (!string.IsNullOrEmpty(ev.Location))
                text.Children.Add(new TextBlock { Text = ev.Location, FontSize = fontSize - 2, Opacity = 0.75, TextWrapping = TextWrapping.Wrap });
            // Only an event I organise, reached as a server resource, can be moved.
            if (ev.IsOrganizer && !string.IsNullOrEmpty(ev.EventUri))
            {
                var menu = new MenuFlyout();
                // The captured loop variable is a fresh foreach variable per pass, so each item
                // moves by its own 5, 10 or 15 minutes.
                foreach (var minutes in new[] { 5, 10, 15 })
                {
                    var item = new MenuFlyoutItem { Text = $"на {minutes} мин" };
                    // The handler holds this render's CalendarEvent; if a refresh replaces _events
                    // first, the move still targets the EventUri and key captured here.
                    item.Click += async (_, _) => await MoveEventAsync(ev, TimeSpan.FromMinutes(minutes));
                    menu.Items.Add(item);
                }
                text.Children.Add(new Button { Content = "Отложить", Flyout = menu, FontSize = fontSize - 2, Margin = new Thickness(0, 4, 0, 0) });
            }

            // Background, corner radius and padding are set here per card, so a scheme or density
            // change shows only after the next Render.
            return new Border
            {
                Background = new SolidColorBrush(color),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(padding),
                Child = text
            };
        }

        private void ApplyLook()
        {
            // A new brush is created on each call, so a scheme change replaces the background of
            // the whole root grid.
            _root.Background = new SolidColorBrush(AppSettings.GetScheme().WindowColor);
            // Affects the default text colours of controls under _root; the card colours still
            // come from the scheme.
            _root.RequestedTheme = AppSettings.UseDarkTheme ? ElementTheme.Dark : ElementTheme.Light;
            // AlwaysOnTop is applied only when the window uses an OverlappedPresenter; with any
            // other presenter, the setting is ignored.
            if (AppWindow.Presenter is OverlappedPresenter presenter)
                presenter.IsAlwaysOnTop = AppSettings.AlwaysOnTop;
            // Opacity is applied to the native window each time the look is refreshed, so a
            // settings change takes effect at once.
            SetWindowOpacity(AppSettings.Opacity);
        }

        /// <summary>
        /// Win32 values: the extended-style index for GetWindowLong/SetWindowLong, the
        /// layered-window style bit, and the flag telling SetLayeredWindowAttributes to use bAlpha.
        /// </summary>
        private const int GWL_EXSTYLE = -20;
        private const int WS_EX_LAYERED = 0x00080000;
        private const uint LWA_ALPHA = 0x00000002;

        [DllImport("user32.dll", SetLastError = true)]
        private static extern int GetWindowLong(IntPtr hWnd, int nIndex);
        [DllImport("user32.dll", SetLastError = true)]
        private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);
        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool SetLayeredWindowAttributes(IntPtr hWnd, uint crKey, byte bAlpha, uint dwFlags);

        /// <summary>The whole window, frame included, becomes translucent as a layered window.</summary>
        private void SetWindowOpacity(double opacity)
        {
            // The native HWND behind this WinUI window, which the user32 calls need.
            var hwnd = WinRT.Interop.WindowNative.GetWindowHandle(this);
            // OR-ing keeps the existing extended styles and only adds WS_EX_LAYERED, which
            // SetLayeredWindowAttributes requires; repeating this on later calls changes nothing.
            SetWindowLong(hwnd, GWL_EXSTYLE, GetWindowLong(hwnd, GWL_EXSTYLE) | WS_EX_LAYERED);
            // Opacity is scaled to a byte alpha; for example 0.9 gives 229.5, which Math.Round's
            // default round-to-even turns into 230, and 1.0 gives 255. crKey is unused because
            // only LWA_ALPHA is passed.
            SetLayeredWindowAttributes(hwnd, 0, (byte)Math.Round(opacity * 255), LWA_ALPHA);
        }
    }
}
