/*
 * Checks two static rules of MainWindow at a fixed moment, so the results do not depend on the
 * clock. IsSoon is true for a start within the next five minutes, and PassesFilter is checked for
 * each EventFilterMode.
 */
using CalendarWidget;
using Xunit;

namespace CalendarWidget.Tests;

public class MainWindowRulesTests
{
    private static readonly DateTime Now = new(2026, 12, 14, 10, 0, 0);

    private static CalendarEvent At(DateTime start, bool organizer = true)
        => new() { Summary = "x", Start = start, End = start.AddMinutes(30), IsOrganizer = organizer };

    [Fact]
    public void SoonIsTheNextFiveMinutesOnly()
    {
        // A start exactly five minutes ahead counts as soon. A start five minutes and one second
        // ahead does not, and neither does a start one second in the past.
        Assert.True(MainWindow.IsSoon(At(Now.AddMinutes(5)), Now));
        Assert.True(MainWindow.IsSoon(At(Now.AddMinutes(1)), Now));
        Assert.False(MainWindow.IsSoon(At(Now.AddMinutes(5).AddSeconds(1)), Now));
        Assert.False(MainWindow.IsSoon(At(Now.AddSeconds(-1)), Now));
    }

    [Fact]
    public void FilterKeepsAllOrganisedOrParticipantEvents()
    {
        var mine = At(Now, organizer: true);
        var theirs = At(Now, organizer: false);
        // All passes both kinds of event. OrganizerOnly passes only events with IsOrganizer true,
        // and ParticipantOnly passes only those with it false.
        Assert.True(MainWindow.PassesFilter(mine, EventFilterMode.All) && MainWindow.PassesFilter(theirs, EventFilterMode.All));
        Assert.True(MainWindow.PassesFilter(mine, EventFilterMode.OrganizerOnly));
        Assert.False(MainWindow.PassesFilter(theirs, EventFilterMode.OrganizerOnly));
        Assert.False(MainWindow.PassesFilter(mine, EventFilterMode.ParticipantOnly));
        Assert.True(MainWindow.PassesFilter(theirs, EventFilterMode.ParticipantOnly));
    }
}
