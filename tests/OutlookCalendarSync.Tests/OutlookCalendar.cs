/*
 * Builds calendar input for the tests. The appointments go to a JSON file in a private temp
 * folder, and OUTLOOK_STANDIN_CALENDAR points at that file. The type from
 * OutlookHelpers.GetOutlookType is then created to open Folder through its MAPI namespace. Write
 * replaces the file and waits until Folder's items match it. Items and Item read appointments
 * back, and Single and Series make objects whose property names become the file's fields.
 */
using System.Text.Json;

namespace OutlookCalendarSync.Tests;

/// <summary>
/// A calendar file for the Outlook stand-in (test input) and the Outlook objects the program
/// reaches through OutlookHelpers, as Main does.
/// </summary>
internal sealed class OutlookCalendar : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "ocs-outlook-" + Guid.NewGuid().ToString("N"));

    public OutlookCalendar(params object[] appointments)
    {
        Directory.CreateDirectory(_folder);
        // Folder is still null here, so this first Write only writes the file and skips the wait.
        Write(appointments);
        Environment.SetEnvironmentVariable("OUTLOOK_STANDIN_CALENDAR", FilePath);
        dynamic application = Activator.CreateInstance(OutlookHelpers.GetOutlookType()!)!;
        Folder = application.GetNamespace("MAPI").GetDefaultFolder(9);
    }

    public string FilePath => Path.Combine(_folder, "calendar.json");

    public dynamic Folder { get; }

    /// <summary>Writes the calendar file and, once Outlook is open, waits until it has read the new content.</summary>
    public void Write(params object[] appointments)
    {
        File.WriteAllText(FilePath, JsonSerializer.Serialize(new { appointments }));
        // Items are compared by ID, subject, start and end, with dates in the sortable s format.
        // Sorting both sides makes the order of the file and of Outlook's list irrelevant.
        string Key(object id, object subject, object start, object end) => $"{id}|{subject}|{start:s}|{end:s}";
        var expected = appointments.Select(a => Key(Value(a, "globalAppointmentId"), Value(a, "subject"), Value(a, "start"), Value(a, "end"))).OrderBy(k => k).ToList();
        // At most 100 checks, 50 ms apart, about five seconds in all; if the items never match,
        // the method returns without an error.
        for (var attempt = 0; Folder != null && attempt < 100; attempt++)
        {
            if (Items().Select(item => Key(item.GlobalAppointmentID, item.Subject, item.Start, item.End)).OrderBy(k => k).SequenceEqual(expected))
                return;
            Thread.Sleep(50);
        }
    }

    private static object Value(object appointment, string name) => appointment.GetType().GetProperty(name)!.GetValue(appointment);

    /// <summary>The appointments as Outlook lists them: series masters and single items.</summary>
    public List<dynamic> Items() => ((System.Collections.IEnumerable)Folder.Items).Cast<object>().Select(item => (dynamic)item).ToList();

    public dynamic Item(string globalAppointmentId) => Items().Single(item => item.GlobalAppointmentID == globalAppointmentId);

    /// <summary>
    /// end is start plus minutes, and creationTime defaults to ten days before start.
    /// </summary>
    public static object Single(string id, string subject, DateTime start, int minutes = 60, string organizer = "Me", string location = "", DateTime? created = null) =>
        new { globalAppointmentId = id, subject, organizer, location, start, end = start.AddMinutes(minutes), creationTime = created ?? start.AddDays(-10), responseStatus = 3 };

    public static object Series(string id, string subject, DateTime start, object recurrence, int minutes = 60, string organizer = "Me") =>
        new { globalAppointmentId = id, subject, organizer, location = "", start, end = start.AddMinutes(minutes), creationTime = start.AddDays(-10), responseStatus = 3, recurrence };

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("OUTLOOK_STANDIN_CALENDAR", null);
        try
        {
            Directory.Delete(_folder, true);
        }
        catch (IOException)
        {
        }
    }
}
