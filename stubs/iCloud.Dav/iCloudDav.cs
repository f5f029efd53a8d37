// Replacement for the iCloud.Dav CalDAV client library (not served by any registry): a small CalDAV
// client over HTTP with only the types and members the app calls. It signs in with Basic
// authentication, discovers the calendar home with PROPFIND, lists calendars (PROPFIND), creates
// them (MKCALENDAR), lists events (REPORT calendar-query) and writes or deletes them (PUT, DELETE).
// The server is iCloud's CalDAV address unless ICLOUD_CALDAV_URL names another (e.g. a local Radicale).
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Xml.Linq;
using Ical.Net.CalendarComponents;
using Ical.Net.Serialization;
using iCloud.Dav.Auth;
using iCloud.Dav.Auth.Shared.Services;
using iCloud.Dav.Calendar.DataTypes;
using iCloud.Dav.Core;
using iCloud.Dav.Core.Request;
using iCloud.Dav.Core.Response;

namespace iCloud.Dav.Auth.Shared.Services
{
    /// <summary>Where a sign-in keeps what it found out (the calendar home of a user).</summary>
    public interface IDataStore
    {
        Task StoreAsync(string key, string value);
        Task ClearAsync();
    }
}

namespace iCloud.Dav.Auth.Store
{
    /// <summary>A folder of small files, one per key; a relative folder lies under the user's application data.</summary>
    public class FileDataStore : IDataStore
    {
        public FileDataStore(string folder, bool fullPath = false)
        {
            FolderPath = fullPath ? folder : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), folder);
            Directory.CreateDirectory(FolderPath);
        }

        public string FolderPath { get; }

        public Task StoreAsync(string key, string value)
        {
            File.WriteAllText(Path.Combine(FolderPath, key), value);
            return Task.CompletedTask;
        }

        public Task ClearAsync()
        {
            if (Directory.Exists(FolderPath))
            {
                foreach (var file in Directory.GetFiles(FolderPath))
                    File.Delete(file);
            }
            return Task.CompletedTask;
        }
    }
}

namespace iCloud.Dav.Auth
{
    /// <summary>The signed-in user: Basic authentication and the calendar home found at sign-in.</summary>
    public class UserCredential
    {
        internal UserCredential(NetworkCredential credential, Uri calendarHome)
        {
            Credential = credential;
            CalendarHome = calendarHome;
        }

        internal NetworkCredential Credential { get; }

        public Uri CalendarHome { get; }

        internal AuthenticationHeaderValue Authorization =>
            new("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes($"{Credential.UserName}:{Credential.Password}")));
    }

    public static class AuthorizationBroker
    {
        /// <summary>iCloud's CalDAV server, or the one ICLOUD_CALDAV_URL names.</summary>
        public static Uri ServerUri =>
            new(Environment.GetEnvironmentVariable("ICLOUD_CALDAV_URL") is { Length: > 0 } url ? url : "https://caldav.icloud.com/");

        /// <summary>
        /// Signs in: finds the user's principal and its calendar home with PROPFIND. A wrong
        /// password fails here with an ICloudApiException carrying the server's 401.
        /// </summary>
        public static async Task<UserCredential> AuthorizeAsync(string user, NetworkCredential credential, IDataStore dataStore, CancellationToken cancellationToken)
        {
            var signIn = new UserCredential(credential, ServerUri);
            var principal = await FindHrefAsync(signIn, ServerUri, "<D:current-user-principal/>", "{DAV:}current-user-principal", cancellationToken).ConfigureAwait(false);
            var home = await FindHrefAsync(signIn, principal, "<C:calendar-home-set/>", $"{{{DavClient.CalDav}}}calendar-home-set", cancellationToken).ConfigureAwait(false);
            await dataStore.StoreAsync(user, $"{credential.UserName}\n{home}").ConfigureAwait(false);
            return new UserCredential(credential, home);
        }

        private static async Task<Uri> FindHrefAsync(UserCredential credential, Uri target, string property, string propertyName, CancellationToken cancellationToken)
        {
            var body = $"<D:propfind xmlns:D=\"DAV:\" xmlns:C=\"{DavClient.CalDav}\"><D:prop>{property}</D:prop></D:propfind>";
            var responses = await DavClient.MultiStatusAsync(credential, new HttpMethod("PROPFIND"), target, body, "0", cancellationToken).ConfigureAwait(false);
            var href = responses.Select(response => response.Property(propertyName)?.Element("{DAV:}href")?.Value).FirstOrDefault(value => !string.IsNullOrEmpty(value));
            return href == null
                ? throw new ICloudApiException(new HttpResponseMessage(HttpStatusCode.NotFound), $"The CalDAV server did not name the {propertyName} of {target}.")
                : new Uri(target, href);
        }
    }
}

namespace iCloud.Dav.Core
{
    public abstract class BaseClientService : IDisposable
    {
        protected BaseClientService(Initializer initializer)
        {
            Credential = initializer.HttpClientInitializer ?? throw new ArgumentException("A signed-in credential is required.", nameof(initializer));
        }

        public UserCredential Credential { get; }

        public class Initializer
        {
            public UserCredential HttpClientInitializer { get; set; }
        }

        public virtual void Dispose()
        {
        }
    }

    /// <summary>An HTTP failure of a CalDAV request; ResponseMessage always carries the status.</summary>
    public class ICloudApiException : Exception
    {
        public ICloudApiException(HttpResponseMessage responseMessage, string message) : base(message) => ResponseMessage = responseMessage;

        public HttpResponseMessage ResponseMessage { get; }
    }

    /// <summary>What the server answered to a written event.</summary>
    public class CalendarEntry
    {
        public string Href { get; set; }
        public string ETag { get; set; }
    }

    /// <summary>The HTTP side shared by every request.</summary>
    internal static class DavClient
    {
        internal const string CalDav = "urn:ietf:params:xml:ns:caldav";
        internal const string Apple = "http://apple.com/ns/ical/";
        // HttpWebRequest underneath: Mono's own HTTP connection code intermittently fails to read
        // the HTTP/1.0 answers of some CalDAV servers (Radicale) whose status line arrives apart.
        private static readonly HttpClient Client = new(new WebRequestHandler());

        internal static async Task<HttpResponseMessage> SendAsync(UserCredential credential, HttpMethod method, Uri uri, string body, string contentType,
            string depth = null, (string Name, string Value) header = default, CancellationToken cancellationToken = default)
        {
            using var request = new HttpRequestMessage(method, uri);
            request.Headers.Authorization = credential.Authorization;
            if (depth != null)
                request.Headers.Add("Depth", depth);
            if (header.Name != null)
                request.Headers.TryAddWithoutValidation(header.Name, header.Value);
            if (body != null)
                request.Content = new StringContent(body, Encoding.UTF8, contentType);
            var response = await Client.SendAsync(request, cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                throw new ICloudApiException(response, $"The CalDAV server answered {(int)response.StatusCode} {response.ReasonPhrase} to {method} {uri}.");
            return response;
        }

        internal static async Task<List<DavResponse>> MultiStatusAsync(UserCredential credential, HttpMethod method, Uri uri, string body, string depth, CancellationToken cancellationToken = default)
        {
            using var response = await SendAsync(credential, method, uri, body, "application/xml", depth, cancellationToken: cancellationToken).ConfigureAwait(false);
            var document = XDocument.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
            return document.Root.Elements("{DAV:}response").Select(element => new DavResponse(uri, element)).ToList();
        }
    }
}

namespace iCloud.Dav.Core.Response
{
    /// <summary>One resource of a 207 Multi-Status answer, with the properties the server found.</summary>
    public class DavResponse
    {
        private readonly List<XElement> _properties;

        internal DavResponse(Uri requestUri, XElement response)
        {
            Href = new Uri(requestUri, response.Element("{DAV:}href")?.Value ?? string.Empty);
            _properties = response.Elements("{DAV:}propstat")
                .Where(propstat => (propstat.Element("{DAV:}status")?.Value ?? string.Empty).Contains(" 200 "))
                .SelectMany(propstat => propstat.Element("{DAV:}prop")?.Elements() ?? Enumerable.Empty<XElement>())
                .ToList();
        }

        public Uri Href { get; }

        public XElement Property(string name) => _properties.FirstOrDefault(property => property.Name == name);

        public string Text(string name) => Property(name)?.Value is { Length: > 0 } value ? value : null;

        /// <summary>The last segment of the href, without a trailing slash or ".ics".</summary>
        public string Name => ResourceName(Href);

        internal static string ResourceName(Uri href)
        {
            var segment = Uri.UnescapeDataString(href.AbsolutePath.TrimEnd('/').Split('/').Last());
            return segment.EndsWith(".ics", StringComparison.OrdinalIgnoreCase) ? segment.Substring(0, segment.Length - 4) : segment;
        }
    }
}

namespace iCloud.Dav.Core.Request
{
    /// <summary>A request to the CalDAV server, run with ExecuteAsync or, blocking, Execute.</summary>
    public abstract class DavRequest<TResponse>
    {
        public TResponse Execute() => Task.Run(ExecuteAsync).GetAwaiter().GetResult();

        public abstract Task<TResponse> ExecuteAsync();
    }

    internal sealed class DelegateRequest<TResponse> : DavRequest<TResponse>
    {
        private readonly Func<Task<TResponse>> _execute;

        internal DelegateRequest(Func<Task<TResponse>> execute) => _execute = execute;

        public override Task<TResponse> ExecuteAsync() => _execute();
    }
}

namespace iCloud.Dav.Calendar.DataTypes
{
    public class CalendarList
    {
        public IList<CalendarListEntry> Items { get; set; } = new List<CalendarListEntry>();
    }

    public class CalendarListEntry
    {
        public string Id { get; set; }
        public string Summary { get; set; }
        public string Description { get; set; }
        public VTimeZone TimeZone { get; set; }
        public string Color { get; set; }
        public int Order { get; set; }
        public List<string> SupportedCalendarComponents { get; } = new();
    }

    /// <summary>A calendar event (an Ical.Net VEVENT) and where the server keeps it.</summary>
    public class Event : CalendarEvent
    {
        public string iCalUID => Uid;

        /// <summary>The resource name on the server (its file name without ".ics").</summary>
        public string Id { get; internal set; }

        internal Uri Href { get; set; }
    }

    public class Events
    {
        public IList<Event> Items { get; set; } = new List<Event>();
    }
}

namespace iCloud.Dav.Calendar.Services
{
    public class CalendarService : BaseClientService
    {
        public CalendarService(Initializer initializer) : base(initializer)
        {
            Calendars = new CalendarsResource(this);
            Events = new EventsResource(this);
        }

        public CalendarsResource Calendars { get; }

        public EventsResource Events { get; }

        internal Uri CalendarUri(string calendarId) => new(Credential.CalendarHome, Uri.EscapeDataString(calendarId) + "/");
    }

    public class CalendarsResource
    {
        private readonly CalendarService _service;

        internal CalendarsResource(CalendarService service) => _service = service;

        /// <summary>The calendar collections in the user's calendar home.</summary>
        public DavRequest<CalendarList> List() => new DelegateRequest<CalendarList>(async () =>
        {
            const string body = "<D:propfind xmlns:D=\"DAV:\" xmlns:C=\"" + DavClient.CalDav + "\" xmlns:A=\"" + DavClient.Apple + "\"><D:prop>" +
                "<D:resourcetype/><D:displayname/><C:calendar-description/><C:supported-calendar-component-set/><C:calendar-timezone/>" +
                "<A:calendar-color/><A:calendar-order/></D:prop></D:propfind>";
            var responses = await DavClient.MultiStatusAsync(_service.Credential, new HttpMethod("PROPFIND"), _service.Credential.CalendarHome, body, "1").ConfigureAwait(false);
            var list = new CalendarList();
            foreach (var response in responses.Where(response => response.Property("{DAV:}resourcetype")?.Element($"{{{DavClient.CalDav}}}calendar") != null))
            {
                var entry = new CalendarListEntry
                {
                    Id = response.Name,
                    Summary = response.Text("{DAV:}displayname"),
                    Description = response.Text($"{{{DavClient.CalDav}}}calendar-description"),
                    Color = response.Text($"{{{DavClient.Apple}}}calendar-color"),
                    Order = int.TryParse(response.Text($"{{{DavClient.Apple}}}calendar-order"), out var order) ? order : 0,
                    TimeZone = response.Text($"{{{DavClient.CalDav}}}calendar-timezone") is string timeZone ? Ical.Net.Calendar.Load(timeZone)?.TimeZones.FirstOrDefault() : null,
                };
                entry.SupportedCalendarComponents.AddRange(response.Property($"{{{DavClient.CalDav}}}supported-calendar-component-set")?
                    .Elements($"{{{DavClient.CalDav}}}comp").Select(comp => (string)comp.Attribute("name")) ?? new[] { "VEVENT", "VTODO" });
                list.Items.Add(entry);
            }
            return list;
        });

        /// <summary>Creates the calendar collection {home}/{entry.Id}/ with the entry's properties.</summary>
        public DavRequest<CalendarListEntry> Insert(CalendarListEntry entry) => new DelegateRequest<CalendarListEntry>(async () =>
        {
            string Escape(string text) => System.Security.SecurityElement.Escape(text ?? string.Empty);
            var timeZone = string.Empty;
            if (entry.TimeZone != null)
            {
                var calendar = new Ical.Net.Calendar();
                calendar.AddTimeZone(entry.TimeZone);
                timeZone = $"<C:calendar-timezone>{Escape(new CalendarSerializer().SerializeToString(calendar))}</C:calendar-timezone>";
            }
            var body = $"<C:mkcalendar xmlns:D=\"DAV:\" xmlns:C=\"{DavClient.CalDav}\" xmlns:A=\"{DavClient.Apple}\"><D:set><D:prop>" +
                $"<D:displayname>{Escape(entry.Summary)}</D:displayname><C:calendar-description>{Escape(entry.Description)}</C:calendar-description>{timeZone}" +
                $"<A:calendar-color>{Escape(entry.Color)}</A:calendar-color><A:calendar-order>{entry.Order}</A:calendar-order>" +
                $"<C:supported-calendar-component-set>{string.Concat(entry.SupportedCalendarComponents.Select(name => $"<C:comp name=\"{Escape(name)}\"/>"))}</C:supported-calendar-component-set>" +
                "</D:prop></D:set></C:mkcalendar>";
            (await DavClient.SendAsync(_service.Credential, new HttpMethod("MKCALENDAR"), _service.CalendarUri(entry.Id), body, "application/xml").ConfigureAwait(false)).Dispose();
            return entry;
        });
    }

    public class EventsResource
    {
        private readonly CalendarService _service;

        internal EventsResource(CalendarService service) => _service = service;

        /// <summary>Every event of the calendar (no time range, recurrences not expanded).</summary>
        public DavRequest<Events> List(string calendarId) => new DelegateRequest<Events>(async () =>
        {
            const string body = "<C:calendar-query xmlns:D=\"DAV:\" xmlns:C=\"" + DavClient.CalDav + "\"><D:prop><D:getetag/><C:calendar-data/></D:prop>" +
                "<C:filter><C:comp-filter name=\"VCALENDAR\"><C:comp-filter name=\"VEVENT\"/></C:comp-filter></C:filter></C:calendar-query>";
            var responses = await DavClient.MultiStatusAsync(_service.Credential, new HttpMethod("REPORT"), _service.CalendarUri(calendarId), body, "1").ConfigureAwait(false);
            var events = new Events();
            foreach (var response in responses)
            {
                var source = response.Text($"{{{DavClient.CalDav}}}calendar-data") is string data ? Ical.Net.Calendar.Load(data)?.Events.FirstOrDefault() : null;
                if (source == null)
                    continue;
                var item = new Event { Id = response.Name, Href = response.Href };
                item.Properties.Clear();
                foreach (var property in source.Properties)
                    item.Properties.Add(property);
                // An event given with DURATION instead of DTEND still gets its end.
                item.End ??= source.Duration is { } duration && item.Start != null ? item.Start.Add(duration) : null;
                events.Items.Add(item);
            }
            return events;
        });

        public DavRequest<CalendarEntry> Insert(Event body, string calendarId) =>
            Put(body, new Uri(_service.CalendarUri(calendarId), Uri.EscapeDataString(body.Uid) + ".ics"), ("If-None-Match", "*"));

        /// <summary>Writes the event back where it was listed from, else to {eventId}.ics.</summary>
        public DavRequest<CalendarEntry> Update(Event body, string calendarId, string eventId) =>
            Put(body, body.Href ?? new Uri(_service.CalendarUri(calendarId), Uri.EscapeDataString(eventId) + ".ics"), default);

        public DavRequest<string> Delete(string calendarId, string eventId) => new DelegateRequest<string>(async () =>
        {
            (await DavClient.SendAsync(_service.Credential, HttpMethod.Delete, new Uri(_service.CalendarUri(calendarId), Uri.EscapeDataString(eventId) + ".ics"), null, null).ConfigureAwait(false)).Dispose();
            return string.Empty;
        });

        private DavRequest<CalendarEntry> Put(Event body, Uri uri, (string Name, string Value) header) => new DelegateRequest<CalendarEntry>(async () =>
        {
            var calendar = new Ical.Net.Calendar();
            calendar.Events.Add(body);
            var text = new CalendarSerializer().SerializeToString(calendar);
            calendar.Events.Remove(body);
            using var response = await DavClient.SendAsync(_service.Credential, HttpMethod.Put, uri, text, "text/calendar", header: header).ConfigureAwait(false);
            body.Href = uri;
            body.Id = DavResponse.ResourceName(uri);
            return new CalendarEntry { Href = uri.AbsoluteUri, ETag = response.Headers.ETag?.Tag };
        });
    }
}
