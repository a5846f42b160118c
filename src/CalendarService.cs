/*
 * Reads a user's calendar events for today and tomorrow from a CalDAV server, and can shift one
 * event's times on the server. GetTodaysEventsAsync connects with the CalDAV.NET client and picks
 * the default calendar, or else the first one listed. When that calendar's URI is a principal
 * path, it discovers collections with raw PROPFIND requests and downloads their .ics files, which
 * Ical.Net parses. It then also reads events from the client's calendars through reflection,
 * merging both sources and dropping duplicates by start time and summary. UpdateEventTimesAsync
 * downloads one .ics resource, moves its dates by an offset, PUTs it back with its ETag and reads
 * it again to check the change was kept.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Xml.Linq;
using Ical.Net;
using Ical.Net.CalendarComponents;
using Ical.Net.DataTypes;

namespace CalendarWidget;

/// <summary>
/// Holds the CalDAV client made by the last GetTodaysEventsAsync call; UpdateEventTimesAsync and
/// the static helpers build their own HttpClient on each call and never touch _client.
/// </summary>
public class CalendarService
{
    /// <summary>
    /// Replaced on every GetTodaysEventsAsync call and null until the first one.
    /// </summary>
    private CalDAV.NET.Client? _client;
    /// <summary>
    /// Cleared at the start of each GetTodaysEventsAsync and set whenever that method returns
    /// failure; UpdateEventTimesAsync returns its error text instead of storing it here.
    /// </summary>
    private string? _lastError;

    public string? LastError => _lastError;

    private static void Log(string message)
    {
        // Appends one timestamped UTF-8 line to the CalDAV log file; any I/O error is swallowed so
        // logging can never make a calendar request fail.
        try
        {
            File.AppendAllText(AppPaths.CalDavLogPath, $"[{DateTime.Now:O}] {message}{Environment.NewLine}", System.Text.Encoding.UTF8);
        }
        catch { /* ignore */ }
    }

    /// <summary>
    /// Discovers calendar-home-set and lists calendar collection URLs.
    /// </summary>
    private static async Task<List<string>> DiscoverCalendarUrlsAsync(string baseUrl, string principalPath, string email, string password)
    {
        // Stays empty on any failure, because the catch below only logs; callers get an empty
        // list, never an exception.
        var list = new List<string>();
        try
        {
            using var handler = new HttpClientHandler { UseDefaultCredentials = false };
            using var client = new HttpClient(handler) { BaseAddress = new Uri(baseUrl.TrimEnd('/') + "/") };
            // Basic credentials are "email:password" in UTF-8, base64-encoded, and are sent with
            // every request of this client.
            var auth = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(email + ":" + password));
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", auth);
            var path = principalPath.TrimStart('/');
            var propFind = @"<?xml version=""1.0"" encoding=""UTF-8""?>
<d:propfind xmlns:d=""DAV:"" xmlns:c=""urn:ietf:params:xml:ns:caldav"">
  <d:prop>
    <c:calendar-home-set />
  </d:prop>
</d:propfind>";
            using var content = new StringContent(propFind, System.Text.Encoding.UTF8, "application/xml");
            using var req = new HttpRequestMessage(new HttpMethod("PROPFIND"), path) { Content = content };
            // Depth 0 asks only about the principal resource itself, not its children.
            req.Headers.Add("Depth", "0");
            var resp = await client.SendAsync(req);
            resp.EnsureSuccessStatusCode();
            var xml = await resp.Content.ReadAsStringAsync();
            var doc = XDocument.Parse(xml);
            // Matching on LocalName accepts whatever namespace prefixes the server uses; the first
            // calendar-home-set anywhere in the response is taken, and then its first href child.
            var homeSet = doc.Descendants().FirstOrDefault(e => e.Name.LocalName == "calendar-home-set");
            var hrefEl = homeSet?.Elements().FirstOrDefault(e => e.Name.LocalName == "href");
            var homeHref = hrefEl?.Value?.Trim();
            if (string.IsNullOrEmpty(homeHref))
            {
                Log("PROPFIND: calendar-home-set не найден в ответе.");
                return list;
            }
            // Resolving against baseUrl accepts an href given either as an absolute path or as a
            // full URL; only the path part is kept, without its leading slash, for the next
            // request.
            var homeUri = new Uri(new Uri(baseUrl), homeHref);
            var homePath = homeUri.AbsolutePath.TrimStart('/');
            Log($"Calendar-home-set: {homePath}");

            var propFind2 = @"<?xml version=""1.0"" encoding=""UTF-8""?>
<d:propfind xmlns:d=""DAV:"" xmlns:c=""urn:ietf:params:xml:ns:caldav"">
  <d:prop>
    <d:resourcetype />
    <d:displayname />
  </d:prop>
</d:propfind>";
            using var content2 = new StringContent(propFind2, System.Text.Encoding.UTF8, "application/xml");
            using var req2 = new HttpRequestMessage(new HttpMethod("PROPFIND"), homePath) { Content = content2 };
            // Depth 1 returns the home set and each of its direct children in one multistatus
            // response.
            req2.Headers.Add("Depth", "1");
            var resp2 = await client.SendAsync(req2);
            resp2.EnsureSuccessStatusCode();
            var xml2 = await resp2.Content.ReadAsStringAsync();
            var doc2 = XDocument.Parse(xml2);
            var responses = doc2.Descendants().Where(e => e.Name.LocalName == "response").ToList();
            // The home set's own entry is skipped whether the server echoes its href with or
            // without a trailing slash.
            var homePrefix = homeHref.TrimEnd('/');
            foreach (var res in responses)
            {
                var href = res.Elements().FirstOrDefault(e => e.Name.LocalName == "href")?.Value?.Trim();
                if (string.IsNullOrEmpty(href)) continue;
                var hrefNorm = href.TrimEnd('/');
                if (hrefNorm == homePrefix || hrefNorm == homeHref) continue; // сама home-set
                var resourceType = res.Descendants().FirstOrDefault(e => e.Name.LocalName == "resourcetype");
                // Any child whose resourcetype holds a collection element is listed; a CalDAV
                // calendar element is not required.
                var isCollection = resourceType?.Elements().Any(e => e.Name.LocalName == "collection") == true;
                if (isCollection)
                {
                    // Stored as an absolute path; the Contains check drops an href the server
                    // lists twice.
                    var fullPath = new Uri(new Uri(baseUrl), href).AbsolutePath;
                    if (!list.Contains(fullPath))
                        list.Add(fullPath);
                }
            }
            // When no child collection is found, the home set path itself is returned as the only
            // candidate; it lacks the leading slash the others have, which callers strip anyway.
            if (list.Count == 0)
                list.Add(homePath);
        }
        catch (Exception ex)
        {
            // Only the message is logged, and whatever was added before the failure is still
            // returned.
            Log($"DiscoverCalendarUrls: {ex.Message}");
        }
        return list;
    }

    /// <summary>
    /// Fetches events via PROPFIND (list .ics under calendar path) and GET each .ics, parsed with Ical.Net.
    /// </summary>
    private static async Task<List<CalendarEvent>> FetchEventsViaPropfindAndGetAsync(string baseUrl, string calendarPath, string email, string password, DateTime rangeStart, DateTime rangeEnd)
    {
        // Collects events across every .ics member of one collection; nested try blocks make a
        // failing resource or occurrence cost only itself.
        var list = new List<CalendarEvent>();
        try
        {
            var body = @"<?xml version=""1.0"" encoding=""UTF-8""?>
<d:propfind xmlns:d=""DAV:"">
  <d:prop>
    <d:getcontenttype />
    <d:resourcetype />
  </d:prop>
</d:propfind>";
            using var handler = new HttpClientHandler { UseDefaultCredentials = false };
            using var client = new HttpClient(handler) { BaseAddress = new Uri(baseUrl.TrimEnd('/') + "/") };
            var auth = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(email + ":" + password));
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", auth);
            // Не кэшируем ответы календаря и отдельных .ics, чтобы видеть актуальные времена (в т.ч. если пропустили встречу вручную)
            client.DefaultRequestHeaders.CacheControl = new CacheControlHeaderValue { NoCache = true };
            client.DefaultRequestHeaders.TryAddWithoutValidation("Pragma", "no-cache");
            var path = calendarPath.TrimStart('/');
            using var content = new StringContent(body, System.Text.Encoding.UTF8, "application/xml");
            var req = new HttpRequestMessage(new HttpMethod("PROPFIND"), path) { Content = content };
            // Depth 1 lists the collection together with its member resources.
            req.Headers.Add("Depth", "1");
            var resp = await client.SendAsync(req);
            resp.EnsureSuccessStatusCode();
            var xml = await resp.Content.ReadAsStringAsync();
            var doc = XDocument.Parse(xml);
            var responses = doc.Descendants().Where(e => e.Name.LocalName == "response").ToList();
            var baseUri = new Uri(baseUrl.TrimEnd('/') + "/");
            // The collection's own path with a trailing slash, used to recognise the collection's
            // own entry among the listed members.
            var calendarUriNorm = new Uri(baseUri, path.TrimEnd('/') + "/").AbsolutePath;
            foreach (var res in responses)
            {
                var href = res.Elements().FirstOrDefault(e => e.Name.LocalName == "href")?.Value?.Trim();
                if (string.IsNullOrEmpty(href)) continue;
                var fullPath = new Uri(baseUri, href).AbsolutePath;
                // Entries ending in a slash (the collection itself or sub-collections) are
                // skipped, as is the collection path without its slash; then only names ending in
                // .ics in any letter case are fetched, so "/c/events-1/" is skipped and
                // "/c/events-1/a.ICS" is fetched.
                if (fullPath.EndsWith("/", StringComparison.Ordinal) || fullPath == calendarUriNorm.TrimEnd('/')) continue;
                if (!fullPath.EndsWith(".ics", StringComparison.OrdinalIgnoreCase)) continue;

                try
                {
                    // Leading slash removed so the GET resolves through BaseAddress just as the
                    // PROPFIND did.
                    var getReq = new HttpRequestMessage(HttpMethod.Get, fullPath.TrimStart('/'));
                    getReq.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
                    var getResp = await client.SendAsync(getReq);
                    getResp.EnsureSuccessStatusCode();
                    var ics = await getResp.Content.ReadAsStringAsync();
                    if (string.IsNullOrWhiteSpace(ics)) continue;
                    Ical.Net.Calendar? cal;
                    // A malformed .ics is logged and skipped without aborting the rest of the
                    // collection.
                    try { cal = Ical.Net.Calendar.Load(ics); }
                    catch (Exception ex) { Log("Calendar.Load: " + ex.Message); continue; }
                    if (cal?.Events == null) continue;
                    // Recurring events are expanded into occurrences from rangeStart, and the
                    // enumeration is cut off at rangeEnd; both bounds are first converted to UTC.
                    foreach (var occ in cal.GetOccurrences(new CalDateTime(rangeStart.ToUniversalTime())).TakeWhileBefore(new CalDateTime(rangeEnd.ToUniversalTime())))
                    {
                        try
                        {
                            // Occurrences whose source is not an event component are ignored.
                            if (occ.Source is not Ical.Net.CalendarComponents.CalendarEvent ev) continue;
                            var start = AsUtcUnlessFloating(occ.Period.StartTime) ?? default;
                            // End falls back from the occurrence's effective end to the event's
                            // DTEND and then to its DTSTART, so an event with neither duration nor
                            // end gets a zero-length span rather than a default date.
                            var end = AsUtcUnlessFloating(occ.Period.EffectiveEndTime) ?? AsUtcUnlessFloating(ev.End) ?? AsUtcUnlessFloating(ev.Start) ?? default;
                            // An unreadable start leaves the default value, and such occurrences
                            // are dropped.
                            if (start == default) continue;
                            // UTC values are converted to machine-local time; floating times
                            // already carry the Local kind from AsUtcUnlessFloating and stay as
                            // they are.
                            var startLocal = start.Kind == DateTimeKind.Utc ? start.ToLocalTime() : start;
                            var endLocal = end.Kind == DateTimeKind.Utc ? end.ToLocalTime() : end;
                            // Half-open overlap test: with a range from 00:00 today to 00:00 two
                            // days on, an event from 23:00 yesterday to 00:30 today is kept, while
                            // one ending exactly at 00:00 today, or starting exactly at rangeEnd,
                            // is not.
                            if (startLocal >= rangeEnd || endLocal <= rangeStart) continue;
                            // A full URL is built because UpdateEventTimesAsync sends its eventUri
                            // through an HttpClient with no BaseAddress.
                            var eventUri = baseUrl.TrimEnd('/') + (fullPath.StartsWith("/") ? fullPath : "/" + fullPath);
                            var isOrganizer = IsUserOrganizer(ev, email);
                            list.Add(new CalendarEvent
                            {
                                Summary = ev.Summary ?? "",
                                Start = startLocal,
                                End = endLocal,
                                IsAllDay = ev.IsAllDay,
                                EventUri = eventUri,
                                IsOrganizer = isOrganizer,
                                Location = NormalizeEventLocation(ev.Location)
                            });
                        }
                        catch (Exception ex)
                        {
                            // A bad occurrence is logged and the loop moves on to the next one.
                            Log("Парсинг вхождения .ics: " + ex.Message);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failed GET, or an error status, skips only this resource.
                    Log("GET ics: " + ex.Message);
                }
            }
        }
        catch (Exception ex)
        {
            // A failed PROPFIND ends the fetch with the events gathered so far, if any.
            Log("FetchEventsViaPropfindAndGet: " + ex.Message);
        }
        return list;
    }

    /// <summary>
    /// A floating time (no TZID, no Z) is taken as system local time; any other is given in UTC.
    /// </summary>
    private static DateTime? AsUtcUnlessFloating(CalDateTime? time)
        => time == null ? null : time.IsFloating ? DateTime.SpecifyKind(time.Value, DateTimeKind.Local) : time.AsUtc;

    /// <summary>
    /// Reads a public string property named Uri by reflection, so calendar objects of any type
    /// returned by the client can be handled; null when the object is null, lacks the property, or
    /// its value is not a string.
    /// </summary>
    private static string? GetCalendarUriFromObject(object? calendar)
    {
        if (calendar == null) return null;
        var p = calendar.GetType().GetProperty("Uri", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
        return p?.GetValue(calendar) as string;
    }

    /// <summary>
    /// Invokes an instance method named GetEventsAsync by reflection and awaits it; null when the
    /// method is missing, it returns no Task, or anything throws, so the caller can fall back to
    /// the Events property.
    /// </summary>
    private static async Task<IEnumerable<object>?> GetEventsFromCalendarAsync(object? cal)
    {
        if (cal == null) return null;
        try
        {
            var m = cal.GetType().GetMethod("GetEventsAsync", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.FlattenHierarchy);
            if (m == null) return null;
            var taskObj = m.Invoke(cal, null);
            if (taskObj is not Task t) return null;
            await t;
            // The task's generic result type is unknown here, so Result is read through
            // reflection, and then through dynamic when that read does not yield an enumerable.
            var resultProp = t.GetType().GetProperty("Result", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
            var result = resultProp?.GetValue(t);
            if (result is System.Collections.IEnumerable list) return list.Cast<object>();
            dynamic dyn = t;
            var val = dyn.Result as System.Collections.IEnumerable;
            if (val != null) return val.Cast<object>();
        }
        catch { /* ignore */ }
        return null;
    }

    /// <summary>
    /// Reads the Start, End and Summary properties by name; succeeds only when Start and End both
    /// hold DateTime values, gives Summary as "" when it is missing or not a string, and returns
    /// false with default outputs on any reflection error.
    /// </summary>
    private static bool TryGetEventStartEndSummary(object ev, out DateTime start, out DateTime end, out string? summary)
    {
        start = default;
        end = default;
        summary = null;
        if (ev == null) return false;
        var type = ev.GetType();
        try
        {
            var startProp = type.GetProperty("Start", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
            var endProp = type.GetProperty("End", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
            var summaryProp = type.GetProperty("Summary", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
            if (startProp == null || endProp == null) return false;
            var s = startProp.GetValue(ev);
            var e = endProp.GetValue(ev);
            if (s is DateTime ds && e is DateTime de)
            {
                start = ds;
                end = de;
                summary = summaryProp?.GetValue(ev) as string ?? "";
                return true;
            }
        }
        catch { /* ignore */ }
        return false;
    }

    /// <summary>
    /// Blank or whitespace-only text becomes null and anything else is trimmed, so "  Room 5 "
    /// gives "Room 5".
    /// </summary>
    private static string? NormalizeEventLocation(string? location)
    {
        if (string.IsNullOrWhiteSpace(location))
            return null;
        return location.Trim();
    }

    private static string? TryGetEventLocation(object? ev)
    {
        if (ev == null)
            return null;
        // Ical.Net events are read directly; other objects need a public string Location property,
        // and otherwise the result is null.
        if (ev is Ical.Net.CalendarComponents.CalendarEvent cal)
            return NormalizeEventLocation(cal.Location);
        try
        {
            var loc = ev.GetType().GetProperty("Location", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
            return NormalizeEventLocation(loc?.GetValue(ev) as string);
        }
        catch { /* ignore */ }
        return null;
    }

    /// <summary>
    /// Returns (true, events sorted by start) covering local today and tomorrow, or (false, null)
    /// with LastError set.
    /// </summary>
    public async Task<(bool success, List<CalendarEvent>? events)> GetTodaysEventsAsync(string email, string password)
    {
        _lastError = null;
        try
        {
            Log("=== Запрос расписания на сегодня ===");
            var uri = new Uri(AppSettings.CalDavUrl);
            try
            {
                // A new client is made on every call; if its constructor throws, the call ends
                // with a connection message.
                _client = new CalDAV.NET.Client(uri, email, password);
            }
            catch (Exception exClient)
            {
                _lastError = "Не удалось подключиться к CalDAV: " + exClient.Message;
                Log("Создание CalDAV Client: " + exClient);
                return (false, null);
            }
            // The default calendar is preferred; without one, the first listed calendar is
            // reloaded by its URI, and an empty list or a missing URI ends the call as a failure.
            var cal = await _client.GetDefaultCalendarAsync();
            if (cal == null)
            {
                var calendars = await _client.GetCalendarsAsync();
                if (calendars == null || !calendars.Any())
                {
                    _lastError = "Не удалось получить календари. Проверьте логин и пароль.";
                    Log("Календари не получены (список пуст).");
                    return (false, null);
                }
                Log($"Получено календарей: {calendars.Count()}");
                var firstUri = GetCalendarUriFromObject(calendars.First());
                if (string.IsNullOrEmpty(firstUri))
                {
                    _lastError = "Не удалось получить URI календаря.";
                    Log("URI первого календаря пуст.");
                    return (false, null);
                }
                Log("Используем первый календарь по URI: " + firstUri);
                cal = await _client.GetCalendarAsync(firstUri);
            }

            if (cal == null)
            {
                _lastError = "Календарь не найден.";
                Log("cal == null после попыток получения календаря.");
                return (false, null);
            }

            var today = DateTime.Today;
            var tomorrow = today.AddDays(1);
            // The window runs from local midnight today up to, but excluding, local midnight two
            // days later, that is, two calendar days.
            var dayAfterTomorrow = today.AddDays(2);
            Log($"today={today:yyyy-MM-dd}, tomorrow={tomorrow:yyyy-MM-dd}, dayAfterTomorrow={dayAfterTomorrow:yyyy-MM-dd}");
            var events = new List<CalendarEvent>();
            // Keys are the start in round-trip format plus "|" plus the summary, shared by both
            // sources so an event found by PROPFIND+GET and again through the client is listed
            // once.
            var seen = new HashSet<string>(StringComparer.Ordinal);

            var calendarsToQuery = new List<object?> { cal };
            var addedUris = new HashSet<string>(StringComparer.Ordinal);
            var basePath = GetCalendarUriFromObject(cal) ?? "";
            // Seeded with the main calendar's URI, or "" when it has none, so the loop below does
            // not load it a second time.
            addedUris.Add(basePath);
            // Для principal URL ищем дочерние календари по calendar-home-set
            if (basePath.IndexOf("/principals/", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                Log("Обнаружен principal URL, запрашиваем calendar-home-set...");
                var baseUrl = AppSettings.CalDavUrl.TrimEnd('/');
                var discoveredUrls = await DiscoverCalendarUrlsAsync(baseUrl, basePath, email, password);
                Log($"Обнаружено URL календарей: {discoveredUrls.Count}");
                foreach (var calendarPath in discoveredUrls)
                {
                    // Only discovered paths containing "events-" are fetched; any other path,
                    // including the home-set fallback, is skipped unless it holds that text.
                    if (string.IsNullOrEmpty(calendarPath) || !calendarPath.Contains("events-", StringComparison.OrdinalIgnoreCase))
                        continue;
                    var eventsFromCal = await FetchEventsViaPropfindAndGetAsync(baseUrl, calendarPath, email, password, today, dayAfterTomorrow);
                    Log($"PROPFIND+GET {calendarPath}: получено событий на сегодня и завтра: {eventsFromCal.Count}");
                    foreach (var ce in eventsFromCal)
                    {
                        var k = ce.Start.ToString("O") + "|" + ce.Summary;
                        if (seen.Add(k))
                            events.Add(ce);
                    }
                }
            }
            // Дополнительно опрашиваем календари по URI
            var allCals = await _client.GetCalendarsAsync();
            if (allCals != null)
            {
                Log($"Всего календарей из GetCalendarsAsync: {allCals.Count()}");
                foreach (var c in allCals)
                {
                    if (c == null) continue;
                    var calendarUri = GetCalendarUriFromObject(c);
                    // HashSet.Add both checks and records, so a URI already seen is skipped;
                    // principal URIs are also skipped, since discovery above covers them.
                    if (string.IsNullOrEmpty(calendarUri) || !addedUris.Add(calendarUri)) continue;
                    if (calendarUri.IndexOf("/principals/", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                    Log("Добавляем календарь по URI: " + calendarUri);
                    var calLoaded = await _client.GetCalendarAsync(calendarUri);
                    if (calLoaded != null) calendarsToQuery.Add(calLoaded);
                }
            }

            Log($"Всего календарей для обхода: {calendarsToQuery.Count}");
            foreach (var calendar in calendarsToQuery)
            {
                var calEvents = await GetEventsFromCalendarAsync(calendar);
                // When reflection yields nothing, the Events property of the client's ICalendar
                // interface is used, or else an empty sequence.
                if (calEvents == null)
                    calEvents = (calendar as CalDAV.NET.Interfaces.ICalendar)?.Events?.Cast<object>() ?? Enumerable.Empty<object>();

                var calUri = GetCalendarUriFromObject(calendar) ?? "<no-uri>";
                var countForCalendar = 0;
                foreach (var ev in calEvents)
                {
                    if (TryGetEventStartEndSummary(ev, out var eventStart, out var eventEnd, out var summary))
                    {
                        var startLocal = eventStart.Kind == DateTimeKind.Utc ? eventStart.ToLocalTime() : eventStart;
                        var endLocal = eventEnd.Kind == DateTimeKind.Utc ? eventEnd.ToLocalTime() : eventEnd;
                        // Same half-open overlap test as in FetchEventsViaPropfindAndGetAsync,
                        // against today and dayAfterTomorrow.
                        var mightBeInRange = !(startLocal >= dayAfterTomorrow || endLocal <= today);
                        Log($"Календарь {calUri}: событие \"{summary}\" startLocal={startLocal:O}, endLocal={endLocal:O}, inRange={mightBeInRange}");
                        if (mightBeInRange)
                        {
                            var key = startLocal.ToString("O") + "|" + summary;
                            if (seen.Add(key))
                            {
                                // All-day is inferred from an end at midnight with a span of at
                                // least 23 hours, so 00:00 to the next 00:00 counts, while 09:00
                                // to 09:00 the next day does not; objects that are not Ical.Net
                                // events count as organised by the user.
                                events.Add(new CalendarEvent
                                {
                                    Summary = summary ?? "",
                                    Start = startLocal,
                                    End = endLocal,
                                    IsAllDay = (endLocal.TimeOfDay == TimeSpan.Zero && (endLocal - startLocal).TotalHours >= 23),
                                    Location = TryGetEventLocation(ev),
                                    IsOrganizer = ev is Ical.Net.CalendarComponents.CalendarEvent calEv ? IsUserOrganizer(calEv, email) : true
                                });
                                // Counts only newly added events, not duplicates already in seen.
                                countForCalendar++;
                            }
                        }
                    }
                }
                Log($"Календарь {calUri}: всего событий, попавших на сегодня: {countForCalendar}");
            }

            Log($"Итого событий на сегодня и завтра: {events.Count}");
            return (true, events.OrderBy(e => e.Start).ToList());
        }
        catch (Exception ex)
        {
            // Any unexpected exception becomes LastError, holding only its message.
            _lastError = ex.Message;
            Log("Исключение: " + ex);
            return (false, null);
        }
    }

    /// <summary>
    /// Updates event start time (and end) on the server by shifting by offset. Replaces the event in .ics.
    /// </summary>
    public async Task<(bool success, string? error)> UpdateEventTimesAsync(string email, string password, string eventUri, TimeSpan offset)
    {
        // Downloads the resource, shifts its dates, PUTs it back, and then reads it again to
        // confirm the server kept the new start.
        try
        {
            using var handler = new HttpClientHandler { UseDefaultCredentials = false };
            // No BaseAddress, so eventUri must be an absolute URL.
            using var client = new HttpClient(handler);
            var auth = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(email + ":" + password));
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", auth);

            var getReq = new HttpRequestMessage(HttpMethod.Get, eventUri);
            var getResp = await client.SendAsync(getReq);
            getResp.EnsureSuccessStatusCode();
            var icsContent = await getResp.Content.ReadAsStringAsync();
            // The ETag is kept so the PUT can be conditional: under HTTP If-Match rules, a
            // resource changed since this GET makes the server refuse the PUT, and that status is
            // returned as an error.
            var etag = getResp.Headers.ETag?.ToString();
            if (string.IsNullOrWhiteSpace(icsContent))
            {
                Log("UpdateEventTimes: пустой ответ GET");
                return (false, "Пустой ответ календаря");
            }

            // Malformed text throws here, and the outer catch returns its message.
            var cal = Ical.Net.Calendar.Load(icsContent);
            if (cal?.Events == null || !cal.Events.Any())
            {
                Log("UpdateEventTimes: нет событий в .ics");
                return (false, "В ресурсе нет событий");
            }

            // Stays null when no event has a DTSTART, and the check after the PUT is then skipped.
            DateTime? expectedNewStart = null;
            // Each date is rebuilt from its shifted value in its own TZID, so it keeps the same zone.
            CalDateTime Shifted(CalDateTime time) => new(time.Value + offset, time.TzId);
            foreach (var ev in cal.Events)
            {
                if (ev.Start != null)
                {
                    var s = ev.Start.Value;
                    // The shift applies to the wall-clock value: 10:00 with an offset of 00:15
                    // becomes 10:15 in the same TZID.
                    var newStart = s + offset;
                    // With several events in the resource, the first one's shifted start is the
                    // one checked after the PUT, against the first event read back.
                    expectedNewStart ??= newStart;
                    ev.Start = Shifted(ev.Start);
                    Log($"UpdateEventTimes: DTSTART было {s:O} -> стало {newStart:O} (TzId={ev.Start.TzId})");
                }
                if (ev.End != null)
                {
                    ev.End = Shifted(ev.End);
                }
                // An overridden instance names the occurrence it replaces, and EXDATE the ones
                // cancelled; they move with the series, or they no longer match its occurrences.
                if (ev.RecurrenceIdentifier is { } recurrenceId)
                    ev.RecurrenceIdentifier = new RecurrenceIdentifier(Shifted(recurrenceId.StartTime), recurrenceId.Range);
                // Copied into a list first so the dates survive the Clear below.
                var exceptionDates = ev.ExceptionDates.GetAllDates().ToList();
                ev.ExceptionDates.Clear();
                ev.ExceptionDates.AddRange(exceptionDates.Select(Shifted));
            }

            var serializer = new Ical.Net.Serialization.CalendarSerializer();
            // The whole calendar is written back, not just the shifted events.
            var newIcs = serializer.SerializeToString(cal);
            using var content = new StringContent(newIcs, System.Text.Encoding.UTF8, "text/calendar");
            var putReq = new HttpRequestMessage(HttpMethod.Put, eventUri) { Content = content };
            if (!string.IsNullOrEmpty(etag))
            {
                // Added without validation so the ETag goes back exactly as the server sent it.
                putReq.Headers.TryAddWithoutValidation("If-Match", etag);
                Log("UpdateEventTimes: PUT с If-Match: " + etag);
            }
            var putResp = await client.SendAsync(putReq);
            if (!putResp.IsSuccessStatusCode)
            {
                // The response body goes only to the log; the returned error holds just the status
                // code and reason phrase.
                var body = await putResp.Content.ReadAsStringAsync();
                Log($"UpdateEventTimes: PUT {(int)putResp.StatusCode} {putResp.ReasonPhrase}: {body}");
                return (false, $"Сервер: {(int)putResp.StatusCode} {putResp.ReasonPhrase}");
            }

            Log($"UpdateEventTimes: успешно PUT {eventUri}, сдвиг {offset}");

            // Проверяем, сохранил ли сервер изменение времени.
            try
            {
                // Errors during this check are only logged, and the result stays success because
                // the PUT itself succeeded.
                var verifyResp = await client.GetAsync(eventUri);
                if (verifyResp.IsSuccessStatusCode && expectedNewStart != null)
                {
                    var verifyIcs = await verifyResp.Content.ReadAsStringAsync();
                    var verifyCal = Ical.Net.Calendar.Load(verifyIcs);
                    var verifyEvent = verifyCal?.Events?.FirstOrDefault();
                    if (verifyEvent?.Start != null)
                    {
                        var serverStart = verifyEvent.Start.Value;
                        Log($"UpdateEventTimes: после PUT сервер вернул DTSTART={serverStart:O}");
                        // Allows two seconds of difference: an expected start of 10:15:00 against
                        // a server value of 10:15:01 passes, while 10:00:00 means the change was
                        // not kept.
                        if (Math.Abs((serverStart - expectedNewStart.Value).TotalSeconds) > 2)
                        {
                            Log("UpdateEventTimes: сервер не сохранил изменение (Яндекс.Календарь не поддерживает обновление через CalDAV PUT).");
                            return (false, "Яндекс.Календарь не сохраняет перенос времени. Напоминание отложено.");
                        }
                    }
                }
            }
            catch (Exception verifyEx)
            {
                Log("UpdateEventTimes: проверка после PUT: " + verifyEx.Message);
            }

            return (true, null);
        }
        catch (Exception ex)
        {
            Log("UpdateEventTimes: " + ex);
            return (false, ex.Message);
        }
    }

    /// <summary>
    /// Returns true if the event has no Organizer or the Organizer email equals userEmail (we may update it).
    /// </summary>
    private static bool IsUserOrganizer(Ical.Net.CalendarComponents.CalendarEvent ev, string userEmail)
    {
        // A blank userEmail, a missing organizer, an empty organizer value or any exception all
        // count as the user being organizer; otherwise the organizer, with a "mailto:" or
        // "MAILTO:" prefix removed, must equal the trimmed email regardless of letter case.
        if (string.IsNullOrWhiteSpace(userEmail)) return true;
        try
        {
            var org = ev.Organizer;
            if (org?.Value == null) return true;
            var orgVal = org.Value.ToString().Replace("mailto:", "").Replace("MAILTO:", "").Trim();
            if (string.IsNullOrEmpty(orgVal)) return true;
            return string.Equals(orgVal, userEmail.Trim(), StringComparison.OrdinalIgnoreCase);
        }
        catch { return true; }
    }
}
