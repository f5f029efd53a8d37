/*
 * Reacts to Outlook calendar change notifications by debouncing them per appointment and queuing
 * changed items, or a full-sync flag, for the next sync run. A separate timer-driven monitor
 * compares the sync times recorded by UpdateSyncMonitoringState against the configured interval to
 * detect a stopped, overdue or hanging sync. When it finds one, HandleSyncIssue cancels and
 * restarts the scheduler for up to three consecutive failing checks, and on the next one
 * relaunches the whole process. None of the monitor checks run until InitializeSyncMonitoring has
 * started the timer. Form disposal also releases the Outlook COM objects and the calendar
 * provider.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Claims;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Timers;
using Ical.Net.CalendarComponents;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Configuration.UserSecrets;
using Microsoft.Extensions.Logging;
using Microsoft.Web.WebView2.Core;
using Timer = System.Timers.Timer;
#pragma warning disable CA1416 //WinForms desktop app running in Windows only

namespace OutlookCalendarSync;

public partial class Main : Form
{
    /// <summary>
    /// Period of the monitor timer; each tick runs OnSyncMonitorTimerElapsed once.
    /// </summary>
    private readonly TimeSpan syncMonitorInterval = TimeSpan.FromMinutes(2);
    /// <summary>
    /// Slack added to the configured sync interval before a full sync counts as overdue, e.g. a 30
    /// minute interval is flagged only after 35 minutes without a successful full sync.
    /// </summary>
    private readonly TimeSpan syncMonitorTolerance = TimeSpan.FromMinutes(5);
    /// <summary>
    /// HandleSyncIssue restarts the scheduler on attempts 1 to 3 and relaunches the application on
    /// attempt 4.
    /// </summary>
    private readonly int maxSyncRestartAttempts = 3;
    /// <summary>
    /// A sync attempt newer than the last successful full sync that started more than 15 minutes
    /// ago is treated as hanging.
    /// </summary>
    private readonly TimeSpan syncTimeoutWarning = TimeSpan.FromMinutes(15);

    /// <summary>
    /// Debounces change notifications: each appointment id keeps only its newest pending handler,
    /// which waits ten seconds and then marks the item for a partial sync, or requests a full sync
    /// when item is null.
    /// </summary>
    private void OnOutlookItemChanged(dynamic item)
    {
        CancellationTokenSource? eventCancellationTokenSource = null;

        try
        {
            // Checked before the delay so paused periods do not create token sources or log change
            // messages.
            if (_pauseSyncUntil > DateTime.Now)
            {
                _logger.LogDebug(WithThreadId(
                    $"Outlook calendar change event ignored - sync is paused until {_pauseSyncUntil:g}"));
                return;
            }

            var settings = Program.CalendarSyncSettings;

            if (!IsInSyncTimeWindow(DateTime.Now, settings))
            {
                _logger.LogDebug(WithThreadId(
                    $"Outlook calendar change event ignored - outside configured sync time window ({settings.SyncStartTime:hh\\:mm} - {settings.SyncEndTime:hh\\:mm})"));
                return;
            }

            _logger.LogInformation(WithThreadId(
                "Outlook calendar changed. Starting next sync as soon as possible."));

            // A null item comes from a removal, so all removals share the single key
            // "ItemRemoveEvent" and debounce each other.
            var globalId = item?.GlobalAppointmentID ?? "ItemRemoveEvent";

            var eventChangeDelayTime = TimeSpan.FromSeconds(10);

            // A handler already waiting for the same id is cancelled so only the latest change
            // within the ten seconds is processed.
            if (_cancellationTokens.TryGetValue(globalId,
                    out eventCancellationTokenSource))
            {
                _logger.LogInformation(WithThreadId(
                    "Skipping previous change event because of another update in a short time"));

                eventCancellationTokenSource.Cancel();
                eventCancellationTokenSource.Dispose();
            }

            var cts = new CancellationTokenSource();
            // Registering the new source replaces the old one; the check after the delay relies on
            // this to detect that a newer event took over.
            _cancellationTokens[globalId] = cts;

            _logger.LogInformation(WithThreadId(
                $"Waiting {eventChangeDelayTime.TotalSeconds} seconds before processing the change event to prevent duplicates..."));

            try
            {
                WaitForTaskCompletion(Task.Delay(eventChangeDelayTime, cts.Token),
                    eventChangeDelayTime, cts);
            }
            catch (OperationCanceledException)
            {
                // Disposal errors are ignored here because the superseding handler may already
                // have disposed this source.
                try { cts?.Dispose(); } catch (Exception) { };
                return; //exit quickly
            }


            // Proceeds only if this handler's source is still the registered one; otherwise a
            // newer event for the same id owns the processing.
            if (!_cancellationTokens.TryGetValue(globalId,
                    out eventCancellationTokenSource)
                || (cts != eventCancellationTokenSource))
                return;

            // Pause state and time window can change during the ten second wait, so both are
            // checked again before queuing anything.
            if (_pauseSyncUntil > DateTime.Now)
            {
                _logger.LogDebug(WithThreadId(
                    $"Outlook calendar change event cancelled during delay - sync is now paused until {_pauseSyncUntil:g}"));
                return;
            }

            if (!IsInSyncTimeWindow(DateTime.Now, Program.CalendarSyncSettings))
            {
                _logger.LogDebug(WithThreadId(
                    "Outlook calendar change event cancelled during delay - outside configured sync time window"));
                return;
            }

            if (item != null)
            {
                var outlookEvent = item; //Outlook AppointmentItem

                _logger.LogInformation(WithThreadId(
                    string.Format("Synching changed Outlook event: '{0}'", (string)outlookEvent.Subject)));

                // AddOrUpdate keeps only the latest item object per id, so repeated changes to one
                // appointment are synced once.
                lock (_changedOutlookEvents) //mark item as changed, process later
                {
                    _changedOutlookEvents.AddOrUpdate(globalId, outlookEvent,
                        (Func<string, object, object>)((key, oldValue) => outlookEvent));
                }

                // Both flags are set together so the next partial sync handles the changed item
                // and also checks whether it must be removed elsewhere.
                _partialSyncRequiredAfterCalendarEventChange = true;

                _partialSyncForPotentialCalendarEventRemoval = true;
                // Reading GlobalAppointmentID goes through a dynamic COM call that may throw,
                // hence the local catch that leaves the flags set anyway.
                try
                {
                    var id = (string)outlookEvent.GlobalAppointmentID;
                    if (!string.IsNullOrEmpty(id))
                    {
                        // Only add if not already present
                        if (!_partialSyncGlobalEventIdsToConsiderForRemoval.Contains(id))
                        {
                            _partialSyncGlobalEventIdsToConsiderForRemoval.Add(id);
                        }
                    }
                }
                catch
                {
                    // Ignore errors getting GlobalAppointmentID
                }
            }
            else
            {
                _logger.LogInformation(WithThreadId(
                    "Performing a full sync after some Outlook events have been deleted"));

                // Removals carry no item to identify, so a full sync is requested instead of a
                // partial one.
                _fullSyncRequiredAfterCalendarEventRemoval = true; //if Outlook event was deleted, invoke will have item==null
            }
        }
        catch (Exception ex)
        {
            // Messages mentioning CancellationToken are treated as aborted waits and dropped
            // without logging an error.
            if (ex.Message.Contains("CancellationToken",
                    StringComparison.InvariantCultureIgnoreCase))
            {
                //ignore aborted task
            }
            else
            {
                _logger.LogError(WithThreadId($"Outlook interaction failed: {ex.Message}"));
                _logger.LogInformation(WithThreadId(
                    "Skipping the processing of this change notification"));
            }
        }
    }

    /// <summary>
    /// Prefixes the managed thread id, e.g. "[7] Outlook calendar changed...", so log lines from
    /// timer, event and UI threads can be told apart.
    /// </summary>
    private static string WithThreadId(string logMessage)
    {
        return $"[{Thread.CurrentThread.ManagedThreadId}] {logMessage}";
    }

    internal string GetEncryptionIv()
    {
        // Removes trailing '=' characters from the literal, reverses the remaining characters and
        // appends "==" again.
        return new string("ENCRYPTION_IV_PLACEHOLDER==".TrimEnd('=').Reverse().ToArray()) + "==";
    }

    /// <summary>
    /// Resets the restart counter and starts an auto-resetting timer; System.Timers.Timer without a
    /// synchronizing object raises Elapsed on a thread-pool thread, not on the UI thread.
    /// </summary>
    private void InitializeSyncMonitoring()
    {
        try
        {
            _logger.LogDebug(WithThreadId("Initializing sync monitoring system..."));

            _syncMonitoringEnabled = true;
            _syncRestartAttempts = 0;

            _syncMonitorTimer = new Timer(syncMonitorInterval.TotalMilliseconds);
            _syncMonitorTimer.Elapsed += OnSyncMonitorTimerElapsed;
            _syncMonitorTimer.AutoReset = true;
            _syncMonitorTimer.Start();

            _logger.LogDebug(WithThreadId(
                $"Sync monitoring initialized - checking every {syncMonitorInterval.TotalMinutes} minutes"));
        }
        catch (Exception ex)
        {
            _logger.LogError(WithThreadId($"Failed to initialize sync monitoring: {ex.Message}"));
        }
    }

    /// <summary>
    /// Classifies the sync state into stopped, overdue or hanging and hands any problem to
    /// HandleSyncIssue; a check finding no problem resets the restart counter.
    /// </summary>
    private void OnSyncMonitorTimerElapsed(object? sender, ElapsedEventArgs e)
    {
        try
        {
            // While _cancelSyncRequested is set, which HandleSyncIssue does during a restart, the
            // monitor skips its checks.
            if (!_syncMonitoringEnabled || _cancelSyncRequested || _exitAfterSync)
            {
                return; //monitoring disabled or app is shutting down
            }


            var now = DateTime.Now;
            var settings = Program.CalendarSyncSettings;

            // An interval of zero disables syncing, so nothing can be overdue.
            if (settings.SyncIntervalInMinutes == 0)
            {
                return; //sync is disabled
            }


            if (!IsInSyncTimeWindow(now, settings))
            {
                return; //outside configured sync window
            }


            // Math.Max treats any interval below one minute as one minute, matching the interval
            // used in UpdateSyncMonitoringState.
            var syncInterval = TimeSpan.FromMinutes(Math.Max(settings.SyncIntervalInMinutes, 1));
            var timeSinceStartRange =
                TimeSpan.FromMinutes(5); //consider syncs around midnight, otherwise we have a full sync shortly after a regular sync

            var timeOfDay = now.TimeOfDay;
            var syncWindowStart = settings.SyncStartTime.ToTimeSpan();
            var startOfSyncRange = syncWindowStart.Add(timeSinceStartRange);
            // Skips the first five minutes after the window opens, e.g. with a 07:00 start no
            // check runs between 07:00 and 07:05.
            if (timeOfDay >= syncWindowStart && timeOfDay <= startOfSyncRange)
            {
                //sync window starts at full hour, we do that anyway
                return;
            }

            var syncStopped = false;
            var syncOverdue = false;
            var syncHanging = false;

            // A stopped scheduler is reported even while sync is paused, because the pause branch
            // below only clears the overdue and hanging flags.
            if (!_syncSchedulerRunning)
            {
                _logger.LogWarning(WithThreadId("Sync monitoring: Sync scheduler is not running"));
                syncStopped = true;
            }

            if (_pauseSyncUntil > DateTime.Now)
            {
                syncOverdue = false;
                syncHanging = false;
            }
            else
            {
                // DateTime.MinValue means no full sync has succeeded yet, so there is no reference
                // time to judge overdue against.
                if (_lastSuccessfulFullSyncTime != DateTime.MinValue)
                {
                    var timeSinceLastFullSync = now - _lastSuccessfulFullSyncTime;
                    var expectedMaxInterval = syncInterval +
                                              syncMonitorTolerance; //allow some tolerance

                    if (timeSinceLastFullSync > expectedMaxInterval)
                    {
                        _logger.LogWarning(WithThreadId(
                            $"Sync monitoring: " +
                            $"Full sync is overdue. Last successful full sync: {_lastSuccessfulFullSyncTime:yyyy-MM-dd HH:mm:ss}, " +
                            $"Expected interval: {syncInterval.TotalMinutes} minutes"));
                        syncOverdue = true;
                    }
                }

                // A hang is considered only when the latest attempt began after the last
                // successful full sync.
                if (_lastSyncAttemptTime != DateTime.MinValue &&
                    _lastSyncAttemptTime > _lastSuccessfulFullSyncTime)
                {
                    var timeSinceLastAttempt = now - _lastSyncAttemptTime;

                    if (timeSinceLastAttempt > syncTimeoutWarning)
                    {
                        _logger.LogWarning(WithThreadId(
                            $"Sync monitoring: " +
                            $"Sync appears to be hanging. Started: {_lastSyncAttemptTime:yyyy-MM-dd HH:mm:ss}, " +
                            $"Runtime: {timeSinceLastAttempt.TotalMinutes:F1} minutes"));
                        syncHanging = true;
                    }
                }
            }

            if (syncStopped || syncOverdue || syncHanging)
            {
                HandleSyncIssue(syncStopped, syncOverdue, syncHanging);
            }
            else if (_syncRestartAttempts > 0)
            {
                _logger.LogDebug(WithThreadId(
                    "Sync monitoring: Sync appears to be working normally, resetting restart attempts"));
                _syncRestartAttempts = 0;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(WithThreadId($"Error in sync monitoring: {ex.Message}"));
        }
    }

    /// <summary>
    /// Decides whether a time of day falls in the inclusive sync window; equal start and end mean
    /// no restriction.
    /// </summary>
    private bool IsInSyncTimeWindow(DateTime currentTime, CalendarSyncSettings settings)
    {
        var currentTimeOfDay = currentTime.TimeOfDay;

        var startTime = settings.SyncStartTime.ToTimeSpan();
        var endTime = settings.SyncEndTime.ToTimeSpan();

        if (startTime == endTime)
        {
            return true;
        }

        if (endTime > startTime)
        {
            return currentTimeOfDay >= startTime && currentTimeOfDay <= endTime;
        }

        // End before start means the window wraps midnight, e.g. 22:00 to 06:00 accepts 23:30 and
        // 05:00 but rejects 12:00.
        return currentTimeOfDay >= startTime || currentTimeOfDay <= endTime;
    }

    /// <summary>
    /// Runs on the monitor timer thread and blocks it for three seconds while a running sync is
    /// asked to cancel.
    /// </summary>
    private void HandleSyncIssue(bool syncStopped, bool syncOverdue, bool syncHanging)
    {
        _syncRestartAttempts++;

        _logger.LogWarning(WithThreadId(
            $"Sync monitoring: Handling sync issue (attempt {_syncRestartAttempts}/{maxSyncRestartAttempts}) - " +
            $"Stopped: {syncStopped}, Overdue: {syncOverdue}, Hanging: {syncHanging}"));

        if (_syncRestartAttempts <= maxSyncRestartAttempts)
        {
            try
            {
                _logger.LogDebug(WithThreadId("Sync monitoring: Attempting to restart sync process..."));

                //cancel any hanging sync operations
                _cancelSyncRequested = true;
                // The next sync after a restart is forced to be a full sync, whose completion
                // updates the time the overdue check uses.
                _fullSyncRequiredAfterCalendarEventRemoval = true;

                //wait a moment for cancellation to take effect
                Task.Delay(TimeSpan.FromSeconds(3)).Wait();

                // Cleared so the monitor, which returns early while it is set, keeps watching
                // after the restart, unless an exit, a pause or sleep was requested during the wait.
                if (!_exitAfterSync && _pauseSyncUntil <= DateTime.Now && !_enteringHibernationMode)
                    _cancelSyncRequested = false;

                //restart the sync scheduler if it's not running
                if (!_syncSchedulerRunning)
                {
                    // The scheduler is started without awaiting it, so the monitor thread returns
                    // right away and the next tick judges whether the restart worked.
                    _ = Task.Run(SyncScheduler);
                }

                _logger.LogDebug(WithThreadId("Sync monitoring: Sync process restart initiated"));
            }
            catch (Exception ex)
            {
                _logger.LogError(WithThreadId(
                    $"Sync monitoring: Failed to restart sync process: {ex.Message}"));
            }
        }
        else
        {
            _logger.LogError(WithThreadId(
                "Sync monitoring: Maximum restart attempts reached, restarting application..."));
            // Reached on the fourth consecutive failing check, after three scheduler restarts did
            // not help.
            RestartApplication();
        }
    }

    private void RestartApplication()
    {
        try
        {
            _logger.LogDebug(WithThreadId("Sync monitoring: Preparing to restart application..."));

            // Drops /config and /showConsole (case-insensitive) so the relaunched instance starts
            // in normal background mode.
            var existingArgs = Environment.GetCommandLineArgs().Skip(1).ToList()
                .Where(arg => ! arg.Equals("/config", StringComparison.OrdinalIgnoreCase) && ! arg.Equals("/showConsole", StringComparison.OrdinalIgnoreCase)).ToList();

            var executablePath = Program.GetExecutableFilepath();

            // Arguments containing spaces are wrapped in quotes so they stay one argument after
            // joining.
            var argsString = string.Join(" ", existingArgs.Select(arg =>
                arg.Contains(" ") ? $"\"{arg}\"" : arg));

            _logger.LogInformation(WithThreadId($"Sync monitoring: Restarting application: {executablePath} {argsString}"));

            // Monitoring is stopped before launching the new process so no further tick runs
            // during shutdown.
            _syncMonitoringEnabled = false;
            _syncMonitorTimer?.Stop();

            Process.Start(new ProcessStartInfo
            {
                FileName = executablePath,
                Arguments = argsString,
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = Environment.CurrentDirectory
            });

            _logger.LogDebug(WithThreadId(
                "Sync monitoring: New instance started, exiting current instance"));
            Application.Exit();
        }
        catch (Exception ex)
        {
            _logger.LogError(WithThreadId(
                $"Sync monitoring: Failed to restart application: {ex.Message}"));
            // On failure the instance keeps running, so monitoring is switched back on and later
            // ticks may try again.
            _syncMonitoringEnabled = true; //re-enable monitoring if restart failed
            _syncMonitorTimer?.Start();
        }
    }

    /// <summary>
    /// Records sync timing for the monitor: a start sets the attempt time, a completion sets the
    /// success time, and only a completed full sync moves _lastSuccessfulFullSyncTime and the next
    /// expected sync time.
    /// </summary>
    private void UpdateSyncMonitoringState(bool syncStarted, bool syncCompleted = false,
        bool isFullSync = false)
    {
        try
        {
            var now = DateTime.Now;

            if (syncStarted)
            {
                _lastSyncAttemptTime = now;
                _logger.LogDebug(WithThreadId(
                    $"Sync monitoring: Sync attempt started at {now:yyyy-MM-dd HH:mm:ss}"));
            }

            if (syncCompleted)
            {
                _lastSuccessfulSyncTime = now;
                _logger.LogDebug(WithThreadId(
                    $"Sync monitoring: Sync completed successfully at {now:yyyy-MM-dd HH:mm:ss} (Full sync: {isFullSync})"));

                if (isFullSync)
                {
                    _lastSuccessfulFullSyncTime = now;
                    _logger.LogDebug(WithThreadId(
                        $"Sync monitoring: Full sync completed successfully at {now:yyyy-MM-dd HH:mm:ss}"));

                    var settings = Program.CalendarSyncSettings;
                    var syncInterval =
                        TimeSpan.FromMinutes(Math.Max(settings.SyncIntervalInMinutes, 1));
                    // The expected time uses the same one-minute minimum as the monitor, e.g. an
                    // interval of 0 yields now plus one minute.
                    _nextExpectedSyncTime = now.Add(syncInterval);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(WithThreadId($"Error updating sync monitoring state: {ex.Message}"));
        }
    }

    protected override void Dispose(bool disposing)
    {
        // Managed components are disposed only on the explicit path; the COM release and provider
        // disposal below also run when disposing is false.
        if (disposing)
        {
            components?.Dispose();
            _inactivityTimer?.Dispose();
            _trayIcon?.Dispose();
        }

        ReleaseOutlookComObjects();
        _calendarProvider?.Dispose();

        base.Dispose(disposing);
    }
}
