// Replacement for the generated Google Calendar API v3 client (Google.Apis.Calendar.v3), which no
// registry serves: only the resources, requests and data types the app calls, built on the served
// Google.Apis core, so authentication, JSON, retries and GoogleApiException come from the real
// library. The base URI is Google's unless GOOGLE_CALENDAR_BASE_URI names another (e.g. the
// stand-in server in stubs/GoogleCalendarServer).
using Google.Apis.Calendar.v3.Data;
using Google.Apis.Discovery;
using Google.Apis.Requests;
using Google.Apis.Services;
using Google.Apis.Util;
using Newtonsoft.Json;

namespace Google.Apis.Calendar.v3
{
    public class CalendarService : BaseClientService
    {
        public CalendarService(Initializer initializer) : base(initializer)
        {
            Calendars = new CalendarsResource(this);
            Events = new EventsResource(this);
        }

        public class Scope
        {
            /// <summary>See, create, change and delete the calendars this app creates, and their events.</summary>
            public static string CalendarAppCreated = "https://www.googleapis.com/auth/calendar.app.created";
        }

        public CalendarsResource Calendars { get; }

        public EventsResource Events { get; }

        public override string Name => "calendar";

        public override string BaseUri =>
            BaseUriOverride ?? (Environment.GetEnvironmentVariable("GOOGLE_CALENDAR_BASE_URI") is { Length: > 0 } uri ? uri : "https://www.googleapis.com/calendar/v3/");

        public override string BasePath => "calendar/v3/";

        public override IList<string> Features => new string[0];
    }

    /// <summary>What every Calendar request has: the quotaUser query parameter.</summary>
    public abstract class CalendarBaseServiceRequest<TResponse> : ClientServiceRequest<TResponse>
    {
        protected CalendarBaseServiceRequest(IClientService service) : base(service)
        {
        }

        [RequestParameter("quotaUser", RequestParameterType.Query)]
        public virtual string QuotaUser { get; set; }

        /// <summary>
        /// Only quotaUser is registered. The generated base request also registers alt (default
        /// json), prettyPrint (default true), fields, key and the other standard parameters, so
        /// requests from this stub carry none of them.
        /// </summary>
        protected override void InitParameters()
        {
            base.InitParameters();
            Add("quotaUser", "query", false);
        }

        protected void Add(string name, string type, bool required) =>
            RequestParameters.Add(name, new Parameter { Name = name, ParameterType = type, IsRequired = required });
    }

    public class CalendarsResource
    {
        private readonly IClientService _service;

        internal CalendarsResource(IClientService service) => _service = service;

        public GetRequest Get(string calendarId) => new(_service, calendarId);

        public InsertRequest Insert(Data.Calendar body) => new(_service, body);

        public class GetRequest : CalendarBaseServiceRequest<Data.Calendar>
        {
            internal GetRequest(IClientService service, string calendarId) : base(service)
            {
                CalendarId = calendarId;
                InitParameters();
            }

            [RequestParameter("calendarId", RequestParameterType.Path)]
            public virtual string CalendarId { get; private set; }

            public override string MethodName => "get";
            public override string HttpMethod => "GET";
            public override string RestPath => "calendars/{calendarId}";

            protected override void InitParameters()
            {
                base.InitParameters();
                Add("calendarId", "path", true);
            }
        }

        public class InsertRequest : CalendarBaseServiceRequest<Data.Calendar>
        {
            private readonly Data.Calendar _body;

            internal InsertRequest(IClientService service, Data.Calendar body) : base(service)
            {
                _body = body;
                InitParameters();
            }

            public override string MethodName => "insert";
            public override string HttpMethod => "POST";
            public override string RestPath => "calendars";

            protected override object GetBody() => _body;
        }
    }

    public class EventsResource
    {
        private readonly IClientService _service;

        internal EventsResource(IClientService service) => _service = service;

        public ListRequest List(string calendarId) => new(_service, calendarId);

        public EventRequest Insert(Event body, string calendarId) => new(_service, "insert", "POST", "calendars/{calendarId}/events", body, calendarId, null);

        public EventRequest Update(Event body, string calendarId, string eventId) => new(_service, "update", "PUT", "calendars/{calendarId}/events/{eventId}", body, calendarId, eventId);

        public DeleteRequest Delete(string calendarId, string eventId) => new(_service, calendarId, eventId);

        public class ListRequest : CalendarBaseServiceRequest<Data.Events>
        {
            internal ListRequest(IClientService service, string calendarId) : base(service)
            {
                CalendarId = calendarId;
                InitParameters();
            }

            [RequestParameter("calendarId", RequestParameterType.Path)]
            public virtual string CalendarId { get; private set; }

            /// <summary>Whether cancelled (deleted) events are listed too.</summary>
            [RequestParameter("showDeleted", RequestParameterType.Query)]
            public virtual bool? ShowDeleted { get; set; }

            [RequestParameter("maxResults", RequestParameterType.Query)]
            public virtual int? MaxResults { get; set; }

            [RequestParameter("pageToken", RequestParameterType.Query)]
            public virtual string PageToken { get; set; }

            public override string MethodName => "list";
            public override string HttpMethod => "GET";
            public override string RestPath => "calendars/{calendarId}/events";

            protected override void InitParameters()
            {
                base.InitParameters();
                Add("calendarId", "path", true);
                Add("showDeleted", "query", false);
                Add("maxResults", "query", false);
                Add("pageToken", "query", false);
            }
        }

        /// <summary>Insert (POST) or update (PUT) of one event.</summary>
        public class EventRequest : CalendarBaseServiceRequest<Event>
        {
            private readonly Event _body;
            private readonly string _methodName;
            private readonly string _httpMethod;
            private readonly string _restPath;

            /// <summary>
            /// Insert and Update share this one request type here. The generated library returns
            /// separate EventsResource.InsertRequest and UpdateRequest classes, each with its own
            /// query parameters.
            /// </summary>
            internal EventRequest(IClientService service, string methodName, string httpMethod, string restPath, Event body, string calendarId, string eventId) : base(service)
            {
                (_methodName, _httpMethod, _restPath, _body) = (methodName, httpMethod, restPath, body);
                CalendarId = calendarId;
                EventId = eventId;
                InitParameters();
            }

            [RequestParameter("calendarId", RequestParameterType.Path)]
            public virtual string CalendarId { get; private set; }

            [RequestParameter("eventId", RequestParameterType.Path)]
            public virtual string EventId { get; private set; }

            public override string MethodName => _methodName;
            public override string HttpMethod => _httpMethod;
            public override string RestPath => _restPath;

            protected override object GetBody() => _body;

            protected override void InitParameters()
            {
                base.InitParameters();
                Add("calendarId", "path", true);
                if (EventId != null)
                    Add("eventId", "path", true);
            }
        }

        public class DeleteRequest : CalendarBaseServiceRequest<string>
        {
            internal DeleteRequest(IClientService service, string calendarId, string eventId) : base(service)
            {
                CalendarId = calendarId;
                EventId = eventId;
                InitParameters();
            }

            [RequestParameter("calendarId", RequestParameterType.Path)]
            public virtual string CalendarId { get; private set; }

            [RequestParameter("eventId", RequestParameterType.Path)]
            public virtual string EventId { get; private set; }

            public override string MethodName => "delete";
            public override string HttpMethod => "DELETE";
            public override string RestPath => "calendars/{calendarId}/events/{eventId}";

            protected override void InitParameters()
            {
                base.InitParameters();
                Add("calendarId", "path", true);
                Add("eventId", "path", true);
            }
        }
    }
}

namespace Google.Apis.Calendar.v3.Data
{
    public class Calendar : IDirectResponseSchema
    {
        [JsonProperty("id")] public virtual string Id { get; set; }
        [JsonProperty("summary")] public virtual string Summary { get; set; }
        [JsonProperty("description")] public virtual string Description { get; set; }
        [JsonProperty("timeZone")] public virtual string TimeZone { get; set; }
        [JsonProperty("etag")] public virtual string ETag { get; set; }
    }

    public class Events : IDirectResponseSchema
    {
        /// <summary>
        /// Starts as an empty list, so a response without items gives an empty list. The generated
        /// class has no initializer, so there Items stays null.
        /// </summary>
        [JsonProperty("items")] public virtual IList<Event> Items { get; set; } = new List<Event>();
        [JsonProperty("nextPageToken")] public virtual string NextPageToken { get; set; }
        [JsonProperty("etag")] public virtual string ETag { get; set; }
    }

    public class Event : IDirectResponseSchema
    {
        [JsonProperty("id")] public virtual string Id { get; set; }
        [JsonProperty("summary")] public virtual string Summary { get; set; }
        [JsonProperty("description")] public virtual string Description { get; set; }
        [JsonProperty("location")] public virtual string Location { get; set; }
        /// <summary>"confirmed", "tentative" or "cancelled".</summary>
        [JsonProperty("status")] public virtual string Status { get; set; }
        [JsonProperty("start")] public virtual EventDateTime Start { get; set; }
        [JsonProperty("end")] public virtual EventDateTime End { get; set; }
        [JsonProperty("recurrence")] public virtual IList<string> Recurrence { get; set; }
        [JsonProperty("reminders")] public virtual RemindersData Reminders { get; set; }
        [JsonProperty("created")] public virtual string CreatedRaw { get; set; }
        [JsonProperty("etag")] public virtual string ETag { get; set; }

        /// <summary>
        /// Read-only here, as is Created; the generated Event lets both be set, which writes
        /// CreatedRaw.
        /// </summary>
        [JsonIgnore]
        public virtual DateTimeOffset? CreatedDateTimeOffset => Utilities.GetDateTimeOffsetFromString(CreatedRaw);

        [JsonIgnore]
        public virtual DateTime? Created => CreatedDateTimeOffset?.LocalDateTime;

        public class RemindersData
        {
            [JsonProperty("useDefault")] public virtual bool? UseDefault { get; set; }
            [JsonProperty("overrides")] public virtual IList<EventReminder> Overrides { get; set; }
        }
    }

    public class EventReminder
    {
        /// <summary>"email" or "popup".</summary>
        [JsonProperty("method")] public virtual string Method { get; set; }
        [JsonProperty("minutes")] public virtual int? Minutes { get; set; }
    }

    /// <summary>A start or end: a time (dateTime) or, for all-day events, a date.</summary>
    public class EventDateTime
    {
        [JsonProperty("date")] public virtual string Date { get; set; }
        [JsonProperty("dateTime")] public virtual string DateTimeRaw { get; set; }
        [JsonProperty("timeZone")] public virtual string TimeZone { get; set; }

        [JsonIgnore]
        public virtual DateTimeOffset? DateTimeDateTimeOffset
        {
            // RFC 3339 with any offset, as Google answers in the calendar's time zone.
            get => DiscoveryFormat.ParseDateTimeToDateTimeOffset(DateTimeRaw);
            set => DateTimeRaw = Utilities.GetStringFromDateTimeOffset(value);
        }
    }
}
