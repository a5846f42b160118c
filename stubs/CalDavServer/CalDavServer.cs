// Stand-in for Yandex's CalDAV server (it cannot be reached here): an HttpListener on 127.0.0.1 with
// Yandex's layout — principal /principals/users/{login}/, calendar-home-set /calendars/{login}/, one
// collection per subfolder of the data folder, one .ics resource per file in it. Basic auth is checked;
// PROPFIND answers by path and Depth (a body whose root is not a DAV: propfind gets 400, as a real
// server refuses it); GET sends an ETag; PUT honours If-Match (412 on a stale tag) and writes the new
// body to the file.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;

namespace CalDavServer;

public sealed class CalDavServer : IDisposable
{
    private static readonly XNamespace D = "DAV:";
    private static readonly XNamespace C = "urn:ietf:params:xml:ns:caldav";
    private readonly HttpListener _listener = new();
    private readonly string _login;
    private readonly string _password;
    private readonly string _folder;

    /// <summary>Raised with the path of each .ics resource right after a GET of it is answered,
    /// before the next request is read (requests are served one at a time).</summary>
    public event Action<string>? ResourceServed;

    public string BaseUrl { get; }
    private string PrincipalPath => $"/principals/users/{_login}/";
    private string HomePath => $"/calendars/{_login}/";

    public CalDavServer(int port, string login, string password, string folder)
    {
        (_login, _password, _folder) = (login, password, folder);
        BaseUrl = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(BaseUrl);
    }

    public static async Task Main(string[] args)
    {
        if (args.Length != 4)
        {
            Console.WriteLine("usage: CalDavServer <port> <login> <password> <folder of collection subfolders with .ics files>");
            return;
        }
        using var server = new CalDavServer(int.Parse(args[0]), args[1], args[2], args[3]);
        server.Start();
        Console.WriteLine($"CalDAV stand-in on {server.BaseUrl} for {args[1]}; Ctrl+C stops it.");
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
            string? served = null;
            try { served = Handle(ctx.Request, ctx.Response); }
            catch { ctx.Response.StatusCode = 500; }
            finally { ctx.Response.Close(); }
            if (served != null)
                ResourceServed?.Invoke(served);
        }
    }

    /// <summary>Answers one request; returns the path of a resource sent by GET.</summary>
    private string? Handle(HttpListenerRequest req, HttpListenerResponse resp)
    {
        if (req.Headers["Authorization"] != "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(_login + ":" + _password)))
        {
            resp.StatusCode = 401;
            resp.AddHeader("WWW-Authenticate", "Basic realm=\"caldav\"");
            return null;
        }

        var path = Uri.UnescapeDataString(req.Url!.AbsolutePath);
        var file = ResourceFile(path);
        switch (req.HttpMethod)
        {
            case "PROPFIND" when !IsPropFindBody(req):
                Send(resp, 400, "text/plain", "The request body must be a DAV: propfind element");
                return null;
            case "PROPFIND":
                // Every PROPFIND here answers with a fixed set of properties for each path,
                // whatever the body asked for, and treats any Depth other than 0, infinity
                // included, as 1. A WebDAV server returns only the requested properties, with a
                // 404 propstat for those it lacks.
                var responses = PropFind(path, req.Headers["Depth"] == "0" ? 0 : 1);
                if (responses == null)
                {
                    resp.StatusCode = 404;
                    return null;
                }
                Send(resp, 207, "application/xml", new XDocument(new XElement(D + "multistatus",
                    new XAttribute(XNamespace.Xmlns + "d", D), new XAttribute(XNamespace.Xmlns + "c", C), responses)).ToString());
                return null;
            case "GET" when file != null && File.Exists(file):
                var body = File.ReadAllText(file, Encoding.UTF8);
                resp.AddHeader("ETag", ETag(body));
                Send(resp, 200, "text/calendar", body);
                return path;
            case "PUT" when file != null && Directory.Exists(Path.GetDirectoryName(file)):
                var ifMatch = req.Headers["If-Match"];
                var exists = File.Exists(file);
                if (ifMatch != null && (!exists || ifMatch != ETag(File.ReadAllText(file, Encoding.UTF8))))
                {
                    Send(resp, 412, "text/plain", "ETag does not match");
                    return null;
                }
                using (var reader = new StreamReader(req.InputStream, Encoding.UTF8))
                {
                    var newBody = reader.ReadToEnd();
                    File.WriteAllText(file, newBody, Encoding.UTF8);
                    resp.AddHeader("ETag", ETag(newBody));
                }
                resp.StatusCode = exists ? 204 : 201;
                return null;
            default:
                // REPORT, which CalDAV servers support for calendar-query and calendar-multiget,
                // gets 405 in this stub.
                resp.StatusCode = req.HttpMethod is "GET" or "PUT" ? 404 : 405;
                return null;
        }
    }

    /// <summary>An empty body (all properties) or an XML body whose root is {DAV:}propfind.</summary>
    private static bool IsPropFindBody(HttpListenerRequest req)
    {
        using var reader = new StreamReader(req.InputStream, Encoding.UTF8);
        var body = reader.ReadToEnd();
        return string.IsNullOrWhiteSpace(body) || XDocument.Parse(body).Root?.Name == D + "propfind";
    }

    /// <summary>The responses for a path at a depth; null for an unknown path.</summary>
    private List<XElement>? PropFind(string path, int depth)
    {
        if (path == "/")
            return new() { Response("/", new XElement(D + "resourcetype", new XElement(D + "collection")), Principal()) };
        if (path == PrincipalPath)
            return new() { Response(path, new XElement(D + "resourcetype", new XElement(D + "principal")), Principal(),
                new XElement(C + "calendar-home-set", new XElement(D + "href", HomePath))) };
        if (path == HomePath)
        {
            var list = new List<XElement> { Response(path, new XElement(D + "resourcetype", new XElement(D + "collection"))) };
            if (depth > 0)
                list.AddRange(Directory.GetDirectories(_folder).Order().Select(dir => Collection(HomePath + Path.GetFileName(dir) + "/")));
            return list;
        }

        var collection = CollectionFolder(path);
        // In this stub a PROPFIND on a resource path ending in .ics gets 404, whereas a WebDAV
        // server answers it with the resource's properties in a 207.
        if (collection == null || !path.EndsWith('/'))
            return null;
        var result = new List<XElement> { Collection(path) };
        if (depth > 0)
            result.AddRange(Directory.GetFiles(collection, "*.ics").Order().Select(f => Response(path + Path.GetFileName(f),
                new XElement(D + "resourcetype"),
                new XElement(D + "getcontenttype", "text/calendar; charset=utf-8"),
                new XElement(D + "getetag", ETag(File.ReadAllText(f, Encoding.UTF8))))));
        return result;
    }

    private XElement Principal() => new(D + "current-user-principal", new XElement(D + "href", PrincipalPath));

    private static XElement Collection(string href) => Response(href,
        new XElement(D + "resourcetype", new XElement(D + "collection"), new XElement(C + "calendar")),
        new XElement(D + "displayname", href.TrimEnd('/').Split('/').Last()));

    private static XElement Response(string href, params XElement[] props)
        => new(D + "response", new XElement(D + "href", href),
            new XElement(D + "propstat", new XElement(D + "prop", props), new XElement(D + "status", "HTTP/1.1 200 OK")));

    /// <summary>The folder of a collection path /calendars/{login}/{name}/..., or null.</summary>
    private string? CollectionFolder(string path)
    {
        if (!path.StartsWith(HomePath, StringComparison.Ordinal))
            return null;
        var name = path[HomePath.Length..].Split('/')[0];
        var dir = Path.Combine(_folder, name);
        return name.Length > 0 && !name.StartsWith('.') && Directory.Exists(dir) ? dir : null;
    }

    /// <summary>The file of a resource path /calendars/{login}/{name}/{file}.ics, or null.</summary>
    private string? ResourceFile(string path)
    {
        var dir = CollectionFolder(path);
        var name = path[(path.LastIndexOf('/') + 1)..];
        return dir != null && name.EndsWith(".ics", StringComparison.OrdinalIgnoreCase)
               && path == HomePath + Path.GetFileName(dir) + "/" + name && !name.StartsWith('.')
            ? Path.Combine(dir, name)
            : null;
    }

    private static string ETag(string body)
        => "\"" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(body)))[..16].ToLowerInvariant() + "\"";

    private static void Send(HttpListenerResponse resp, int status, string type, string body)
    {
        var bytes = Encoding.UTF8.GetBytes(body);
        resp.StatusCode = status;
        resp.ContentType = type + (type.Contains("charset") ? "" : "; charset=utf-8");
        resp.ContentLength64 = bytes.Length;
        resp.OutputStream.Write(bytes);
    }
}
