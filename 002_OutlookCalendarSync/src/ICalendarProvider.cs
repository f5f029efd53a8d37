using System.Text.Json.Serialization;
using TorteTix.VendorCommon;

namespace OutlookCalendarSync;

/// <summary>
/// Calendar related provider types.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum CalendarProviderType
{
    /// <summary>
    /// Apple iCloud calendar provider.
    /// </summary>
    Apple_iCloud,
    /// <summary>
    /// Google calendar provider.
    /// </summary>
    Google,
    /// <summary>
    /// Example calendar provider.
    /// </summary>
    Example
}

/// <summary>
/// Abstraction layer on top of a calendar provider.
/// </summary>
public interface ICalendarProvider
{
    /// <summary>
    /// The <see cref="CalendarProviderType"/> used for this implementation.
    /// </summary>
    CalendarProviderType ProviderType { get; }

    /// <summary>
    /// Provider specific initialization.
    /// </summary>
    /// <param name="calendarSyncSettings"><see cref="CalendarSyncSettings"/> may not be null.</param>
    /// <param name="getLicenseInfo"><see cref="Func{TResult}"/> returning the current license information.</param>
    bool Initialize(CalendarSyncSettings calendarSyncSettings, Func<LicenseInfo> getLicenseInfo);

    /// <summary>
    /// Authenticate against the calendar provider.
    /// </summary>
    /// <param name="requestCredentials">Allowed to request credentials.</param>
    /// <returns><see cref="bool"/></returns>
    Task<bool> AuthenticateAsync(bool requestCredentials = false);

    /// <summary>
    /// Validates if the provided calendar name is valid.
    /// </summary>
    /// <param name="calendarName">Calendar name to be validated.</param>
    Task<bool> ValidateCalendarNameAsync(string calendarName);

    /// <summary>
    /// Creates a new calendar.
    /// </summary>
    /// <param name="calendarName">The new calendar name.</param>
    Task<bool> CreateCalendarAsync(string calendarName);

    /// <summary>
    /// Syncs the provided events.
    /// </summary>
    /// <param name="outlookEvents">Event list (object type to avoid dependency to Outlook assembly).</param>
    /// <param name="startDate">Start date of event sync action.</param>
    /// <param name="endDate">End date of event sync action.</param>
    /// <param name="options">Sync options.</param>
    /// <param name="skipRemovalOfSuperfluousEvents">If true, no calendar events will be deleted during synchronization. Default is false.</param>
    Task<SyncResult> SyncEventsAsync(List<object> outlookEvents, DateTime startDate, DateTime endDate, CalendarSyncOptions options, bool skipRemovalOfSuperfluousEvents = false);

    /// <summary>
    /// Clears all events on the calendar.
    /// </summary>
    Task<SyncResult> ClearAllEventsAsync();

    /// <summary>
    /// Flag to signalize, that the calendar provider has all methods implemented to sync events.
    /// </summary>
    bool IsReadyToSyncEvents { get; }

    /// <summary>
    /// This interface does not inherit IDisposable. A variable typed as ICalendarProvider therefore
    /// cannot be used in a using statement, and Dispose must be called explicitly.
    /// </summary>
    void Dispose();
}

/// <summary>
/// Sync result states.
/// </summary>
public enum SyncResult
{
    /// <summary>
    /// Sync successful.
    /// </summary>
    Success,
    /// <summary>
    /// Login failed.
    /// </summary>
    NotAuthenticated,
    /// <summary>
    /// Calendar doesn't exist.
    /// </summary>
    CalendarNotFound,
    /// <summary>
    /// Rate limit exceeded.
    /// </summary>
    RateLimitExceeded,
    /// <summary>
    /// Rate limit was hit but recovered.
    /// </summary>
    RateLimitRecovered,
    /// <summary>
    /// Fallback for all other errors.
    /// </summary>
    Failed,
    /// <summary>
    /// Sync successful; the target calendar was out of sync and has been brought up to date.
    /// </summary>
    CalendarUpdated
}
