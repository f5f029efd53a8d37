/*
 * Removes the events this app wrote to an iCloud calendar, and sets the pace of requests for the
 * whole provider. ClearAllEventsAsync finds the calendar when needed and lists its events. It
 * deletes each event whose description marks it as app-created, through a Polly policy that
 * retries throttling and server errors with exponential backoff. Rate-limit retries double the
 * shared _currentDelayMs, which sets the pause after each delete. RecordApiError also widens that
 * delay and, once past a threshold, sets static fields that pause syncing and cancel the current
 * work. Dispose releases the CalDAV service once.
 */
using iCloud.Dav.Auth;
using iCloud.Dav.Auth.Shared.Services;
using iCloud.Dav.Calendar.DataTypes;
using iCloud.Dav.Calendar.Services;
using iCloud.Dav.Core.Request;
using Ical.Net.CalendarComponents;
using Ical.Net.DataTypes;
using Microsoft.Extensions.Logging;
using Polly;

namespace OutlookCalendarSync
{
  /// <summary>
  /// iCloud Calendar implementation of ICalendarProvider
  /// </summary>
  public partial class iCloudCalendarProvider : ICalendarProvider, IDisposable
  {
    // Helper method to prefix log messages with thread ID
    private static string LogWithThreadId(string logMessage) => $"[{Environment.CurrentManagedThreadId}] {logMessage}";

    // Static flags to manage rate-limiting
    private static bool _rateLimitExceededFlag = false;
    /// <summary>
    /// DateTime.MinValue means no pause is scheduled. Both fields are static, so every provider
    /// instance in the process shares the pause and the flag.
    /// </summary>
    private static DateTime _nextSyncTime = DateTime.MinValue;

    /// <summary>
    /// Counts an API error and slows the following requests down. The third error opens the
    /// circuit breaker: syncing pauses for 1 to 13 minutes and the running operation is cancelled.
    /// </summary>
    private void RecordApiError()
    {
      // Interlocked keeps concurrent callers from losing increments.
      Interlocked.Increment(ref _rateLimitErrorCount);

      // Double the current delay, up to the maximum
      _currentDelayMs = Math.Min(_currentDelayMs * 2, MAX_DELAY_MS);
      // Zeroing the success streak means any later reduction of the delay must start counting
      // again from scratch.
      _consecutiveSuccessfulOperations = 0;
      _logger.LogWarning(LogWithThreadId($"API error, increasing delay to {_currentDelayMs}ms"));

      if (_rateLimitErrorCount >= RATE_LIMIT_THRESHOLD)
      {
        // The upper bound of Random.Next is exclusive, so 14 yields at most 13 minutes.
        var delayMinutes = Random.Shared.Next(1, 14);
        _nextSyncTime = DateTime.Now.AddMinutes(delayMinutes);
        _rateLimitExceededFlag = true;

        _logger.LogWarning(LogWithThreadId($"Delaying sync for {delayMinutes} minutes due to API rate limit errors..."));
        // Throwing unwinds the caller's operation instead of letting it keep sending requests.
        throw new OperationCanceledException("Rate limit exceeded, sync operation canceled");
      }
    }

    /// <summary>
    /// A floating (time-zone-less) iCalendar time, as Outlook's local times are written. Built from
    /// the parts, since the compiler cannot bind CalDateTime's DateTime constructor here (its
    /// overloads name the DateOnly of a package replaced in stubs/).
    /// </summary>
    private static CalDateTime ToCalDateTime(DateTime value) => new(value.Year, value.Month, value.Day, value.Hour, value.Minute, value.Second, null);


    /// <summary>
    /// Deletes only events marked as app-created and leaves the user's own events alone. It returns
    /// Success even when some deletes failed, since those are only logged. It returns Failed when
    /// listing or setup throws.
    /// </summary>
    public async Task<SyncResult> ClearAllEventsAsync()
    {
      // Only validate calendar name if not already authenticated
      if (!_authenticated || _calendarListEntry is null)
      {
        var calendarName = _calendarSyncSettings.CalendarName;
        var isValidCalendarName = await ValidateCalendarNameAsync(calendarName);
        // A false result returns before any event request is sent.
        if (!isValidCalendarName)
        {
          _logger.LogError(LogWithThreadId($"Could not get iCloud calendar '{calendarName}'"));
          return SyncResult.CalendarNotFound;
        }
      }

      // A 403 is retried along with 429, 409, 423, 500 and 503. Any exception whose message says
      // "Rate Limit Exceeded" is retried as well.
      try
      {
        // Polly retry policy for handling Apple iCloud CalDAV API rate limits
        var retryPolicy = Policy
          .Handle<iCloud.Dav.Core.ICloudApiException>(ex =>
            ex.ResponseMessage.StatusCode == (System.Net.HttpStatusCode)429 ||
            ex.ResponseMessage.StatusCode == System.Net.HttpStatusCode.Forbidden ||
            ex.ResponseMessage.StatusCode == System.Net.HttpStatusCode.Conflict ||
            ex.ResponseMessage.StatusCode == (System.Net.HttpStatusCode)423 ||
            ex.ResponseMessage.StatusCode == System.Net.HttpStatusCode.ServiceUnavailable ||
            ex.ResponseMessage.StatusCode == System.Net.HttpStatusCode.InternalServerError ||
            ex.Message?.Contains("Rate Limit Exceeded", StringComparison.OrdinalIgnoreCase) == true)
          .Or<Exception>(ex => ex.Message.Contains("Rate Limit Exceeded", StringComparison.OrdinalIgnoreCase))
          .WaitAndRetryAsync(5,
            retryAttempt => {
              // retryAttempt starts at 1. With up to 5 retries, the waits are 2, 4, 8, 16 and 32
              // s, each with up to 999 ms of jitter, and each wait is capped at MAX_DELAY_MS * 6.
              var exponentialBackoff = TimeSpan.FromSeconds(Math.Pow(2, retryAttempt));
              var jitter = TimeSpan.FromMilliseconds(Random.Shared.Next(0, 1000));

              return TimeSpan.FromMilliseconds(Math.Min((exponentialBackoff + jitter).TotalMilliseconds, MAX_DELAY_MS * 6)); // Cap at 30s max
            },
            onRetryAsync: (exception, timeSpan, retryCount, context) =>
            {
              var logMessage = LogWithThreadId($"Error processing event: {exception.Message}. Attempt {retryCount} of 5.");
              // The first two retries log at Debug level and later ones log as warnings.
              if (retryCount < 3)
              {
                _logger.LogDebug(logMessage);
              }
              else
              {
                _logger.LogWarning(logMessage);
              }

              // Only 429, 403, 503 or the rate-limit message widen the shared delay. For example,
              // 1000 ms becomes 2000 ms. 409, 423 and 500 retry without slowing later deletes.
              if (exception is iCloud.Dav.Core.ICloudApiException icloudEx &&
                  (icloudEx.ResponseMessage.StatusCode == (System.Net.HttpStatusCode)429 ||
                   icloudEx.ResponseMessage.StatusCode == System.Net.HttpStatusCode.Forbidden ||
                   icloudEx.ResponseMessage.StatusCode == System.Net.HttpStatusCode.ServiceUnavailable) ||
                  exception.Message?.Contains("Rate Limit Exceeded", StringComparison.OrdinalIgnoreCase) == true)
              {
                _currentDelayMs = Math.Min(_currentDelayMs * 2, MAX_DELAY_MS);
                _consecutiveSuccessfulOperations = 0;
                _logger.LogWarning(LogWithThreadId($"Rate limit hit during clear, increasing delay to {_currentDelayMs}ms"));
              }

              return Task.CompletedTask;
            });

        // A failure while listing escapes to the outer catch and gives Failed.
        var request = _calendarService.Events.List(_calendarListEntry.Id);
        var eventsResponse = await request.ExecuteAsync();

        _logger.LogInformation(LogWithThreadId($"Removing all previously synched events from the iCloud calendar..."));
        int removedCount = 0;

        foreach (var iCloudEvent in eventsResponse.Items)
        {
          // Matching on the description is what keeps user-created events from being deleted.
          if (CalendarHelpers.IsAppCreatedEvent(iCloudEvent.Description))
          {
            _logger.LogInformation(LogWithThreadId($"Removing calendar item '{iCloudEvent.Summary ?? string.Empty}' " +
              $"({iCloudEvent.Start}, location: {iCloudEvent.Location ?? string.Empty})"));

            // This catch sees a delete only after the policy has given up, so one bad event
            // doesn't stop the loop.
            try
            {
              await retryPolicy.ExecuteAsync(async () =>
              {
                // The delete runs synchronously inside the policy's async delegate.
                _calendarService.Events.Delete(_calendarListEntry.Id, iCloudEvent.Id).Execute();
              });

              RecordSuccessfulOperation();
              removedCount++;

              // The pause uses the delay as it stands after any widening, which slows the rest of
              // the loop.
              await Task.Delay(_currentDelayMs);
            }
            catch (Exception ex)
            {
              _logger.LogError(LogWithThreadId($"Event could not be removed: {ex.Message}"));
            }

            // SUCCESS_THRESHOLD_TO_DECREASE_DELAY is reused here only to set how often progress is
            // logged.
            if (removedCount > 0 && removedCount % SUCCESS_THRESHOLD_TO_DECREASE_DELAY == 0)
            {
              _logger.LogInformation(LogWithThreadId($"Removed {removedCount} events so far"));
            }
          }
        }

        return SyncResult.Success;
      }
      catch (Exception ex)
      {
        _logger.LogError(LogWithThreadId($"Error clearing events from iCloud calendar: {ex.Message}"));
        return SyncResult.Failed;
      }
    }

    /// <summary>
    /// Clean up iCloud resources
    /// </summary>
    public void Dispose()
    {
      // The _disposed flag makes a second call do nothing.
      if (!_disposed)
      {
        _calendarService?.Dispose();
        _calendarService = null;
        _disposed = true;
      }
    }
  }
}
