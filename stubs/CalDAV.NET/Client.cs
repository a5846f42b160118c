// Stand-in for the CalDAV.NET NuGet package (not served here). It holds only what
// CalendarWidget.CalendarService calls: a client that finds the user's principal and calendars over
// CalDAV (PROPFIND with Basic auth) and reads each calendar's .ics resources (GET, parsed with Ical.Net).
using System.Net.Http.Headers;
using System.Text;
using System.Xml.Linq;
using CalDAV.NET.Interfaces;

namespace CalDAV.NET.Interfaces
{
    public interface ICalendar
    {
        /// <summary>Server path of the collection (or of the principal, for the default calendar).</summary>
        string Uri { get; }
        IEnumerable<Event> Events { get; }
    }
}

namespace CalDAV.NET
{
    public sealed class Event
    {
        public DateTime Start { get; init; }
        public DateTime End { get; init; }
        public string Summary { get; init; } = "";
        public string? Location { get; init; }
    }

    public sealed class Calendar : ICalendar
    {
        public string Uri { get; init; } = "";
        public IEnumerable<Event> Events { get; init; } = Array.Empty<Event>();
    }

    public sealed class Client
    {
        private static readonly XNamespace Dav = "DAV:";
        private static readonly XNamespace CalDav = "urn:ietf:params:xml:ns:caldav";
        private readonly HttpClient _http;

        public Client(Uri uri, string user, string password)
        {
            _http = new HttpClient { BaseAddress = uri };
            _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic",
                Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + password)));
        }

        /// <summary>The user's principal, as a calendar; null when the server refuses or names none.</summary>
        public async Task<ICalendar?> GetDefaultCalendarAsync()
        {
            var principal = await FindHrefAsync("/", "current-user-principal", Dav);
            return principal == null ? null : await GetCalendarAsync(principal);
        }

        /// <summary>The calendar collections under the principal's calendar-home-set (listing only:
        /// GetCalendarAsync loads a calendar's events). Empty when the server refuses.</summary>
        public async Task<IEnumerable<ICalendar>> GetCalendarsAsync()
        {
            var principal = await FindHrefAsync("/", "current-user-principal", Dav);
            var home = principal == null ? null : await FindHrefAsync(principal, "calendar-home-set", CalDav);
            if (home == null)
                return Array.Empty<ICalendar>();
            var homePath = new Uri(_http.BaseAddress!, home).AbsolutePath;
            var doc = await PropFindAsync(homePath, "1", new XElement(Dav + "resourcetype"));
            return Responses(doc)
                .Where(r => r.href.TrimEnd('/') != homePath.TrimEnd('/')
                            && r.response.Descendants(CalDav + "calendar").Any())
                .Select(r => (ICalendar)new Calendar { Uri = r.href })
                .ToList();
        }

        /// <summary>Loads the calendar at a server path with the events of all its .ics resources.</summary>
        public async Task<ICalendar?> GetCalendarAsync(string uri)
        {
            var path = new Uri(_http.BaseAddress!, uri).AbsolutePath;
            var doc = await PropFindAsync(path, "1", new XElement(Dav + "getetag"));
            if (doc == null)
                return null;
            var events = new List<Event>();
            foreach (var (href, _) in Responses(doc).Where(r => r.href.EndsWith(".ics", StringComparison.OrdinalIgnoreCase)))
            {
                using var resp = await _http.GetAsync(href);
                if (!resp.IsSuccessStatusCode)
                    continue;
                var ical = Ical.Net.Calendar.Load(await resp.Content.ReadAsStringAsync());
                foreach (var ev in ical?.Events ?? Enumerable.Empty<Ical.Net.CalendarComponents.CalendarEvent>())
                {
                    if (ev.Start == null)
                        continue;
                    events.Add(new Event
                    {
                        Start = AsDateTime(ev.Start),
                        End = AsDateTime(ev.End ?? ev.Start),
                        Summary = ev.Summary ?? "",
                        Location = ev.Location
                    });
                }
            }
            return new Calendar { Uri = path, Events = events };
        }

        /// <summary>A floating time (no TZID, no Z) is system local time; any other is given in UTC.</summary>
        private static DateTime AsDateTime(Ical.Net.DataTypes.CalDateTime time)
            => time.IsFloating ? DateTime.SpecifyKind(time.Value, DateTimeKind.Local) : time.AsUtc;

        private async Task<string?> FindHrefAsync(string path, string property, XNamespace ns)
        {
            var doc = await PropFindAsync(path, "0", new XElement(ns + property));
            return doc?.Descendants(ns + property).Elements(Dav + "href").FirstOrDefault()?.Value.Trim();
        }

        /// <summary>Null when the server answers with an error status (for example 401).</summary>
        private async Task<XDocument?> PropFindAsync(string path, string depth, XElement prop)
        {
            var body = new XDocument(new XElement(Dav + "propfind",
                new XAttribute(XNamespace.Xmlns + "d", Dav), new XAttribute(XNamespace.Xmlns + "c", CalDav),
                new XElement(Dav + "prop", prop)));
            using var req = new HttpRequestMessage(new HttpMethod("PROPFIND"), path)
            {
                Content = new StringContent(body.ToString(), Encoding.UTF8, "application/xml")
            };
            req.Headers.Add("Depth", depth);
            using var resp = await _http.SendAsync(req);
            return resp.IsSuccessStatusCode ? XDocument.Parse(await resp.Content.ReadAsStringAsync()) : null;
        }

        private static IEnumerable<(string href, XElement response)> Responses(XDocument? doc)
            => doc == null
                ? Enumerable.Empty<(string, XElement)>()
                : doc.Descendants(Dav + "response")
                    .Select(r => (href: r.Element(Dav + "href")?.Value.Trim() ?? "", response: r))
                    .Where(r => r.href.Length > 0);
    }
}
