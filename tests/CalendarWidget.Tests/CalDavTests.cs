using System.Text;
using CalendarWidget;
using Xunit;
using Server = CalDavServer.CalDavServer;

namespace CalendarWidget.Tests;

/// <summary>CalendarService as the program calls it, against the CalDAV stand-in with data made for today.</summary>
public class CalDavTests : IDisposable
{
    private const string Login = "user@yandex.ru";
    private const string Password = "app-password";
    /// <summary>
    /// xUnit creates a new class instance for each test, so each test gets its own temporary folder
    /// and its own server.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("caldav").FullName;
    private readonly Server _server;

    public CalDavTests()
    {
        TestFiles.Reset();
        var today = DateTime.Today;
        // The ORGANIZER is the login itself, so this event is expected back with IsOrganizer true.
        // The next event's organizer is someone else, so it is expected with false.
        Ics("events-123", "today.ics", "Сегодня", today.AddHours(10), today.AddHours(11), $"ORGANIZER:mailto:{Login}\r\nLOCATION:Каб. 5\r\n");
        Ics("events-123", "tomorrow.ics", "Завтра", today.AddDays(1).AddHours(9), today.AddDays(1).AddHours(9.5), "ORGANIZER:mailto:boss@yandex.ru\r\n");
        // This event falls on the day after tomorrow and is expected to be left out of the result.
        Ics("events-123", "later.ics", "Послезавтра", today.AddDays(2).AddHours(9), today.AddDays(2).AddHours(10));
        // This event starts an hour before today's midnight and ends an hour after it. It overlaps
        // today, so it is expected first in the list.
        Ics("events-123", "overnight.ics", "Ночь", today.AddHours(-1), today.AddHours(1));
        // A daily series that began three days ago. Only its 08:00 occurrences today and tomorrow
        // are expected, not the first occurrence or the ones in between.
        Ics("events-123", "daily.ics", "Каждый день", today.AddDays(-3).AddHours(8), today.AddDays(-3).AddHours(8.25), "RRULE:FREQ=DAILY\r\n");
        // This is the second collection. Its event is expected in the same list, but with a null
        // EventUri.
        Ics("todo-456", "other.ics", "Другой календарь", today.AddHours(15), today.AddHours(16));
        _server = new Server(Loopback.FreePort(), Login, Password, _folder);
        _server.Start();
        AppSettings.CalDavUrl = _server.BaseUrl;
    }

    public void Dispose()
    {
        _server.Dispose();
        Directory.Delete(_folder, true);
        TestFiles.Reset();
    }

    /// <summary>
    /// Writes a VCALENDAR holding one VEVENT, with CRLF line ends and the file name as its UID.
    /// Start and end are converted to UTC and written with a Z suffix, so the file names the same
    /// instant in any time zone. The extra lines go just before END:VEVENT.
    /// </summary>
    private void Ics(string collection, string name, string summary, DateTime start, DateTime end, string extra = "")
    {
        Directory.CreateDirectory(Path.Combine(_folder, collection));
        File.WriteAllText(Path.Combine(_folder, collection, name),
            "BEGIN:VCALENDAR\r\nVERSION:2.0\r\nPRODID:-//test//EN\r\nBEGIN:VEVENT\r\n" +
            $"UID:{name}\r\nDTSTAMP:20260101T000000Z\r\nDTSTART:{start.ToUniversalTime():yyyyMMddTHHmmssZ}\r\n" +
            $"DTEND:{end.ToUniversalTime():yyyyMMddTHHmmssZ}\r\nSUMMARY:{summary}\r\n{extra}END:VEVENT\r\nEND:VCALENDAR\r\n", Encoding.UTF8);
    }

    /// <summary>
    /// The full URL of a resource in events-123, in the form expected for EventUri.
    /// </summary>
    private string Uri(string name) => _server.BaseUrl + "calendars/" + Login + "/events-123/" + name;

    [Fact]
    public async Task TodaysAndTomorrowsEventsComeFromEveryCollectionOnceAndSorted()
    {
        var service = new CalendarService();
        var (success, events) = await service.GetTodaysEventsAsync(Login, Password);

        Assert.True(success, service.LastError);
        var today = DateTime.Today;
        // The events are expected from both collections, sorted by start, with the daily series
        // appearing once for today and once for tomorrow. For example, "Ночь" at today minus one
        // hour comes before "Каждый день" at 08:00.
        Assert.Equal(new[]
        {
            ("Ночь", today.AddHours(-1)), ("Каждый день", today.AddHours(8)), ("Сегодня", today.AddHours(10)),
            ("Другой календарь", today.AddHours(15)), ("Каждый день", today.AddDays(1).AddHours(8)), ("Завтра", today.AddDays(1).AddHours(9))
        }, events!.Select(e => (e.Summary, e.Start)));
        var mine = events!.Single(e => e.Summary == "Сегодня");
        Assert.Equal((Uri("today.ics"), true, "Каб. 5", today.AddHours(11)), (mine.EventUri, mine.IsOrganizer, mine.Location, mine.End));
        Assert.False(events!.Single(e => e.Summary == "Завтра").IsOrganizer);
        Assert.Null(events!.Single(e => e.Summary == "Другой календарь").EventUri);
        // The log file beside the test binaries is expected to contain the text "PROPFIND+GET".
        Assert.Contains("PROPFIND+GET", File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "raspisanie_caldav_log.txt")));
    }

    [Fact]
    public async Task WrongPasswordFailsWithLastError()
    {
        var service = new CalendarService();
        var (success, events) = await service.GetTodaysEventsAsync(Login, "wrong");

        Assert.False(success);
        Assert.Null(events);
        Assert.False(string.IsNullOrEmpty(service.LastError));
    }

    [Fact]
    public async Task MovingAnEventShiftsItsTimesOnTheServer()
    {
        // A 15-minute shift turns 10:00–11:00 into 10:15–11:15. The stored times are compared in
        // UTC.
        var (success, error) = await new CalendarService().UpdateEventTimesAsync(Login, Password, Uri("today.ics"), TimeSpan.FromMinutes(15));

        Assert.True(success, error);
        var stored = Ical.Net.Calendar.Load(File.ReadAllText(Path.Combine(_folder, "events-123", "today.ics")))!.Events.Single();
        var today = DateTime.Today;
        Assert.Equal(today.AddHours(10.25).ToUniversalTime(), stored.Start!.AsUtc);
        Assert.Equal(today.AddHours(11.25).ToUniversalTime(), stored.End!.AsUtc);
    }

    [Fact]
    public async Task MovingASeriesWithAnOverriddenInstanceShiftsEveryPartAndSucceeds()
    {
        var start = DateTime.Today.AddHours(12);
        var moved = start.AddDays(1);
        // The extra text closes the first VEVENT and opens a second one, which Ics finishes. The
        // result is a master event at 12:00 with RRULE and an EXDATE on the third day. It also has
        // an override whose RECURRENCE-ID names the second day's 12:00 occurrence and moves it to
        // 14:00–15:00.
        Ics("events-123", "series.ics", "Серия", start, start.AddHours(1), $"RRULE:FREQ=DAILY\r\nEXDATE:{start.AddDays(2).ToUniversalTime():yyyyMMddTHHmmssZ}\r\nEND:VEVENT\r\nBEGIN:VEVENT\r\n" +
            $"UID:series.ics\r\nDTSTAMP:20260101T000000Z\r\nRECURRENCE-ID:{moved.ToUniversalTime():yyyyMMddTHHmmssZ}\r\n" +
            $"DTSTART:{moved.AddHours(2).ToUniversalTime():yyyyMMddTHHmmssZ}\r\nDTEND:{moved.AddHours(3).ToUniversalTime():yyyyMMddTHHmmssZ}\r\n");

        var (success, error) = await new CalendarService().UpdateEventTimesAsync(Login, Password, Uri("series.ics"), TimeSpan.FromMinutes(15));

        Assert.True(success, error);
        var stored = Ical.Net.Calendar.Load(File.ReadAllText(Path.Combine(_folder, "events-123", "series.ics")))!.Events;
        // Both parts are expected to move: the master to 12:15, and the override to 14:15 on the
        // next day.
        Assert.Equal(new[] { start.AddMinutes(15), moved.AddHours(2).AddMinutes(15) }, stored.Select(e => e.Start!.AsUtc.ToLocalTime()));
        // The RECURRENCE-ID and the EXDATE name occurrences of the master by their start times.
        // They are therefore expected to move by the same 15 minutes so they still match the
        // shifted series.
        Assert.Equal(moved.AddMinutes(15), stored.Last().RecurrenceIdentifier!.StartTime.AsUtc.ToLocalTime());
        Assert.Equal(start.AddDays(2).AddMinutes(15), stored.First().ExceptionDates.GetAllDates().Single().AsUtc.ToLocalTime());
    }

    [Fact]
    public async Task MovingAnEventChangedAfterItsGetFailsWith412()
    {
        var file = Path.Combine(_folder, "events-123", "today.ics");
        // The handler unsubscribes itself first, so only the first GET of a resource triggers it.
        // The server raises the event after answering the GET and before reading the next request.
        // The file therefore changes between the client's GET and its PUT, making the client's
        // ETag stale so that its If-Match gets 412.
        void ChangeOnce(string path)
        {
            _server.ResourceServed -= ChangeOnce;
            File.WriteAllText(file, File.ReadAllText(file).Replace("SUMMARY:Сегодня", "SUMMARY:Изменено"));
        }
        _server.ResourceServed += ChangeOnce;

        var (success, error) = await new CalendarService().UpdateEventTimesAsync(Login, Password, Uri("today.ics"), TimeSpan.FromMinutes(15));

        Assert.False(success);
        Assert.StartsWith("Сервер: 412 ", error);
        // The server kept the file as rewritten by the handler, because the client's PUT was
        // refused.
        Assert.Contains("SUMMARY:Изменено", File.ReadAllText(file));
    }
}
