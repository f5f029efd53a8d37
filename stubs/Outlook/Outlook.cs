// Stand-in for Microsoft Outlook (the host program the app reads appointments from through
// late-bound COM). Registered under the ProgID "Outlook.Application"; only the object-model members
// the app calls. Its calendar is a JSON file (path in OUTLOOK_STANDIN_CALENDAR, by default
// <local app data>/OutlookStandIn/calendar.json), shared by every Application object of a process.
// When the file changes, Items raise ItemAdd, ItemChange (with the series master) and ItemRemove.
using System.Collections;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace OutlookStandIn
{
    [ComVisible(true)]
    [ProgId("Outlook.Application")]
    public class Application
    {
        private readonly CalendarStore _store = CalendarStore.ForPath(CalendarStore.ConfiguredPath);

        /// <summary>
        /// A fixed version string; Outlook reports the version of the build that is actually
        /// installed.
        /// </summary>
        public object Version => "16.0.0.0";

        /// <summary>
        /// The type argument is ignored, and each call returns a new NameSpace over the same store;
        /// Outlook supports only "MAPI" as the type.
        /// </summary>
        public NameSpace GetNamespace(string type) => new NameSpace(_store);
    }

    public class NameSpace
    {
        private readonly CalendarStore _store;

        internal NameSpace(CalendarStore store) => _store = store;

        /// <summary>
        /// Only 9 (olFolderCalendar) is served; Outlook also returns its other default folders,
        /// such as the inbox or contacts, for their folder types.
        /// </summary>
        public Folder GetDefaultFolder(int folderType) =>
            folderType == 9 ? new Folder(_store) : throw new COMException($"The stand-in has no default folder {folderType}, only the calendar (9).");
    }

    public class Folder
    {
        private readonly CalendarStore _store;

        internal Folder(CalendarStore store) => _store = store;

        /// <summary>A new view on each read, as Outlook gives.</summary>
        public Items Items => new Items(_store, null);
    }

    public class Items : IEnumerable
    {
        private readonly CalendarStore _store;
        private readonly List<AppointmentItem> _snapshot;
        private bool _sortByStart;

        internal Items(CalendarStore store, List<AppointmentItem> snapshot)
        {
            _store = store;
            _snapshot = snapshot;
        }

        public bool IncludeRecurrences { get; set; }

        public int Count => Current().Count;

        /// <summary>
        /// Handlers are attached to the shared store, so they keep firing after this Items object
        /// is dropped, and they fire for changes seen through any Application on the same path; in
        /// Outlook the Items object must stay referenced or its events stop.
        /// </summary>
        public event Action<object> ItemAdd { add => _store.ItemAdd += value; remove => _store.ItemAdd -= value; }
        public event Action<object> ItemChange { add => _store.ItemChange += value; remove => _store.ItemChange -= value; }
        public event Action ItemRemove { add => _store.ItemRemove += value; remove => _store.ItemRemove -= value; }

        /// <summary>
        /// Outlook also sorts by other properties and in descending order; here anything but
        /// [Start] ascending throws, and the call only marks later Restrict results for sorting,
        /// without reordering this collection as Outlook does.
        /// </summary>
        public void Sort(string property, bool descending)
        {
            if (!string.Equals(property, "[Start]", StringComparison.OrdinalIgnoreCase) || descending)
                throw new COMException($"The stand-in sorts only by [Start] ascending, not {property}.");
            _sortByStart = true;
        }

        /// <summary>
        /// Items matching the filter, taken at this moment. With IncludeRecurrences set, recurring
        /// series are expanded into their occurrences inside the filter's [Start]/[End] bounds.
        /// </summary>
        public Items Restrict(string filter)
        {
            var condition = FilterParser.Parse(filter, out var lowerBound, out var upperBound);
            IEnumerable<AppointmentItem> candidates = Current();
            if (IncludeRecurrences)
            {
                var from = lowerBound ?? DateTime.MinValue;
                // When the filter has no upper bound, expansion stops five years after the lower
                // bound, or after today if there is no lower bound either; Outlook puts no such
                // cap on the expanded collection.
                var to = upperBound ?? (lowerBound ?? DateTime.Today).AddYears(5);
                candidates = candidates.SelectMany(item => item.IsRecurring ? item.Pattern.OccurrencesBetween(from, to) : new[] { item });
            }
            var result = candidates.Where(condition).ToList();
            // Outlook needs Sort by [Start] before Restrict for expanded recurrences to come out
            // right; here the expanded result is ordered by Start whether or not Sort was called.
            if (_sortByStart || IncludeRecurrences)
                result = result.OrderBy(item => item.Start).ToList();
            return new Items(_store, result);
        }

        public IEnumerator GetEnumerator() => Current().GetEnumerator();

        private List<AppointmentItem> Current() => _snapshot ?? _store.Appointments();
    }

    public class AppointmentItem
    {
        internal AppointmentItem(AppointmentRecord record, RecurrencePattern pattern)
        {
            GlobalAppointmentID = record.GlobalAppointmentId ?? throw new COMException("Every appointment needs a globalAppointmentId.");
            Subject = record.Subject ?? string.Empty;
            Organizer = record.Organizer ?? string.Empty;
            Location = record.Location ?? string.Empty;
            Start = record.Start;
            End = record.End;
            AllDayEvent = record.AllDayEvent;
            ResponseStatus = record.ResponseStatus;
            CreationTime = record.CreationTime ?? record.Start;
            LastModificationTime = record.LastModificationTime ?? CreationTime;
            Pattern = pattern;
        }

        internal AppointmentItem(AppointmentItem master, DateTime start, ExceptionRecord change)
        {
            GlobalAppointmentID = master.GlobalAppointmentID;
            Subject = change?.Subject ?? master.Subject;
            Organizer = master.Organizer;
            Location = change?.Location ?? master.Location;
            Start = change?.Start ?? start;
            End = change?.End ?? Start + (master.End - master.Start);
            AllDayEvent = master.AllDayEvent;
            ResponseStatus = master.ResponseStatus;
            CreationTime = master.CreationTime;
            LastModificationTime = master.LastModificationTime;
            Pattern = master.Pattern;
        }

        internal RecurrencePattern Pattern { get; }

        /// <summary>
        /// All properties are read-only here and there is no Save; in Outlook an appointment's
        /// properties can be set and saved.
        /// </summary>
        public string GlobalAppointmentID { get; }
        public string Subject { get; }
        public string Organizer { get; }
        public string Location { get; }
        public DateTime Start { get; }
        public DateTime End { get; }
        public bool AllDayEvent { get; }
        public int ResponseStatus { get; }
        public DateTime CreationTime { get; }
        public DateTime LastModificationTime { get; }

        /// <summary>True for a series master and for its occurrences, as in Outlook.</summary>
        public bool IsRecurring => Pattern != null;

        /// <summary>
        /// In Outlook this call on a non-recurring appointment returns a new pattern and makes the
        /// item recurring; here it throws instead.
        /// </summary>
        public RecurrencePattern GetRecurrencePattern() => Pattern ?? throw new COMException("This appointment is not recurring.");
    }

    public class RecurrencePattern
    {
        private readonly RecurrenceRecord _record;
        private AppointmentItem _master;

        internal RecurrencePattern(RecurrenceRecord record) => _record = record;

        internal void Attach(AppointmentItem master) => _master = master;

        public int RecurrenceType => _record.Type;
        public int Interval => Math.Max(1, _record.Interval);
        public int Instance => _record.Instance;
        public int DayOfWeekMask => _record.DayOfWeekMask;
        public int DayOfMonth => PatternStartDate.Day;
        public DateTime PatternStartDate => (_record.PatternStartDate ?? _master.Start).Date;
        public bool NoEndDate => _record.PatternEndDate == null;
        public DateTime PatternEndDate => _record.PatternEndDate?.Date ?? new DateTime(4500, 8, 31);
        public DateTime StartTime => _master.Start;
        public int Occurrences => NoEndDate ? 0 : Dates(PatternEndDate).Count();

        public Exceptions Exceptions => new Exceptions(_record.Exceptions.Select(change => new OutlookException(_master, change)).ToList());

        /// <summary>The occurrence that starts at exactly this time; Outlook fails with a COMException otherwise.</summary>
        public AppointmentItem GetOccurrence(DateTime start) =>
            OccurrencesBetween(start.Date, start.Date.AddDays(1)).FirstOrDefault(item => item.Start == start)
            ?? throw new COMException("You changed one of the recurrences of this item, and this instance no longer exists, or it is not an occurrence.");

        internal IEnumerable<AppointmentItem> OccurrencesBetween(DateTime from, DateTime to)
        {
            foreach (var date in Dates(to))
            {
                var start = date + _master.Start.TimeOfDay;
                var change = _record.Exceptions.FirstOrDefault(exception => exception.OriginalDate == start);
                if (change?.Deleted == true)
                    continue;
                var occurrence = new AppointmentItem(_master, start, change);
                if (occurrence.Start >= from && occurrence.Start <= to)
                    yield return occurrence;
            }
        }

        /// <summary>Dates of the series from its start up to the given day and its end date.</summary>
        private IEnumerable<DateTime> Dates(DateTime until)
        {
            var first = PatternStartDate;
            var last = NoEndDate ? until : (PatternEndDate < until ? PatternEndDate : until);
            var week = first.AddDays(-(int)first.DayOfWeek);
            var month = new DateTime(first.Year, first.Month, 1);
            for (var step = 0; ; step++)
            {
                var (period, dates) = RecurrenceType switch
                {
                    0 => (first.AddDays(step * Interval), new[] { first.AddDays(step * Interval) }),
                    1 => (week.AddDays(step * 7 * Interval), Enumerable.Range(0, 7).Select(day => week.AddDays(step * 7 * Interval + day))
                        .Where(date => (DayOfWeekMask & (1 << (int)date.DayOfWeek)) != 0)),
                    2 => (month.AddMonths(step * Interval), new[] { DateInMonth(month.AddMonths(step * Interval), DayOfMonth) }),
                    3 => (month.AddMonths(step * Interval), new[] { NthWeekday(month.AddMonths(step * Interval)) }),
                    5 => (month.AddYears(step * Interval), new[] { DateInMonth(month.AddYears(step * Interval), DayOfMonth) }),
                    6 => (month.AddYears(step * Interval), new[] { NthWeekday(month.AddYears(step * Interval)) }),
                    _ => throw new COMException($"Recurrence type {RecurrenceType} does not exist in Outlook."),
                };
                if (period > last)
                    yield break;
                foreach (var date in dates.Where(date => date >= first && date <= last))
                    yield return date;
            }
        }

        private static DateTime DateInMonth(DateTime month, int day) => month.AddDays(Math.Min(day, DateTime.DaysInMonth(month.Year, month.Month)) - 1);

        /// <summary>The Instance-th (1..4, or 5 for the last) weekday of the mask in that month.</summary>
        private DateTime NthWeekday(DateTime month)
        {
            var days = Enumerable.Range(0, DateTime.DaysInMonth(month.Year, month.Month)).Select(day => month.AddDays(day))
                .Where(date => (DayOfWeekMask & (1 << (int)date.DayOfWeek)) != 0).ToList();
            return Instance >= 5 || Instance > days.Count ? days.Last() : days[Math.Max(1, Instance) - 1];
        }
    }

    public class Exceptions : IEnumerable
    {
        private readonly List<OutlookException> _exceptions;

        internal Exceptions(List<OutlookException> exceptions) => _exceptions = exceptions;

        public int Count => _exceptions.Count;

        public IEnumerator GetEnumerator() => _exceptions.GetEnumerator();
    }

    /// <summary>An element of RecurrencePattern.Exceptions: a moved or deleted occurrence.</summary>
    public class OutlookException
    {
        private readonly AppointmentItem _master;
        private readonly ExceptionRecord _record;

        internal OutlookException(AppointmentItem master, ExceptionRecord record)
        {
            _master = master;
            _record = record;
        }

        public DateTime OriginalDate => _record.OriginalDate;

        public bool Deleted => _record.Deleted;

        public AppointmentItem AppointmentItem =>
            Deleted ? throw new COMException("The occurrence was deleted.") : new AppointmentItem(_master, _record.OriginalDate, _record);
    }

    // ---- the calendar file ----------------------------------------------------------------------

    internal class CalendarFile
    {
        public List<AppointmentRecord> Appointments { get; set; } = new();
    }

    internal class AppointmentRecord
    {
        public string GlobalAppointmentId { get; set; }
        public string Subject { get; set; }
        public string Organizer { get; set; }
        public string Location { get; set; }
        public DateTime Start { get; set; }
        public DateTime End { get; set; }
        public bool AllDayEvent { get; set; }
        public int ResponseStatus { get; set; }
        public DateTime? CreationTime { get; set; }
        public DateTime? LastModificationTime { get; set; }
        public RecurrenceRecord Recurrence { get; set; }
    }

    internal class RecurrenceRecord
    {
        /// <summary>Outlook's OlRecurrenceType: 0 daily, 1 weekly, 2 monthly, 3 month-nth, 5 yearly, 6 year-nth.</summary>
        public int Type { get; set; }
        public int Interval { get; set; } = 1;
        public int DayOfWeekMask { get; set; }
        public int Instance { get; set; }
        public DateTime? PatternStartDate { get; set; }
        public DateTime? PatternEndDate { get; set; }
        public List<ExceptionRecord> Exceptions { get; set; } = new();
    }

    internal class ExceptionRecord
    {
        public DateTime OriginalDate { get; set; }
        public bool Deleted { get; set; }
        public DateTime? Start { get; set; }
        public DateTime? End { get; set; }
        public string Subject { get; set; }
        public string Location { get; set; }
    }

    internal class CalendarStore
    {
        private static readonly Dictionary<string, CalendarStore> Stores = new(StringComparer.Ordinal);
        private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true, ReadCommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true };

        private readonly string _path;
        private readonly object _lock = new();
        private readonly FileSystemWatcher _watcher;
        private Dictionary<string, string> _recordTexts = new();
        private List<AppointmentItem> _items = new();

        internal event Action<object> ItemAdd;
        internal event Action<object> ItemChange;
        internal event Action ItemRemove;

        internal static string ConfiguredPath =>
            Environment.GetEnvironmentVariable("OUTLOOK_STANDIN_CALENDAR") is { Length: > 0 } path
                ? Path.GetFullPath(path)
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "OutlookStandIn", "calendar.json");

        internal static CalendarStore ForPath(string path)
        {
            lock (Stores)
            {
                if (!Stores.TryGetValue(path, out var store))
                    Stores[path] = store = new CalendarStore(path);
                return store;
            }
        }

        private CalendarStore(string path)
        {
            _path = path;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            Load(raiseEvents: false);
            _watcher = new FileSystemWatcher(Path.GetDirectoryName(path), Path.GetFileName(path)) { NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.FileName | NotifyFilters.Size };
            _watcher.Changed += (_, _) => Load(raiseEvents: true);
            _watcher.Created += (_, _) => Load(raiseEvents: true);
            _watcher.Renamed += (_, _) => Load(raiseEvents: true);
            _watcher.Deleted += (_, _) => Load(raiseEvents: true);
            _watcher.EnableRaisingEvents = true;
        }

        internal List<AppointmentItem> Appointments()
        {
            lock (_lock)
                return _items.ToList();
        }

        private void Load(bool raiseEvents)
        {
            var added = new List<AppointmentItem>();
            var changed = new List<AppointmentItem>();
            var removed = 0;
            lock (_lock)
            {
                var file = ReadFile();
                if (file == null)
                    return;
                var texts = file.Appointments.ToDictionary(record => record.GlobalAppointmentId ?? string.Empty, record => JsonSerializer.Serialize(record));
                var items = file.Appointments.Select(CreateItem).ToList();
                added.AddRange(items.Where(item => !_recordTexts.ContainsKey(item.GlobalAppointmentID)));
                changed.AddRange(items.Where(item => _recordTexts.TryGetValue(item.GlobalAppointmentID, out var text) && text != texts[item.GlobalAppointmentID]));
                removed = _recordTexts.Keys.Count(id => !texts.ContainsKey(id));
                _recordTexts = texts;
                _items = items;
            }
            if (!raiseEvents)
                return;
            added.ForEach(item => ItemAdd?.Invoke(item));
            changed.ForEach(item => ItemChange?.Invoke(item));
            for (var i = 0; i < removed; i++)
                ItemRemove?.Invoke();
        }

        /// <summary>The file's appointments, an empty calendar when there is no file, or null while it is being written.</summary>
        private CalendarFile ReadFile()
        {
            for (var attempt = 0; attempt < 10; attempt++)
            {
                try
                {
                    if (!File.Exists(_path))
                        return new CalendarFile();
                    var text = File.ReadAllText(_path);
                    return string.IsNullOrWhiteSpace(text) ? new CalendarFile() : JsonSerializer.Deserialize<CalendarFile>(text, JsonOptions);
                }
                catch (Exception ex) when (ex is IOException or JsonException)
                {
                    Thread.Sleep(100);
                }
            }
            return null;
        }

        private static AppointmentItem CreateItem(AppointmentRecord record)
        {
            var pattern = record.Recurrence == null ? null : new RecurrencePattern(record.Recurrence);
            var item = new AppointmentItem(record, pattern);
            pattern?.Attach(item);
            return item;
        }
    }

    /// <summary>
    /// Outlook's Restrict grammar as far as the app uses it: [Prop] op 'value' with >=, <=, =, joined
    /// by AND and OR, with parentheses. Dates in "M/d/yyyy h:mm tt" or the current culture's form.
    /// </summary>
    internal static class FilterParser
    {
        /// <summary>
        /// NOT is not recognized here, unlike Outlook's Restrict, which accepts it.
        /// </summary>
        private static readonly Regex Token = new(@"\s*(\(|\)|AND\b|OR\b|\[(\w+)\]\s*(>=|<=|<>|=|>|<)\s*'([^']*)')", RegexOptions.IgnoreCase);

        internal static Func<AppointmentItem, bool> Parse(string filter, out DateTime? lowerBound, out DateTime? upperBound)
        {
            var tokens = new List<Match>();
            for (var position = 0; position < filter.Trim().Length;)
            {
                var match = Token.Match(filter, position);
                if (!match.Success || match.Index != position)
                    throw new COMException($"Cannot parse the condition at \"{filter.Substring(position)}\".");
                tokens.Add(match);
                position = match.Index + match.Length;
            }
            DateTime? lower = null, upper = null;
            var index = 0;
            Func<AppointmentItem, bool> Or()
            {
                var left = And();
                while (index < tokens.Count && tokens[index].Groups[1].Value.Equals("OR", StringComparison.OrdinalIgnoreCase))
                {
                    index++;
                    var first = left;
                    var second = And();
                    left = item => first(item) || second(item);
                }
                return left;
            }
            Func<AppointmentItem, bool> And()
            {
                var left = Primary();
                while (index < tokens.Count && tokens[index].Groups[1].Value.Equals("AND", StringComparison.OrdinalIgnoreCase))
                {
                    index++;
                    var first = left;
                    var second = Primary();
                    left = item => first(item) && second(item);
                }
                return left;
            }
            Func<AppointmentItem, bool> Primary()
            {
                if (index >= tokens.Count)
                    throw new COMException($"The condition \"{filter}\" ends too early.");
                var token = tokens[index++];
                if (token.Groups[1].Value == "(")
                {
                    var inner = Or();
                    if (index >= tokens.Count || tokens[index++].Groups[1].Value != ")")
                        throw new COMException($"A parenthesis is not closed in \"{filter}\".");
                    return inner;
                }
                var property = token.Groups[2].Value;
                var op = token.Groups[3].Value;
                var value = token.Groups[4].Value;
                if (property.Equals("IsRecurring", StringComparison.OrdinalIgnoreCase))
                {
                    var wanted = value.Equals("Yes", StringComparison.OrdinalIgnoreCase) || value.Equals("True", StringComparison.OrdinalIgnoreCase);
                    return item => item.IsRecurring == wanted;
                }
                // Only Start, End and IsRecurring can be filtered here; Outlook's Restrict also
                // accepts other properties, such as [Subject], and DASL queries.
                Func<AppointmentItem, DateTime> read = property.ToLowerInvariant() switch
                {
                    "start" => item => item.Start,
                    "end" => item => item.End,
                    _ => throw new COMException($"The property \"{property}\" is unknown."),
                };
                var date = ParseDate(value);
                if (op.StartsWith(">"))
                    lower = lower == null || date < lower ? date : lower;
                if (op.StartsWith("<"))
                    upper = upper == null || date > upper ? date : upper;
                return op switch
                {
                    ">=" => item => read(item) >= date,
                    "<=" => item => read(item) <= date,
                    ">" => item => read(item) > date,
                    "<" => item => read(item) < date,
                    "<>" => item => read(item) != date,
                    _ => item => read(item) == date,
                };
            }
            var condition = Or();
            if (index != tokens.Count)
                throw new COMException($"Cannot parse \"{filter}\".");
            lowerBound = lower;
            upperBound = upper;
            return condition;
        }

        private static DateTime ParseDate(string value) =>
            DateTime.TryParseExact(value, "M/d/yyyy h:mm tt", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
                ? date
                : DateTime.Parse(value, CultureInfo.CurrentCulture);
    }
}
