// Stand-in for the wttr.in weather service (it cannot be reached here): an HttpListener on 127.0.0.1
// that answers GET /{city}?format=… from a table given at start (city or IP → temperature and
// condition), filling %t and %C in the format; GET /?format=… looks up the caller's IP; an unknown
// place gets 404.
using System.Net;
using System.Text;

namespace WeatherServer;

public sealed class WeatherServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly Dictionary<string, (string Temperature, string Condition)> _table;

    public string BaseUrl { get; }

    public WeatherServer(int port, IDictionary<string, (string Temperature, string Condition)> table)
    {
        _table = new(table, StringComparer.OrdinalIgnoreCase);
        BaseUrl = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(BaseUrl);
    }

    /// <summary>The table file has a line a place: place, temperature and condition, separated by tabs.</summary>
    public static async Task Main(string[] args)
    {
        if (args.Length != 2)
        {
            Console.WriteLine("usage: WeatherServer <port> <table file: place<TAB>temperature<TAB>condition a line>");
            return;
        }
        var table = File.ReadAllLines(args[1], Encoding.UTF8)
            .Select(line => line.Split('\t'))
            .Where(cells => cells.Length == 3)
            .ToDictionary(cells => cells[0].Trim(), cells => (cells[1].Trim(), cells[2].Trim()));
        using var server = new WeatherServer(int.Parse(args[0]), table);
        server.Start();
        Console.WriteLine($"Weather stand-in on {server.BaseUrl} with {table.Count} places; Ctrl+C stops it.");
        await Task.Delay(Timeout.Infinite);
    }

    public void Start()
    {
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public void Dispose() => _listener.Close();

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); }
            catch { return; }
            try
            {
                var place = Uri.UnescapeDataString(ctx.Request.Url!.AbsolutePath.Trim('/'));
                if (place.Length == 0)
                    place = ctx.Request.RemoteEndPoint.Address.ToString();
                var (status, body) = ctx.Request.HttpMethod != "GET" ? (405, "")
                    : _table.TryGetValue(place, out var weather)
                        ? (200, (ctx.Request.QueryString["format"] ?? "%t %C").Replace("%t", weather.Temperature).Replace("%C", weather.Condition))
                        : (404, "Unknown location: " + place);
                var bytes = Encoding.UTF8.GetBytes(body + "\n");
                ctx.Response.StatusCode = status;
                ctx.Response.ContentType = "text/plain; charset=utf-8";
                ctx.Response.OutputStream.Write(bytes);
            }
            catch
            {
                ctx.Response.StatusCode = 500;
            }
            finally
            {
                ctx.Response.Close();
            }
        }
    }
}
