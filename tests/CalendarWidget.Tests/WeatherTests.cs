/*
 * Runs a local WeatherServer on a free loopback port that serves fixed temperature and description
 * pairs, and points AppSettings.WeatherUrl at it. The tests check that WeatherService joins the
 * two with a space, and that an unknown city yields null.
 */
using CalendarWidget;
using Xunit;
using Server = WeatherServer.WeatherServer;

namespace CalendarWidget.Tests;

public class WeatherTests : IDisposable
{
    private readonly Server _server = new(Loopback.FreePort(), new Dictionary<string, (string, string)>
    {
        ["Казань"] = ("-3°C", "Облачно"),
        ["127.0.0.1"] = ("+1°C", "Ясно")
    });

    public WeatherTests()
    {
        TestFiles.Reset();
        _server.Start();
        AppSettings.WeatherUrl = _server.BaseUrl;
    }

    public void Dispose()
    {
        _server.Dispose();
        TestFiles.Reset();
    }

    [Fact]
    public async Task WeatherForACity()
        => Assert.Equal("-3°C Облачно", await WeatherService.GetCurrentAsync("Казань"));

    [Fact]
    public async Task EmptyCityMeansByIp()
        => Assert.Equal("+1°C Ясно", await WeatherService.GetCurrentAsync(""));

    [Fact]
    public async Task UnknownCityGivesNull()
        => Assert.Null(await WeatherService.GetCurrentAsync("Атлантида"));
}
