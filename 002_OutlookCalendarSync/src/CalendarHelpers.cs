using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Google.Apis.Calendar.v3.Data;
using Microsoft.Extensions.Logging;
using TorteTix.VendorCommon;

namespace OutlookCalendarSync;

/// <summary>
/// The sync rules every calendar provider shares: the IDs written into a target event's
/// description and read back from it, ignore and transformation patterns, time comparison and the
/// Google event built from an Outlook appointment.
/// </summary>
/// <remarks>
/// The stable ID (SID) of an Outlook appointment is
/// <c>SID_{CreationTime:yyyyMMddHHmmss}_{GlobalAppointmentIdHash}</c>; an occurrence of a recurring
/// series adds <c>_{Start:yyyyMMddHHmm}</c>, since all occurrences share the series' ID and creation
/// time. The legacy ID (EID) is <c>EID_{GlobalAppointmentID}_{SubjectHash}</c>.
/// </remarks>
internal static class CalendarHelpers
{
    public const string NEW_EVENT_PLACEHOLDER = "New Event";

    private static readonly Regex StableIdPattern = new(@"SID_(\d+)_([a-f0-9]{8})(?:_(\d{12}))?(?![A-Za-z0-9_])", RegexOptions.Compiled);
    private static readonly Regex LegacyIdPattern = new(@"(?:^|\s)(EID_\S+)", RegexOptions.Compiled);

    /// <summary>Shared by all providers: the most recently created one decides where this class logs.</summary>
    public static ILogger? Logger { get; set; }

    public static string GetStableEventIdForOutlookAppointment(object appointment)
    {
        dynamic item = appointment;
        DateTime creationTime = item.CreationTime;
        var stableId = $"SID_{creationTime:yyyyMMddHHmmss}_{GetGlobalAppointmentIdHash((string)item.GlobalAppointmentID)}";
        if ((bool)item.IsRecurring)
        {
            DateTime start = item.Start;
            stableId += $"_{start:yyyyMMddHHmm}";
        }
        return stableId;
    }

    public static string GetLegacyEventIdForOutlookAppointment(object appointment)
    {
        dynamic item = appointment;
        return $"{GetLegacyEventIdPrefixForOutlookAppointment(appointment)}_{Hash((string)(item.Subject ?? string.Empty))}";
    }

    public static string GetLegacyEventIdPrefixForOutlookAppointment(object appointment) => $"EID_{(string)((dynamic)appointment).GlobalAppointmentID}";

    /// <summary>The SID in a target event's description, or null when it has none.</summary>
    public static string? GetStableEventIdFromDescription(string? description)
    {
        var match = description == null ? null : StableIdPattern.Match(description);
        return match?.Success == true ? match.Value : null;
    }

    /// <summary>The legacy EID (with its "EID_" prefix) in a target event's description, or null.</summary>
    public static string? GetLegacyEventIdFromDescription(string? description)
    {
        var match = description == null ? null : LegacyIdPattern.Match(description);
        return match?.Success == true ? match.Groups[1].Value : null;
    }

    public static bool DescriptionContainsStableId(string? description, string stableId) =>
        !string.IsNullOrEmpty(description) && !string.IsNullOrEmpty(stableId) && description.Contains(stableId);

    /// <summary>True when both are SIDs of single (non-recurring) appointments created at the same time.</summary>
    public static bool StableIdsHaveSameNonRecurringCreationTime(string? stableId, string? otherStableId) =>
        !IsRecurringStableId(stableId) && !IsRecurringStableId(otherStableId) && StableIdsMatchByLegacyCreationTime(stableId, otherStableId);

    /// <summary>
    /// True when both SIDs have the same creation time (and, for occurrences, the same start),
    /// whatever their hash. Leading zeros of the creation time are not compared, since iCloud may
    /// drop one.
    /// </summary>
    public static bool StableIdsMatchByLegacyCreationTime(string? stableId, string? otherStableId)
    {
        var match = stableId == null ? null : StableIdPattern.Match(stableId);
        var other = otherStableId == null ? null : StableIdPattern.Match(otherStableId);
        return match?.Success == true && other?.Success == true &&
            match.Groups[1].Value.TrimStart('0') == other.Groups[1].Value.TrimStart('0') &&
            match.Groups[3].Value == other.Groups[3].Value;
    }

    public static bool IsRecurringStableId(string? stableId) => GetRecurringSeriesPrefix(stableId) != null;

    /// <summary>The part that all occurrences of one series share, or null for a single appointment's SID.</summary>
    public static string? GetRecurringSeriesPrefix(string? stableId)
    {
        var match = stableId == null ? null : StableIdPattern.Match(stableId);
        return match?.Groups[3].Success == true ? $"SID_{match.Groups[1].Value}_{match.Groups[2].Value}" : null;
    }

    /// <summary>The first 8 lowercase hex characters of SHA-256 of the ID; empty for none.</summary>
    public static string GetGlobalAppointmentIdHash(string? globalAppointmentId) =>
        string.IsNullOrEmpty(globalAppointmentId) ? string.Empty : Hash(globalAppointmentId);

    /// <summary>
    /// For a partial pass: when a GlobalAppointmentId filter is configured, only target events
    /// whose EID or SID hash matches a configured ID are candidates for removal. All other events
    /// are left alone. Without a filter every event is a candidate.
    /// </summary>
    public static bool MatchesAnyGlobalAppointmentId(string? stableId, string? legacyEventId, string[]? globalAppointmentIds)
    {
        if (globalAppointmentIds == null || globalAppointmentIds.Length == 0)
        {
            return true;
        }

        // For legacy EID format: EID_{GlobalAppointmentId}_{SubjectHash}
        if (!string.IsNullOrEmpty(legacyEventId) &&
            globalAppointmentIds.Any(id => legacyEventId.StartsWith($"EID_{id}", StringComparison.OrdinalIgnoreCase)))
        {
            return true;
        }

        // For new SID format: SID_{CreationTime}_{GlobalAppointmentIdHash}
        // Group 1 of the pattern is the 8-hex-digit hash between the 14-digit timestamp and the
        // optional 12-digit suffix. The comparison ignores case.
        var m = string.IsNullOrEmpty(stableId) ? null : Regex.Match(stableId, @"^SID_\d{14}_([a-f0-9]{8})(?:_\d{12})?$");
        return m?.Success == true && globalAppointmentIds.Any(id =>
        {
            string idHash = GetGlobalAppointmentIdHash(id);
            // An ID that hashes to an empty string never matches.
            return !string.IsNullOrEmpty(idHash) && m.Groups[1].Value.Equals(idHash, StringComparison.OrdinalIgnoreCase);
        });
    }

    /// <summary>Only events carrying this app's SID or EID marker count as created by it (and may be deleted).</summary>
    public static bool IsAppCreatedEvent(string? description) =>
        GetStableEventIdFromDescription(description) != null || GetLegacyEventIdFromDescription(description) != null;

    public static bool IsNewEventPlaceholderTitle(string? title) => title?.Trim() == NEW_EVENT_PLACEHOLDER;

    /// <summary>Compares the wall-clock times, whatever their Kind, allowing the tolerance in seconds.</summary>
    public static bool DateTimesAreEqual(DateTime dateTime, DateTime otherDateTime, int tolerance = 0) =>
        Math.Abs((dateTime - otherDateTime).TotalSeconds) <= tolerance;

    /// <summary>
    /// Apply the transformation patterns for one calendar event entry.
    /// </summary>
    /// <param name="title">The entry title to modify</param>
    /// <returns>The transformed title</returns>
    public static string ApplyTransformationPatterns(string title, List<TransformationPattern>? transformationPatterns, LicenseCheckResult licenseStatus)
    {
        string currentTitle = title;

        //Modify the title if required
        if ((transformationPatterns?.Count ?? 0) > 0)
        {
            foreach (TransformationPattern pattern in transformationPatterns)
            {
                //If a custom pattern is set and the product is free, log a notice instead of applying it
                if (!pattern.Search.Equals("^.*$") && licenseStatus == LicenseCheckResult.Free)
                {
                    Logger?.LogInformation("This free version of the product doesn't support custom transformation patterns!");
                }
                else
                {
                    try
                    {
                        currentTitle = Regex.Replace(currentTitle, pattern.Search, pattern.Replace);
                    }
                    catch (Exception ex)
                    {
                        Logger?.LogError($"Error occurred while applying the transformation pattern '{pattern.Search}' -> '{pattern.Replace}': {ex.Message}");
                    }
                }
            }
        }

        return currentTitle;
    }

    public static bool ShouldIgnore(string? text, List<string>? ignorePatterns, bool dontIgnoreCanceledEvents = false)
    {
        text ??= string.Empty;

        //Canceled events are ignored unless they should explicitly be kept, whatever the patterns
        if (!dontIgnoreCanceledEvents)
        {
            var canceledPattern = "^(Canceled|Abgesagt|Annulé|Cancelado|キャンセル|已取消)";
            if (Regex.IsMatch(text, canceledPattern))
            {
                return true;
            }
        }

        return (ignorePatterns ?? new List<string>()).Any(pattern =>
        {
            try
            {
                //regex pattern
                return Regex.IsMatch(text, pattern);
            }
            catch (Exception ex)
            {
                Logger?.LogError($"Error occurred while processing the ignore pattern '{pattern}': {ex.Message}");
                return false;
            }
        });
    }

    /// <summary>How an Outlook appointment or a Google event is named in the log.</summary>
    public static string GetEditorUrlForAppointment(object item)
    {
        if (item is Event googleEvent)
        {
            return $"'{googleEvent.Summary}' (Google event {googleEvent.Id})";
        }
        dynamic appointment = item;
        return $"'{(string)appointment.Subject}' ({(DateTime)appointment.Start:g}, {GetStableEventIdForOutlookAppointment(item)})";
    }

    /// <summary>
    /// Compares what a sync writes, except the times: the title (under the free or the full
    /// transformation rules, since no licence is at hand here), the location and the SID.
    /// </summary>
    public static bool AreEventPropertiesDifferent(object outlookEvent, Event googleEvent)
    {
        dynamic appointment = outlookEvent;
        var settings = Program.CalendarSyncSettings;
        var subject = ((string)(appointment.Subject ?? string.Empty)).Trim();
        var location = settings?.ExcludeLocations == true ? string.Empty : ((string)(appointment.Location ?? string.Empty)).Trim();
        var sameSummary = new[] { LicenseCheckResult.Free, LicenseCheckResult.Paid }
            .Any(status => ApplyTransformationPatterns(subject, settings?.TransformationPatterns, status) == (googleEvent.Summary ?? string.Empty));
        return !sameSummary ||
            location != (googleEvent.Location ?? string.Empty) ||
            GetStableEventIdFromDescription(googleEvent.Description) != GetStableEventIdForOutlookAppointment(outlookEvent);
    }

    /// <summary>The properties as in AreEventPropertiesDifferent, and the start and end times.</summary>
    public static bool AreEventsDifferent(object outlookEvent, Event googleEvent)
    {
        dynamic appointment = outlookEvent;
        return AreEventPropertiesDifferent(outlookEvent, googleEvent) ||
            googleEvent.Start?.DateTimeDateTimeOffset is not DateTimeOffset start || !DateTimesAreEqual(start.DateTime, (DateTime)appointment.Start) ||
            googleEvent.End?.DateTimeDateTimeOffset is not DateTimeOffset end || !DateTimesAreEqual(end.DateTime, (DateTime)appointment.End);
    }

    /// <summary>
    /// The Google event for an Outlook appointment: the transformed subject, the SID as its
    /// description (so it is recognised as the app's), its times in this machine's offset, the
    /// location unless excluded, and no reminders of its own.
    /// </summary>
    public static Event CreateGoogleEvent(object outlookEvent, Func<LicenseInfo>? getLicenseInfo, CalendarSyncOptions options, Google.Apis.Calendar.v3.CalendarService service)
    {
        dynamic appointment = outlookEvent;
        DateTime start = appointment.Start;
        DateTime end = appointment.End;
        return new Event
        {
            Summary = ApplyTransformationPatterns(((string)(appointment.Subject ?? string.Empty)).Trim(), options.TransformationPatterns, (getLicenseInfo?.Invoke() ?? new LicenseInfo()).Status),
            Description = GetStableEventIdForOutlookAppointment(outlookEvent),
            Start = new EventDateTime { DateTimeDateTimeOffset = new DateTimeOffset(DateTime.SpecifyKind(start, DateTimeKind.Local)) },
            End = new EventDateTime { DateTimeDateTimeOffset = new DateTimeOffset(DateTime.SpecifyKind(end, DateTimeKind.Local)) },
            Location = options.ExcludeLocations ? string.Empty : ((string)(appointment.Location ?? string.Empty)).Trim(),
            Reminders = new Event.RemindersData { UseDefault = false },
        };
    }

    /// <summary>The appointment's LastModificationTime, or DateTime.MinValue when Outlook cannot give it.</summary>
    public static DateTime SafeGetLastModificationTime(object outlookEvent)
    {
        try
        {
            return ((dynamic)outlookEvent).LastModificationTime;
        }
        catch (Exception ex)
        {
            Logger?.LogDebug($"Could not read LastModificationTime: {ex.Message}");
            return DateTime.MinValue;
        }
    }

    private static string Hash(string text) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).Substring(0, 8).ToLowerInvariant();
}
