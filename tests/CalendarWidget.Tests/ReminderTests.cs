/*
 * Checks MainWindow.DueReminder, which takes an event, the current moment and a postponement, and
 * gives the reminder due then, if any, with its sound id and due moment. The constructor gives the
 * soon, organizer and participant sounds the distinct ids p05, p06 and p07, so each assertion
 * shows which tone was chosen.
 */
using CalendarWidget;
using Xunit;

namespace CalendarWidget.Tests;

public class ReminderTests : IDisposable
{
    private static readonly DateTime Start = DateTime.Today.AddHours(12);

    public ReminderTests()
    {
        TestFiles.Reset();
        AppSettings.SoonSoundId = "p05";
        AppSettings.OrganizerSoundId = "p06";
        AppSettings.ParticipantSoundId = "p07";
    }

    public void Dispose() => TestFiles.Reset();

    private static CalendarEvent Event(bool organizer, bool allDay = false)
        => new() { Summary = "x", Start = Start, End = Start.AddHours(1), IsOrganizer = organizer, IsAllDay = allDay };

    /// <summary>
    /// The moment is given in minutes from the event's start. For example, -5 means five minutes
    /// before noon.
    /// </summary>
    private static string? Due(CalendarEvent ev, double minutesFromStart, double postponedMinutes = 0)
        => MainWindow.DueReminder(ev, Start.AddMinutes(minutesFromStart), TimeSpan.FromMinutes(postponedMinutes))?.SoundId;

    [Fact]
    public void ToneBeforeAtAndAfterTheStart()
    {
        var mine = Event(organizer: true);
        // The expected windows: none at six minutes before; the soon tone p05 from five minutes
        // before until just before the start; at the start and half a minute after, p06 for an
        // organizer or p07 for a participant; nothing from one minute after.
        Assert.Null(Due(mine, -6));
        Assert.Equal("p05", Due(mine, -5));
        Assert.Equal("p05", Due(mine, -0.5));
        Assert.Equal("p06", Due(mine, 0));
        Assert.Equal("p07", Due(Event(organizer: false), 0.5));
        Assert.Null(Due(mine, 1));
        Assert.Null(Due(mine, 20));
    }

    [Fact]
    public void SoundsOffOrAllDayGiveNoTone()
    {
        // An all-day event gets no tone even at its start. With SoundsEnabled false, no tone is
        // given either before or at the start.
        Assert.Null(Due(Event(organizer: true, allDay: true), 0));
        AppSettings.SoundsEnabled = false;
        Assert.Null(Due(Event(organizer: true), -1));
        Assert.Null(Due(Event(organizer: false), 0));
    }

    [Fact]
    public void PostponementMovesTheTonesAndTheirDueMoment()
    {
        var mine = Event(organizer: true);
        var first = MainWindow.DueReminder(mine, Start.AddMinutes(-1), TimeSpan.Zero);
        // A 10-minute postponement shifts both windows. At six minutes after the start, which is
        // four minutes before the shifted start, the soon tone is due again at a different DueAt.
        // At the original start nothing is due, and at ten minutes after it the organizer tone is
        // due.
        var again = MainWindow.DueReminder(mine, Start.AddMinutes(6), TimeSpan.FromMinutes(10));
        Assert.Equal("p05", again?.SoundId);
        Assert.NotEqual(first?.DueAt, again?.DueAt);
        Assert.Null(Due(mine, 0, postponedMinutes: 10));
        Assert.Equal("p06", Due(mine, 10, postponedMinutes: 10));
    }
}
