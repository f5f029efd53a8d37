namespace OutlookCalendarSync;

/// <summary>
/// The settings of one sync pass that every calendar provider applies in the same way.
/// </summary>
public class CalendarSyncOptions
{
    public List<string> SubjectIgnorePatterns { get; set; } = new();
    public List<string> OrganizerIgnorePatterns { get; set; } = new();
    public List<TransformationPattern> TransformationPatterns { get; set; } = new();
    public bool ExcludeLocations { get; set; }
    public bool DontRemoveOlderPastEvents { get; set; }
    public bool DontUpdatePastEventsAtAll { get; set; }

    /// <summary>
    /// For a partial pass: only target events of these GlobalAppointmentIDs may be removed. Empty
    /// means no restriction.
    /// </summary>
    public string[] RemoveEventsOnlyForGlobalIds { get; set; } = Array.Empty<string>();
}
