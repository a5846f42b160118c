namespace CalendarWidget;

/// <summary>
/// Текущая погода одной строкой из текстового API wttr.in: для города или, если он пуст, для места,
/// откуда пришёл запрос (по IP).
/// </summary>
public static class WeatherService
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    /// <summary>
    /// For example "+5°C Ясно". Null when the service cannot be reached, answers with an error
    /// (an unknown place) or sends nothing.
    /// </summary>
    public static async Task<string?> GetCurrentAsync(string city)
    {
        try
        {
            var url = AppSettings.WeatherUrl.TrimEnd('/') + "/" + Uri.EscapeDataString(city.Trim()) + "?format=%t+%C&lang=ru&m";
            using var resp = await Http.GetAsync(url);
            if (!resp.IsSuccessStatusCode)
                return null;
            var text = (await resp.Content.ReadAsStringAsync()).Trim();
            return text.Length > 0 ? text : null;
        }
        catch
        {
            return null;
        }
    }
}
