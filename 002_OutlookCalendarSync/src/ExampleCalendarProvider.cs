using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Polly;
using Polly.Retry;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using TorteTix.VendorCommon;

namespace OutlookCalendarSync;

/// <summary>
/// Example calendar provider implementation.
/// </summary>
/// <remarks>
/// This is a placeholder implementation for future calendar providers.
/// Can be used as a template for migrating to a new calendar system.
/// </remarks>
public class ExampleCalendarProvider : ICalendarProvider
{
    private readonly ILogger _logger;

    private CalendarSyncSettings _calendarSyncSettings;
    private Func<LicenseInfo> _getLicenseInfo;
    private bool _authenticated = false;
    private bool _disposed = false;
    private readonly Form _ownerForm;


    /****** Rate Limiting fields ******/
    private const int RATE_LIMIT_THRESHOLD = 3;
    /// <summary>
    /// Static, so one provider's rate-limit backoff blocks syncing on every instance in the
    /// process. The error count below is per instance.
    /// </summary>
    private static bool _rateLimitExceededFlag = false;
    private static DateTime _nextSyncTime = DateTime.MinValue;
    private int _rateLimitErrorCount = 0;
    private int _consecutiveSuccessfulOperations = 0;
    private const int MIN_DELAY_MS = 500;
    private const int MAX_DELAY_MS = 5000;
    private const int SUCCESS_THRESHOLD_TO_DECREASE_DELAY = 10;

    private int _baseDelayMs = 1000;
    private int _currentDelayMs = 1000;

    /// <summary>
    /// Initializes a new instance of the <see cref="ExampleCalendarProvider"/> class.
    /// </summary>
    /// <param name="logger">The configured logger instance</param>
    /// <param name="ownerForm">The owner form for window ownership</param>
    public ExampleCalendarProvider(ILogger logger, Form ownerForm) {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        // Assigned through the type name, so each new provider replaces the logger that
        // CalendarHelpers uses.
        CalendarHelpers.Logger = _logger;
        _ownerForm = ownerForm;
    }

    /// <inheritdoc />
    public CalendarProviderType ProviderType => CalendarProviderType.Example;

    /// <inheritdoc />
    public bool IsReadyToSyncEvents {
        // Ready only after Initialize and authentication succeed, and when no rate-limit backoff
        // is pending or its window has passed.
        get {
            if (_calendarSyncSettings == null)
                return false;
            if (!_authenticated)
                return false;
            return !_rateLimitExceededFlag && DateTime.Now >= _nextSyncTime;
        }
    }


    /// <inheritdoc />
    public bool Initialize(CalendarSyncSettings calendarSyncSettings, Func<LicenseInfo> getLicenseInfo) {
        _calendarSyncSettings = calendarSyncSettings ?? throw new ArgumentNullException(nameof(calendarSyncSettings));
        _getLicenseInfo = getLicenseInfo ?? throw new ArgumentNullException(nameof(getLicenseInfo));

        return true;
    }

    /// <inheritdoc />
    public async Task<bool> AuthenticateAsync(bool requestCredentials = false) {
        try {
            //Refer to https://stackoverflow.com/a/45286098/3968494 for understanding the following code
            WebRequest.DefaultWebProxy = WebRequest.GetSystemWebProxy();

            _authenticated = true;
            _logger.LogInformation(Log("Successfully authenticated with Example Calendar"));
            return true;
        } catch (Exception ex) {
            _logger.LogError(Log("Error occurred while authenticating with Example Calendar: " + ex.Message));
            _authenticated = false;
            return false;
        }
    }

    /// <inheritdoc />
    public async Task<bool> ValidateCalendarNameAsync(string calendarName) {
        if (!_authenticated)
            if (!await AuthenticateAsync()) {
                return false;
            }

        try {
            var calendarExists = false;
            return calendarExists;
        } catch (Exception ex) {
            _logger.LogError(Log($"Error validating Example calendar '{calendarName}': {ex.Message}"));
            return false;
        }
    }

    /// <inheritdoc />
    public async Task<bool> CreateCalendarAsync(string calendarName) {
        if (!_authenticated)
            if (!await AuthenticateAsync()) {
                return false;
            }
        try {
            _logger.LogInformation(Log($"Example calendar '{calendarName}' created successfully"));
            return true;

        } catch (Exception ex) {
            _logger.LogError(Log($"Error creating Example calendar '{calendarName}': {ex.Message}"));
            return false;
        }
    }

    /// <inheritdoc />
    public async Task<SyncResult> SyncEventsAsync(List<object> outlookEvents, DateTime startDate, DateTime endDate, CalendarSyncOptions options, bool skipRemovalOfSuperfluousEvents = false) {
        // After a backoff window ends, this call does not sync. It resets state and returns
        // RateLimitRecovered, so the caller must call again to sync.
        if (_rateLimitExceededFlag) {
            if (DateTime.Now < _nextSyncTime) {
                _logger.LogWarning(Log($"Example Calendar API rate limit was previously exceeded, skipping syncs until {_nextSyncTime:yyyy-MM-dd HH:mm:ss}"));
                return SyncResult.RateLimitExceeded;
            }

            _rateLimitExceededFlag = false;
            _nextSyncTime = DateTime.MinValue;
            _rateLimitErrorCount = 0;
            // Recovery resumes slower than the base delay: min(1000 * 2, 5000) = 2000 ms.
            _currentDelayMs = Math.Min(_baseDelayMs * 2, MAX_DELAY_MS);
            _consecutiveSuccessfulOperations = 0;
            return SyncResult.RateLimitRecovered;
        }

        var calendarName = _calendarSyncSettings.CalendarName;
        if (!await ValidateCalendarNameAsync(calendarName)) {
            _logger.LogError(Log($"Could not get Example calendar '{calendarName}'"));
            return SyncResult.CalendarNotFound;
        }

        try {
            // The threshold counts rate-limit retries within a single sync. Earlier syncs do not
            // add to it.
            _rateLimitErrorCount = 0;

            // Initialize counters for API failures
            var updateFailures = 0;
            var insertFailures = 0;

            // Create retry policy using Polly
            var retryPolicy = CreateRetryPolicy(ref updateFailures, ref insertFailures);

            // Get existing events
            var targetEvents = new List<object>();

            _logger.LogInformation(Log($"Example calendar event count: {targetEvents.Count}"));
            // Track processed events more efficiently using ConcurrentDictionary
            var processedEventsBySid = new ConcurrentDictionary<string, object>();
            var processedEventsByLegacyEid = new ConcurrentDictionary<string, object>();

            // Process events one by one
            _logger.LogInformation(Log("Determining changes..."));
            var processedCount = 0;
            // Members are resolved at runtime. The two ID lookups sit outside the inner try, so a
            // failure there ends the whole sync as Failed rather than skipping one event.
            foreach (dynamic outlookEvent in outlookEvents) {
                // Check if clear was requested (e.g., user clicked CLEAR during sync)
                if (_rateLimitExceededFlag || Program.ClearTargetCalendarEventsAndExitRequested) {
                    break; // Exit loop to proceed to clear target calendar events
                }
                string sid = CalendarHelpers.GetStableEventIdForOutlookAppointment(outlookEvent);
                string legacyEid = CalendarHelpers.GetLegacyEventIdForOutlookAppointment(outlookEvent);

                try {
                    // Check if we have this event by SID first, then fall back to EID
                    var existingEvent = false ? new object() : null; //try SID
                    if (existingEvent == null && false) {//false == true
                        _logger.LogDebug(Log($"Event '{outlookEvent.Subject ?? "?"}' will be migrated to SID"));
                    }

                    if (existingEvent != null)
                    {
                        //Event already exists in calendar
                        // Track this event for later reference
                        if (!string.IsNullOrEmpty(sid))
                            processedEventsBySid.TryAdd(sid, existingEvent);

                        if (!string.IsNullOrEmpty(legacyEid))
                            processedEventsByLegacyEid.TryAdd(legacyEid, existingEvent);

                        if (false) {//false == true
                            // Only update if the event is recent
                            _logger.LogInformation(Log($"Updating calendar item '{outlookEvent.Subject ?? string.Empty}'"));
                            Program.ApplicationDoEvents();
                            // Update the event with retry logic
                            try {
                                await retryPolicy.ExecuteAsync(async () => {
                                });
                                RecordSuccessfulOperation();

                                // Add delay between API operations
                                await Task.Delay(_currentDelayMs);
                            } catch (OperationCanceledException) {
                                // The cancellation thrown from the retry callback must pass
                                // through every catch up to the outer one, which maps it to
                                // RateLimitExceeded.
                                throw; // Rethrow to exit the outer try-catch too
                            } catch (Exception ex) {
                                Interlocked.Increment(ref updateFailures);
                                _logger.LogError(Log($"Failed to update event after retries: {ex.Message}"));
                            }
                        }
                    } else {
                        var subject = outlookEvent.Subject != null ? outlookEvent.Subject.Trim() : string.Empty;
                        // The guarded invoke falls back to a default LicenseInfo if no callback is
                        // set.
                        subject = CalendarHelpers.ApplyTransformationPatterns(subject, options.TransformationPatterns, (_getLicenseInfo?.Invoke() ?? new LicenseInfo()).Status);

                        // Check if event should be ignored based on subject patterns
                        if (CalendarHelpers.ShouldIgnore(subject, options.SubjectIgnorePatterns)) {
                            // Skipped events never reach the progress counter below, so the
                            // progress count excludes ignored events.
                            continue;
                        }

                        // A null organizer is matched against the ignore patterns as an empty
                        // string.
                        var organizerName = outlookEvent.Organizer ?? string.Empty;
                        if (CalendarHelpers.ShouldIgnore(organizerName, options.OrganizerIgnorePatterns)) {
                            continue;
                        }

                        // Track this event for later reference when creating it
                        if (!string.IsNullOrEmpty(sid))
                            processedEventsBySid.TryAdd(sid, new object());

                        if (!string.IsNullOrEmpty(legacyEid))
                            processedEventsByLegacyEid.TryAdd(legacyEid, new object());

                        // Add new event
                        _logger.LogInformation(Log($"Adding calendar item '{subject}'"));

                        try {
                            await retryPolicy.ExecuteAsync(async () => {
                            });
                            RecordSuccessfulOperation();

                            // Add delay between API operations
                            await Task.Delay(_currentDelayMs);
                        } catch (OperationCanceledException) {
                            throw; // Rethrow to exit the outer try-catch too
                        } catch (Exception ex) {
                            Interlocked.Increment(ref insertFailures);
                            _logger.LogError(Log($"Failed to insert event after retries: {ex.Message}"));
                        }
                    }
                } catch (OperationCanceledException) {
                    throw; // Rethrow to exit the outer try-catch too
                } catch (Exception ex) {
                    _logger.LogError(Log($"Error processing calendar item '{outlookEvent.Subject ?? string.Empty}': {ex.Message}"));
                }

                // Reuses the success threshold as a progress interval: one log line for every 10
                // counted events.
                if (++processedCount % SUCCESS_THRESHOLD_TO_DECREASE_DELAY == 0) {
                    _logger.LogInformation(Log($"Processed {processedCount} of {outlookEvents.Count} events"));
                }
            }

            // Check if rate limit was hit during processing
            if (_rateLimitExceededFlag) {
                return SyncResult.RateLimitExceeded;
            }

            // Determine if we should skip the removal phase based on API failures
            var totalFailures = updateFailures + insertFailures;
            // Three or more failed updates or inserts force removal to be skipped, whatever the
            // caller passed.
            if (totalFailures >= RATE_LIMIT_THRESHOLD) {
                _logger.LogWarning(Log($"Skipping removal phase due to {totalFailures} API failures during sync. " +
                                 $"This prevents incorrect deletions. Events will be synced properly on the next successful sync."));
                skipRemovalOfSuperfluousEvents = true;
            } else if (totalFailures > 0) {
                _logger.LogWarning(Log($"Had {totalFailures} API failure(s) during sync. Proceeding with removal phase cautiously."));
            }

            // Remove events that don't exist in the source calendar (only if not skipping)
            if (!skipRemovalOfSuperfluousEvents) {
                _logger.LogInformation(Log("Checking for events to remove from target calendar..."));
                var removedCount = 0;
                foreach (var exCalendarEvent in targetEvents) {
                    if (_rateLimitExceededFlag || Program.ClearTargetCalendarEventsAndExitRequested) {
                        break;
                    }

                    Program.ApplicationDoEvents();

                    var isProcessed = false;
                    
                    _logger.LogDebug(Log($"Event processed status: {isProcessed}"));

                    if (false) {
                        _logger.LogInformation(Log("Removing calendar item"));

                        try {
                            await retryPolicy.ExecuteAsync(async () => {
                            });
                            RecordSuccessfulOperation();
                            removedCount++;

                            // Add delay between API operations
                            await Task.Delay(_currentDelayMs);
                        } catch (OperationCanceledException) {
                            // Unlike the insert and update paths, a cancellation here only stops
                            // removal. The method still goes on to return Success.
                            break;
                        } catch (Exception ex) {
                            _logger.LogError(Log($"Failed to delete event: {ex.Message}"));
                        }
                    }

                    // The guard keeps a count of zero from logging.
                    if (removedCount > 0 && removedCount % SUCCESS_THRESHOLD_TO_DECREASE_DELAY == 0) {
                        _logger.LogDebug(Log($"Removed {removedCount} events so far"));
                    }
                }
            } else {
                _logger.LogDebug(Log("Skipping removal phase as requested (skipRemovalOfSuperfluousEvents = true)"));
            }

            return SyncResult.Success;
        } catch (OperationCanceledException) {
            // This is expected when we hit the rate limit
            return SyncResult.RateLimitExceeded;
        } catch (Exception ex) {
            _logger.LogError(Log("Error syncing events to Example calendar: " + ex.Message));
            return SyncResult.Failed;
        }
    }

    /// <inheritdoc />
    public async Task<SyncResult> ClearAllEventsAsync() {
        try {
            // Create retry policy using Polly with improved backoff strategy
            var retryPolicy = Policy.Handle<Exception>(ex => IsRetryableException(ex))
                .WaitAndRetryAsync(
                    5, // Increased from 3 to 5 retries
                    retryAttempt => {
                        // Exponential backoff with jitter
                        var baseDelay = TimeSpan.FromSeconds(Math.Pow(2, retryAttempt));
                        // Retry waits are 2, 4, 8, 16 and 32 s, each plus 0–999 ms of jitter,
                        // capped at 30 s. The fifth wait is therefore always 30 s.
                        var jitter = TimeSpan.FromMilliseconds(new Random().Next(0, 1000));
                        // Cap maximum delay at 30 seconds
                        return TimeSpan.FromMilliseconds(Math.Min((baseDelay + jitter).TotalMilliseconds, 30000));
                    },
                    (exception, timeSpan, retryCount, context) => {
                        var message = Log($"Error processing event: {exception.Message}. Attempt {retryCount} of 5.");
                        // Attempts 1–2 log at debug and attempts 3–5 at warning.
                        if (retryCount < 3) {
                            _logger.LogDebug(message);
                        }
                        else {
                            _logger.LogWarning(message);
                        }

                        // Adjust delay for rate limit errors
                        if (IsRateLimitException(exception)) {
                            // Double the current delay, up to the maximum
                            _currentDelayMs = Math.Min(_currentDelayMs * 2, MAX_DELAY_MS);
                            _consecutiveSuccessfulOperations = 0;
                            _logger.LogWarning(Log($"Rate limit hit during clear, increasing delay to {_currentDelayMs}ms"));
                        }

                        return Task.CompletedTask;
                    }
                );

            // Get existing events
            var targetEvents = new List<object>();

            _logger.LogInformation(Log("Removing all previously synched events from the Example calendar..."));
            // Remove all events
            var removedCount = 0;
            foreach (var exCalendarEvent in targetEvents) {
                // Check if clear was requested (e.g., user clicked CLEAR button again)
                if (Program.ClearTargetCalendarEventsAndExitRequested) {
                    break;
                }

                _logger.LogInformation(Log("Removing calendar item"));

                try {
                    await retryPolicy.ExecuteAsync(async () => {
                    });
                    RecordSuccessfulOperation();
                    removedCount++;

                    // Add a small delay between API operations to prevent rate limiting
                    await Task.Delay(_currentDelayMs);

                    // No break here - continue removing all events
                } catch (Exception ex) {
                    _logger.LogError(Log("Event could not be removed: " + ex.Message));
                }

                if (removedCount > 0 && removedCount % SUCCESS_THRESHOLD_TO_DECREASE_DELAY == 0) {
                    _logger.LogInformation(Log($"Removed {removedCount} events so far"));
                }
            }

            return SyncResult.Success;
        } catch (Exception ex) {
            _logger.LogError(Log("Error clearing events from Example calendar: " + ex.Message));
            return SyncResult.Failed;
        }
    }

    /// <summary>
    /// Every 10 consecutive successes cut the delay by 20%, down to a floor of 500 ms. Example:
    /// 1000 → 800 → 640 → 512 → 500. Any rate-limit retry resets the streak.
    /// </summary>
    private void RecordSuccessfulOperation() {
        _consecutiveSuccessfulOperations++;

        // If we've had enough consecutive successes, try decreasing the delay
        if (_consecutiveSuccessfulOperations >= SUCCESS_THRESHOLD_TO_DECREASE_DELAY) {
            var oldDelay = _currentDelayMs;

            // Decrease by 20%, but don't go below minimum
            _currentDelayMs = Math.Max((int)(_currentDelayMs * 0.8), MIN_DELAY_MS);

            if (_currentDelayMs != oldDelay) {
                _logger.LogDebug(Log($"Decreasing delay to {_currentDelayMs}ms after {_consecutiveSuccessfulOperations} successful operations"));
            }

            _consecutiveSuccessfulOperations = 0;
        }
    }

    /// <summary>
    /// Creates a retry policy for API operations with exponential backoff.
    /// </summary>
    private AsyncRetryPolicy CreateRetryPolicy(ref int updateFailures, ref int insertFailures) {
        // Discards only. The values are never read or written through the policy.
        _ = updateFailures;
        _ = insertFailures;

        // Only exceptions whose message matches a retryable text are retried. Others fail on the
        // first attempt and count as failures in the caller.
        return Policy.Handle<Exception>(ex => IsRetryableException(ex))
            .WaitAndRetryAsync(
                5, // Increased from 3 to 5 retries
                retryAttempt => {
                    // Exponential backoff with jitter
                    var baseDelay = TimeSpan.FromSeconds(Math.Pow(2, retryAttempt));
                    var jitter = TimeSpan.FromMilliseconds(new Random().Next(0, 1000));
                    // Cap maximum delay at 30 seconds
                    return TimeSpan.FromMilliseconds(Math.Min((baseDelay + jitter).TotalMilliseconds, 30000));
                },
                (exception, timeSpan, retryCount, context) => {
                    var message = Log($"Error processing event: {exception.Message}. Attempt {retryCount} of 5.");
                    if (retryCount < 3) {
                        _logger.LogDebug(message);
                    } else {
                        _logger.LogWarning(message);
                    }

                    // Adjust delay for rate limit errors
                    if (IsRateLimitException(exception)) {
                        // Counts each rate-limited retry attempt, not each failed operation. A
                        // single event that retries three times can reach the threshold.
                        Interlocked.Increment(ref _rateLimitErrorCount);

                        // Double the current delay, up to the maximum
                        _currentDelayMs = Math.Min(_currentDelayMs * 2, MAX_DELAY_MS);
                        _consecutiveSuccessfulOperations = 0;

                        _logger.LogWarning(Log($"Rate limit hit, increasing delay to {_currentDelayMs}ms"));

                        // Check if we've hit the rate limit threshold
                        if (_rateLimitErrorCount >= RATE_LIMIT_THRESHOLD) {
                            // Calculate random delay
                            var delayMinutes = new Random().Next(1, 14);
                            _nextSyncTime = DateTime.Now.AddMinutes(delayMinutes);
                            _rateLimitExceededFlag = true;

                            _logger.LogWarning(Log($"Delaying sync for {delayMinutes} minutes due to API rate limit errors..."));
                            // Throwing from the retry callback aborts the remaining retries. The
                            // exception leaves ExecuteAsync, and the outer catch in
                            // SyncEventsAsync turns it into RateLimitExceeded.
                            throw new OperationCanceledException("Rate limit exceeded, sync operation canceled");
                        }
                    }

                    return Task.CompletedTask;
                }
            );
    }

    /// <summary>
    /// Determines if an exception is retryable (network issues, temporary service problems, etc.)
    /// </summary>
    private bool IsRetryableException(Exception ex) {
        // Check for Example API errors that are retryable
        if (ex.Message?.Contains("Rate Limit Exceeded", StringComparison.OrdinalIgnoreCase) == true) {
            return true;
        }

        // Process errors
        if (ex.Message?.Contains("Error occurred while processing the request", StringComparison.OrdinalIgnoreCase) == true) {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Determines if an exception is specifically a rate limit error
    /// </summary>
    private bool IsRateLimitException(Exception ex) {

        // Check for Example API errors that are rate limits
        if (ex.Message?.Contains("Rate Limit Exceeded", StringComparison.OrdinalIgnoreCase) == true) {
            // Every rate-limit exception is also retryable, so these errors are both retried and
            // slowed down.
            return true;
        }

        return false;
    }

    /// <summary>
    /// Prefixes the managed thread ID, e.g. "[7] message", so interleaved async work can be told
    /// apart in the log.
    /// </summary>
    private static string Log(string logMessage) => $"[{Thread.CurrentThread.ManagedThreadId}] {logMessage}";

    /// <summary>
    /// Releases the resources used by the ExampleCalendarProvider.
    /// </summary>
    public void Dispose() {
        // Repeated calls do nothing further.
        if (!_disposed) {
            _disposed = true;
        }
    }
}
