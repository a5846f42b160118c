/*
 * Checks that events saved by CalendarCacheService read back field for field, that a truncated
 * cache file gives null, and that CredentialsService reads a two-line password file.
 * TestFiles.Reset runs in the constructor and in Dispose, around every test, because all three
 * tests work with files on disk.
 */
using CalendarWidget;
using Xunit;

namespace CalendarWidget.Tests;

public class CacheAndCredentialsTests : IDisposable
{
    public CacheAndCredentialsTests() => TestFiles.Reset();

    public void Dispose() => TestFiles.Reset();

    [Fact]
    public void CacheRoundTrip()
    {
        var start = DateTime.Today.AddHours(9);
        CalendarCacheService.Save(new List<CalendarEvent>
        {
            new() { Summary = "Планёрка", Start = start, End = start.AddMinutes(30), IsOrganizer = false, Location = "Каб. 5", EventUri = "http://x/a.ics" }
        });

        var loaded = CalendarCacheService.TryLoad();

        var ev = Assert.Single(loaded!);
        Assert.Equal(("Планёрка", start, start.AddMinutes(30), false, "Каб. 5", "http://x/a.ics"),
            (ev.Summary, ev.Start, ev.End, ev.IsOrganizer, ev.Location, ev.EventUri));
    }

    [Fact]
    public void MalformedCacheGivesNull()
    {
        // The JSON stops in the middle of an object, and TryLoad is expected to return null for it
        // rather than throw.
        TestFiles.Write("raspisanie_events_cache.json", "{ \"Events\": [ { \"Start\": ");
        Assert.Null(CalendarCacheService.TryLoad());
    }

    [Fact]
    public void CredentialsAreReadFromPasswordTxtBesideTheExe()
    {
        // DPAPI is Windows-only: on Linux the encrypted file cannot be read and password.txt is used.
        TestFiles.Write("raspisanie_credentials.dat", "not DPAPI");
        // The spaces around each line and the final newline are expected to be trimmed from both
        // the login and the password.
        TestFiles.Write(CredentialsService.PasswordFileName, " user@yandex.ru \n app-password \n");
        Assert.Equal(("user@yandex.ru", "app-password"), CredentialsService.Load());

        // A file with only the login line is expected to give (null, null), so both lines are
        // needed.
        TestFiles.Write(CredentialsService.PasswordFileName, "user@yandex.ru\n");
        Assert.Equal((null, null), CredentialsService.Load());
    }
}
