/*
 * Tests how AppSettings loads, saves, imports and exports, using settings files beside the test
 * assembly. Each test starts and ends with TestFiles.Reset, which restores the defaults and
 * deletes those files. Together the tests show four things: Load falls back to the calendarwidget_
 * file only until raspisanie_settings.json exists; bad JSON leaves the current values alone;
 * out-of-range values are replaced on both Load and import; and an export fed back through import
 * reproduces itself.
 */
using CalendarWidget;
using Xunit;

namespace CalendarWidget.Tests;

public class SettingsTests : IDisposable
{
    public SettingsTests() => TestFiles.Reset();

    public void Dispose() => TestFiles.Reset();

    [Fact]
    public void LegacyFileIsReadUntilTheNewOneIsSaved()
    {
        // Reset deleted raspisanie_settings.json, so Load has only the older-named file to read.
        TestFiles.Write("calendarwidget_settings.json", "{ \"SchemeId\": \"mint\", \"ListFontSize\": 16 }");
        AppSettings.Load();
        Assert.Equal("mint", AppSettings.GetScheme().Id);
        Assert.Equal(16, AppSettings.ListFontSize);

        AppSettings.SchemeId = "sky";
        AppSettings.Save();
        Assert.True(File.Exists(Path.Combine(AppContext.BaseDirectory, "raspisanie_settings.json")));
        // The legacy file now says "rose", but Load still returns "sky", so the newly saved file
        // wins once it exists.
        TestFiles.Write("calendarwidget_settings.json", "{ \"SchemeId\": \"rose\" }");
        AppSettings.Load();
        Assert.Equal("sky", AppSettings.SchemeId);
    }

    [Fact]
    public void MalformedFileKeepsTheValues()
    {
        AppSettings.ListDensity = 2;
        // The JSON is cut off after a comma, so parsing fails and ListDensity must stay at the 2
        // set above.
        TestFiles.Write("raspisanie_settings.json", "{ \"ListDensity\": 0, ");
        AppSettings.Load();
        Assert.Equal(2, AppSettings.ListDensity);
    }

    /// <summary>
    /// Every value is out of range or null; AssertNormalised gives what each must become, for
    /// example Opacity 0.2 becomes 0.5 and ListDensity 5 becomes 2.
    /// </summary>
    private const string OutOfRange = "{ \"Opacity\": 0.2, \"SchemeId\": null, \"WeatherRefreshMinutes\": 10, \"EventFilter\": 7, " +
                                      "\"ListFontSize\": 13, \"ListDensity\": 5, \"WeatherCity\": null, \"SoonSoundId\": null }";

    private static void AssertNormalised()
    {
        Assert.Equal(0.5, AppSettings.Opacity);
        Assert.Equal("light", AppSettings.SchemeId);
        Assert.Equal(15, AppSettings.WeatherRefreshMinutes);
        Assert.Equal(EventFilterMode.All, AppSettings.EventFilter);
        Assert.Equal(14, AppSettings.ListFontSize);
        Assert.Equal(2, AppSettings.ListDensity);
        Assert.Equal("", AppSettings.WeatherCity);
        Assert.Equal("p01", AppSettings.SoonSoundId);
    }

    [Fact]
    public void OutOfRangeValuesAreNormalisedOnLoad()
    {
        TestFiles.Write("raspisanie_settings.json", OutOfRange);
        AppSettings.Load();
        AssertNormalised();
    }

    [Fact]
    public void OutOfRangeValuesAreNormalisedOnImport()
    {
        Assert.True(AppSettings.TryImportSettingsJson(OutOfRange, out _));
        AssertNormalised();
    }

    [Fact]
    public void ExportThenImportGivesTheSameSettings()
    {
        AppSettings.Opacity = 0.75;
        AppSettings.SchemeId = "dark";
        AppSettings.SoundsEnabled = false;
        AppSettings.OrganizerSoundId = "p07";
        AppSettings.WeatherRefreshMinutes = 60;
        // The surrounding spaces are deliberate, since the city must come back trimmed as
        // "Казань".
        AppSettings.WeatherCity = "  Казань ";
        AppSettings.EventFilter = EventFilterMode.ParticipantOnly;
        AppSettings.UseDarkTheme = true;
        var exported = AppSettings.ExportSettingsJson();

        // Reset imports "{}" itself, so it runs before the handler is attached and only the one
        // import below is counted.
        TestFiles.Reset();
        var saved = 0;
        AppSettings.SettingsSaved += Count;
        try
        {
            Assert.True(AppSettings.TryImportSettingsJson(exported, out var error));
            Assert.Null(error);
        }
        finally
        {
            AppSettings.SettingsSaved -= Count;
        }

        Assert.Equal(exported, AppSettings.ExportSettingsJson());
        Assert.Equal("Казань", AppSettings.WeatherCity);
        Assert.Equal(EventFilterMode.ParticipantOnly, AppSettings.EventFilter);
        // The import must raise SettingsSaved exactly once.
        Assert.Equal(1, saved);
        void Count() => saved++;
    }

    [Theory]
    [InlineData("null")]
    [InlineData("{ \"Opacity\": ")]
    public void BadImportReturnsFalseWithAMessageAndKeepsTheValues(string json)
    {
        AppSettings.ListFontSize = 16;
        Assert.False(AppSettings.TryImportSettingsJson(json, out var error));
        Assert.False(string.IsNullOrEmpty(error));
        Assert.Equal(16, AppSettings.ListFontSize);
    }
}
