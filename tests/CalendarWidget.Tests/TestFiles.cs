using System.Text;
using CalendarWidget;
using Xunit;

// AppSettings and every file path are process-wide (beside the test assembly), so no two tests run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CalendarWidget.Tests;

/// <summary>Removes the program's files beside the test assembly and puts the settings back to their defaults.</summary>
internal static class TestFiles
{
    public static void Reset()
    {
        AppSettings.TryImportSettingsJson("{}", out _);
        foreach (var name in new[] { "raspisanie_", "calendarwidget_", CredentialsService.PasswordFileName })
            foreach (var file in Directory.GetFiles(AppContext.BaseDirectory, name + "*"))
                File.Delete(file);
    }

    public static void Write(string name, string text)
        => File.WriteAllText(Path.Combine(AppContext.BaseDirectory, name), text, Encoding.UTF8);
}

internal static class Loopback
{
    public static int FreePort()
    {
        var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
