/*
 * Holds the calendar sync configuration, its defaults and nested provider credentials in a shape
 * System.Text.Json can read and write. A new instance is filled by ResetToDefaults. The copy
 * constructor clones another instance and then runs MigrateToNewSettings, so a copy holds the
 * calendar name at the top level and never under ICloud. Lists are copied into new lists and the
 * ICloud and Google objects are rebuilt, so adding to a copy's lists or editing its credentials
 * leaves the source unchanged, though TransformationPattern items stay shared.
 */
using OutlookCalendarSync.Resources;
using OutlookCalendarSync.Services.Implementations.MicrosoftOutlook;
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace OutlookCalendarSync;
public class CalendarSyncSettings
{
    public const string ConfigKey = "CalendarSync";

    public CalendarSyncSettings()
    {
        ResetToDefaults();
    }
    /// <summary>
    /// Requires source.ICloud and source.Google to be non-null, since their members are read
    /// directly; null pattern lists on the source become empty lists.
    /// </summary>
    public CalendarSyncSettings(CalendarSyncSettings source)
    {
        SyncIntervalInMinutes = source.SyncIntervalInMinutes;
        SyncStartTime = source.SyncStartTime;
        SyncEndTime = source.SyncEndTime;
        PastDaysToSync = source.PastDaysToSync;
        DontRemoveOlderPastEvents = source.DontRemoveOlderPastEvents;
        DontUpdatePastEventsAtAll = source.DontUpdatePastEventsAtAll;
        FutureDaysToSync = source.FutureDaysToSync;
        ProviderType = source.ProviderType;
        CalendarName = source.CalendarName;
        ICloud = new ICloudSettings { CalendarName = source.ICloud.CalendarName, Username = source.ICloud.Username, PasswordHash = source.ICloud.PasswordHash };
        Google = new GoogleSettings { ConnectionHash = source.Google.ConnectionHash, CreatedCalendarId = source.Google.CreatedCalendarId };
        TransformationPatterns = source.TransformationPatterns != null ? new List<TransformationPattern>(source.TransformationPatterns) : new List<TransformationPattern>();
        ExcludeLocations = source.ExcludeLocations;
        SubjectIgnorePatterns = source.SubjectIgnorePatterns != null ? new List<string>(source.SubjectIgnorePatterns) : new List<string>();
        OrganizerIgnorePatterns = source.OrganizerIgnorePatterns != null ? new List<string>(source.OrganizerIgnorePatterns) : new List<string>();
        RegisterAsTask = source.RegisterAsTask;
        ShowWelcomeMessage = source.ShowWelcomeMessage;
        MigrateToNewSettings();
    }

    /// <summary>
    /// Moves a calendar name stored under ICloud to CalendarName when CalendarName is blank, then
    /// always clears the ICloud copy; for example CalendarName "" with ICloud.CalendarName "Work"
    /// ends as CalendarName "Work" and ICloud.CalendarName null, which JsonIgnore then omits on
    /// write.
    /// </summary>
    public void MigrateToNewSettings()
    {
        if (string.IsNullOrWhiteSpace(CalendarName))
        {
            CalendarName = ICloud.CalendarName;
        }
        ICloud.CalendarName = null;
    }

    // General settings
    public CalendarProviderType ProviderType { get; set; }
    public ICloudSettings ICloud { get; set; }
    public GoogleSettings Google { get; set; }
    public string CalendarName { get; set; }

    // Sync period settings
    public int SyncIntervalInMinutes { get; set; }
    public TimeOnly SyncStartTime { get; set; }
    public TimeOnly SyncEndTime { get; set; }
    public int PastDaysToSync { get; set; }
    public bool DontRemoveOlderPastEvents { get; set; }
    public bool DontUpdatePastEventsAtAll { get; set; }
    public int FutureDaysToSync { get; set; }

    // Filtering settings
    public List<string> SubjectIgnorePatterns { get; set; }
    public List<string> OrganizerIgnorePatterns { get; set; }
    public List<TransformationPattern> TransformationPatterns { get; set; }

    // Miscellaneous settings
    public bool ExcludeLocations { get; set; }
    public bool RegisterAsTask { get; set; }
    public bool ShowWelcomeMessage { get; set; }

    /// <summary>
    /// Returns this so the call can be chained; the defaults sync every 15 minutes with start 06:00
    /// and end 22:00, over 7 past and 21 future days.
    /// </summary>
    public CalendarSyncSettings ResetToDefaults()
    {
        SyncIntervalInMinutes = 15;
        SyncStartTime = new TimeOnly(6, 0);
        SyncEndTime = new TimeOnly(22, 0);
        PastDaysToSync = 7;
        DontRemoveOlderPastEvents = false;
        DontUpdatePastEventsAtAll = false;
        FutureDaysToSync = 21;
        ProviderType = CalendarProviderType.Apple_iCloud;
        CalendarName = string.Empty;
        ICloud = new ICloudSettings { CalendarName = null, Username = string.Empty, PasswordHash = string.Empty };
        Google = new GoogleSettings { ConnectionHash = string.Empty, CreatedCalendarId = string.Empty };
        // Starts with one transformation pairing Program.ReplaceAllPatternSearch with the
        // UserInterfaceStrings.Busy text.
        TransformationPatterns = [new TransformationPattern { Search = Program.ReplaceAllPatternSearch, Replace = UserInterfaceStrings.Busy }];
        ExcludeLocations = true;
        SubjectIgnorePatterns = new List<string>(0);
        OrganizerIgnorePatterns = new List<string>(0);
        RegisterAsTask = false;
        ShowWelcomeMessage = true;
        return this;
    }
}

public class ICloudSettings
{
    /// <summary>
    /// Left out of JSON output while null, so settings written after MigrateToNewSettings carry no
    /// ICloud calendar name, while older JSON that still has one can be read in.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public string CalendarName { get; set; }
    public string Username { get; set; }
    public string PasswordHash { get; set; }
}
public class GoogleSettings
{
    public string ConnectionHash { get; set; }
    public string CreatedCalendarId { get; set; }
}

public class TransformationPattern
{
    public string Search { get; set; }
    public string Replace { get; set; }
}
