// Stand-in for Google's Calendar API v3 server: the REST calls the app's client makes (calendars
// get/insert, events list/insert/update/delete) on an in-memory store, served by HttpListener on
// 127.0.0.1. It answers Google's errors for what is missing (404) or already deleted (410) and asks
// only that a bearer token is sent; it does not check the token.
// Usage: GoogleCalendarServer.exe <port>   (then GOOGLE_CALENDAR_BASE_URI=http://127.0.0.1:<port>/calendar/v3/)
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

namespace GoogleCalendarServer;

public static class Program
{
    private const int DefaultPageSize = 250;
    private static readonly Dictionary<string, JsonObject> Calendars = new();
    private static readonly Dictionary<string, List<JsonObject>> EventsByCalendar = new();
    private static int _nextId;

    public static void Main(string[] args)
    {
        var port = args.Length > 0 ? int.Parse(args[0]) : 8089;
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/calendar/v3/");
        listener.Start();
        Console.WriteLine($"Google Calendar stand-in listening on http://127.0.0.1:{port}/calendar/v3/");
        while (listener.IsListening)
        {
            var context = listener.GetContext();
            lock (Calendars)
            {
                Answer(context);
            }
        }
    }

    private static void Answer(HttpListenerContext context)
    {
        var request = context.Request;
        int status;
        JsonNode body;
        try
        {
            if (!(request.Headers["Authorization"] ?? string.Empty).StartsWith("Bearer ", StringComparison.Ordinal))
                throw new HttpError(401, "Login Required", "required");
            var path = request.Url.AbsolutePath.Substring("/calendar/v3/".Length).Split('/').Select(Uri.UnescapeDataString).ToArray();
            // The client library gzips request bodies.
            var stream = request.Headers["Content-Encoding"] == "gzip" ? new System.IO.Compression.GZipStream(request.InputStream, System.IO.Compression.CompressionMode.Decompress) : request.InputStream;
            var input = request.HasEntityBody ? JsonNode.Parse(new StreamReader(stream, Encoding.UTF8).ReadToEnd()) as JsonObject : null;
            (status, body) = Route(request.HttpMethod, path, request.QueryString, input);
        }
        catch (Exception exception)
        {
            var error = exception as HttpError ?? new HttpError(400, exception.Message, "badRequest");
            status = error.Status;
            body = new JsonObject
            {
                ["error"] = new JsonObject
                {
                    ["code"] = error.Status,
                    ["message"] = error.Message,
                    ["errors"] = new JsonArray(new JsonObject { ["domain"] = "global", ["reason"] = error.Reason, ["message"] = error.Message }),
                },
            };
        }
        context.Response.StatusCode = status;
        if (body != null)
        {
            var bytes = Encoding.UTF8.GetBytes(body.ToJsonString());
            context.Response.ContentType = "application/json; charset=UTF-8";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
        }
        context.Response.Close();
    }

    private static (int, JsonNode) Route(string method, string[] path, System.Collections.Specialized.NameValueCollection query, JsonObject input)
    {
        switch (method, path.Length)
        {
            case ("POST", 1) when path[0] == "calendars":
                // A calendar without a summary is accepted here. Google answers 400 for it.
                var calendar = Stamp(input ?? new JsonObject(), $"{NewId()}@group.calendar.google.com", "calendar#calendar");
                Calendars[(string)calendar["id"]] = calendar;
                EventsByCalendar[(string)calendar["id"]] = new List<JsonObject>();
                return (200, calendar);
            case ("GET", 2) when path[0] == "calendars":
                return (200, FindCalendar(path[1]));
            case ("GET", 3) when path[2] == "events":
                return (200, List(path[1], query));
            case ("POST", 3) when path[2] == "events":
                FindCalendar(path[1]);
                // An event without start or end is stored as sent. Google rejects such an insert
                // with 400.
                var created = Stamp(input ?? new JsonObject(), NewId(), "calendar#event");
                created["status"] ??= "confirmed";
                created["created"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
                created["updated"] = created["created"].DeepClone();
                EventsByCalendar[path[1]].Add(created);
                return (200, created);
            case ("PUT", 4) when path[2] == "events":
                var existing = FindEvent(path[1], path[3], allowDeleted: true);
                var updated = Stamp(input ?? new JsonObject(), path[3], "calendar#event");
                updated["status"] ??= "confirmed";
                updated["created"] = existing["created"]?.DeepClone();
                updated["updated"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
                var events = EventsByCalendar[path[1]];
                events[events.IndexOf(existing)] = updated;
                return (200, updated);
            case ("DELETE", 4) when path[2] == "events":
                var deleted = FindEvent(path[1], path[3], allowDeleted: false);
                deleted["status"] = "cancelled";
                deleted["etag"] = $"\"{NewId()}\"";
                return (204, null);
            default:
                throw new HttpError(404, "Not Found", "notFound");
        }
    }

    private static JsonObject List(string calendarId, System.Collections.Specialized.NameValueCollection query)
    {
        FindCalendar(calendarId);
        var showDeleted = string.Equals(query["showDeleted"], "true", StringComparison.OrdinalIgnoreCase);
        var visible = EventsByCalendar[calendarId].Where(e => showDeleted || (string)e["status"] != "cancelled").ToList();
        var start = int.TryParse(query["pageToken"], out var token) ? token : 0;
        var size = int.TryParse(query["maxResults"], out var maxResults) ? Math.Min(maxResults, 2500) : DefaultPageSize;
        var page = new JsonObject
        {
            ["kind"] = "calendar#events",
            ["etag"] = $"\"{NewId()}\"",
            ["items"] = new JsonArray(visible.Skip(start).Take(size).Select(e => (JsonNode)e.DeepClone()).ToArray()),
        };
        if (start + size < visible.Count)
            page["nextPageToken"] = (start + size).ToString();
        return page;
    }

    private static JsonObject FindCalendar(string calendarId) =>
        calendarId != null && Calendars.TryGetValue(calendarId, out var calendar) ? calendar : throw new HttpError(404, "Not Found", "notFound");

    private static JsonObject FindEvent(string calendarId, string eventId, bool allowDeleted)
    {
        FindCalendar(calendarId);
        var found = EventsByCalendar[calendarId].FirstOrDefault(e => (string)e["id"] == eventId) ?? throw new HttpError(404, "Not Found", "notFound");
        return allowDeleted || (string)found["status"] != "cancelled" ? found : throw new HttpError(410, "Resource has been deleted", "deleted");
    }

    private static JsonObject Stamp(JsonObject resource, string id, string kind)
    {
        resource["id"] = id;
        resource["kind"] = kind;
        resource["etag"] = $"\"{NewId()}\"";
        return resource;
    }

    private static string NewId() => $"{Interlocked.Increment(ref _nextId):x4}{Guid.NewGuid():N}".Substring(0, 26);

    private sealed class HttpError : Exception
    {
        public HttpError(int status, string message, string reason) : base(message) => (Status, Reason) = (status, reason);

        public int Status { get; }
        public string Reason { get; }
    }
}
