/*
 * Runs one synchronization pass that copies Outlook calendar items into the target calendar
 * provider. It first takes a snapshot of the change flags that other code sets and clears them. It
 * then chooses between a partial pass over changed items and a full pass, and validates the target
 * calendar and the license. After connecting to Outlook, it collects single items inside the date
 * range plus expanded recurrence occurrences and hands them to SyncEventsAsync. Slow async steps
 * are waited on with WaitForTaskCompletion and a timeout, and pause or cancel flags are polled
 * between stages. It returns false for pauses, timeouts, license problems and Outlook errors and
 * true on its other exits, and the finally block releases Outlook COM objects when a pause or
 * cancel is active on exit.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Extensions.Logging;
using TorteTix.VendorCommon;

namespace OutlookCalendarSync;

public partial class Main : Form
{
    /// <summary>
    /// When clearTargetCalendarEventsAndExit is true, Outlook items are restricted but not
    /// iterated, so calendarEvents stays empty. The target calendar is then cleared, the cancel and
    /// exit flags are set, and the method returns before SyncEventsAsync runs.
    /// </summary>
    private bool SyncWorker(bool clearTargetCalendarEventsAndExit = false)
    {
        try
        {
            // Double-check: If this sync was queued before a pause was requested,
            // exit immediately without doing any work
            if (_pauseSyncUntil > DateTime.Now)
            {
                // A pass that was queued before the pause returns here without counting as an
                // iteration, because _iterationCount is incremented only after this check.
                _logger.LogDebug(WithThreadId($"Sync worker exiting immediately - pause is active until {_pauseSyncUntil:g}"));
                return false;
            }

            // The count feeds the first-pass test near the clear step, so
            // RemovePreviouslySynchedEventsUponStart acts only while _iterationCount equals 1.
            _iterationCount++;

            if (_calendarProvider?.IsReadyToSyncEvents == true)
                UpdateStatusText(Resources.UserInterfaceStrings.SynchronizationIsInProgressStatusText, false, false);

            // Reset at the start so that a settings change arriving while this pass runs sets the
            // flag again and is seen by the checks inside and after the item loop.
            _restartRequiredAfterSettingsChange = false;

            // The flags are copied into locals and then cleared, because handlers may set the
            // fields again during the pass. Later checks compare the local snapshot, which is why
            // this pass started, with the fields, which show what arrived since. For example, if
            // the snapshot is false and the field turns true mid-pass after a full sync, item
            // fetching breaks and the method returns true.
            var partialSyncRequiredAfterCalendarEventChange =
                _partialSyncRequiredAfterCalendarEventChange;
            var partialSyncForPotentialCalendarEventRemoval =
                _partialSyncForPotentialCalendarEventRemoval;
            var partialSyncGlobalEventIdsToConsiderForRemoval =
                _partialSyncGlobalEventIdsToConsiderForRemoval.ToArray();
            var fullSyncRequiredAfterCalendarEventRemoval = _fullSyncRequiredAfterCalendarEventRemoval;

            _partialSyncRequiredAfterCalendarEventChange = false;
            _partialSyncForPotentialCalendarEventRemoval = false;
            _partialSyncGlobalEventIdsToConsiderForRemoval.Clear();
            _fullSyncRequiredAfterCalendarEventRemoval = false;

            // Keyed by GlobalAppointmentID. An empty dictionary means a full pass: the item filter
            // in the loop is skipped and removal is not suppressed.
            var outlookCalendarItemsToSync = new ConcurrentDictionary<string, dynamic>();

            // only change a few calendar events without a full sync?
            if (_atLeastOneFullSyncWasPerformedAfterProgramStart &&
                !fullSyncRequiredAfterCalendarEventRemoval &&
                !_fullSyncInProgress &&
                partialSyncRequiredAfterCalendarEventChange)
            {
                // lets only change the modified events
                lock (_changedOutlookEvents)
                {
                    // Each changed event is copied under its GlobalAppointmentID. If two events
                    // share an id, the later one replaces the earlier.
                    foreach (var ev in _changedOutlookEvents.Values)
                        outlookCalendarItemsToSync.AddOrUpdate((string)((dynamic)ev).GlobalAppointmentID, ev,
                            (key, oldValue) => ev);

                    // Only the ids taken into this pass are removed from the shared dictionary,
                    // still under the same lock, so entries are not lost between the copy and the
                    // removal.
                    foreach (var kv in outlookCalendarItemsToSync)
                        _changedOutlookEvents.TryRemove(kv.Key, out _);
                }
            }
            else
            {
                // The flag is reset only on the successful path near the end, so any early return
                // leaves it true and the next pass is forced to be full again.
                _fullSyncInProgress = true;
            }

            // Pumps pending window messages so the status text set above is painted before the
            // slow steps below.
            Application.DoEvents();

            // Only an explicit false stops the pass here. The message reuses the sign-in error
            // text that is also shown for a failed calendar name check.
            if (_calendarProviderLoginSuccessful is false)
            {
                UpdateStatusText(Resources.UserInterfaceStrings
                    .ErrorOccurredWhileSigningInToTargetCalendarProviderStatusText, true);
                return false;
            }

            // this takes some time...
            var validateCalendarNameTask = _calendarProvider.ValidateCalendarNameAsync(_calendarSyncSettings.CalendarName);
            // Waits up to 30 seconds. On timeout the pass returns false with only a log entry and
            // no status text change.
            if (!WaitForTaskCompletion(validateCalendarNameTask, TimeSpan.FromSeconds(30)))
            {
                _logger.LogError(WithThreadId("Calendar validation timed out"));
                return false;
            }

            // A calendar name that does not validate is reported with the same sign-in error text
            // as a failed login.
            if (validateCalendarNameTask.Result == false)
            {
                UpdateStatusText(Resources.UserInterfaceStrings
                    .ErrorOccurredWhileSigningInToTargetCalendarProviderStatusText, true);
                return false;
            }

            // Check for cancellation before expensive operations
            if (_pauseSyncUntil > DateTime.Now || _cancelSyncRequested)
            {
                _logger.LogDebug(WithThreadId("Sync worker exiting - pause or cancellation detected before license check"));
                return false;
            }

            // force the license check while a purchase activation is still pending
            var purchaseActivationPending = Program.LocalLicenseStore.PendingPurchaseSinceUtc;

            // Records whether the "checking license" status was shown, so the "license is valid"
            // status further down appears only as its follow-up.
            var displayedCheckingLicense = false;
            // The checking status is shown for a previous Error or NoLicenseFile status or a
            // pending purchase, but not while a recovery workflow is running.
            if (_licenseInfo.Status == LicenseCheckResult.Error ||
                _licenseInfo.Status == LicenseCheckResult.NoLicenseFile ||
                purchaseActivationPending != null)
                if (!_licenseRecoveryWorkflowInProgress)
                {
                    _logger.LogInformation(WithThreadId("Check validity of license..."));
                    UpdateStatusText(Resources.UserInterfaceStrings.CheckValidityOfLicense, false);

                    displayedCheckingLicense = true;
                }

            // Preserve recovery-required state: do not retry remote checks
            // until the user performs an explicit recovery action. This
            // avoids surprising the user with background network calls
            // immediately after uninstall and subsequent reinstall.
            if (_licenseRecoveryRequired)
            {
                // While recovery is latched, no license check runs. The synthetic NoLicenseFile
                // result drives the pass into the recovery branch below on every pass.
                _licenseInfo = new LicenseInfo
                {
                    Status = LicenseCheckResult.NoLicenseFile,
                    RecoveryRequired = true
                };
            }
            else
            {
                // force is only set while a purchase is pending outside a recovery workflow, so a
                // new activation is picked up without waiting. During recovery the check is not
                // forced.
                _licenseInfo = Program.CheckLicense(forceOnlineCheck: purchaseActivationPending != null &&
                                                           !_licenseRecoveryWorkflowInProgress,
                    activateFreeVersion: false);
            }

            // No local license found at all — require explicit recovery.
            // If recovery fails, abort and do nothing else.
            if (_licenseInfo.RecoveryRequired || _licenseInfo.Status == LicenseCheckResult.NoLicenseFile)
            {
                // This branch is reached both from the latched state and from a fresh check that
                // finds no license file.
                _logger.LogError(WithThreadId("License check failed, no local license found. License recovery is required."));

                // Preserve the latched state and inform the user once
                if (_licenseRecoveryRequired == false)
                {
                    // Setting the latch before showing the box means the message appears once. The
                    // returned task is discarded, so the pass returns without waiting for the
                    // user.
                    _licenseRecoveryRequired = true;
                    _ = FlexibleMessageBox.ShowAsync(this,
                        Resources.UserInterfaceStrings.NoLicenseWasFoundOnThisComputerPleasePerformALicenseRecovery,
                        "Outlook Calendar Sync",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
                }

                // The status text is repeated on every pass while recovery is required, even after
                // the message box has been shown once.
                UpdateStatusText(Resources.UserInterfaceStrings.ErrorLicenseRecoveryIsRequired, true, true);
                return false;
            }

            // Handle messages for user from the license server before any other status/license handling
            if (_licenseInfo.IsMessageForUser)
            {
                // A server message is handled before any status-based branch. It is logged and
                // shown as status text on every pass, and shown in a box only once.
                _logger.LogError(WithThreadId(_licenseInfo.Message));
                UpdateStatusText(_licenseInfo.Message, true, true);

                // show the message to the user only once
                if (_licenseUserMessageShown == false)
                {
                    _licenseUserMessageShown = true;
                    _ = FlexibleMessageBox.ShowAsync(this,
                        _licenseInfo.Message,
                        "Outlook Calendar Sync",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
                }

                return false;
            }

            // Error, Invalid and None (not checked) stop the pass quietly; it retries later,
            // without offering renewal.
            if (_licenseInfo.Status == LicenseCheckResult.Error ||
                _licenseInfo.Status == LicenseCheckResult.Invalid || _licenseInfo.Status == LicenseCheckResult.None)
            {
                // Returning false here leaves the license fields as they are, so the next pass
                // repeats the check.
                _logger.LogError(WithThreadId("License check failed, will try again later"));
                UpdateStatusText(Resources.UserInterfaceStrings.ErrorLicenseCheckFailed, false);
                return false;
            }

            // Expired is the only status that can prompt the user. Within the purchase grace
            // window the pass falls through and syncs with the Expired status.
            if (_licenseInfo.Status == LicenseCheckResult.Expired)
            {
                // The grace window is five minutes after the pending purchase time, both in UTC.
                // For example, with a purchase pending since 10:00 UTC, a pass at 10:04 falls
                // through, while a pass at 10:06 shows the prompt.
                if (purchaseActivationPending != null &&
                    DateTime.UtcNow <= purchaseActivationPending.Value.AddMinutes(5))
                {
                    // license may be still in the processing queue in the cloud, thus don't show the
                    // error message yet

                    // fall through
                }
                else
                {
                    _logger.LogError(WithThreadId("License expired"));
                    UpdateStatusText(Resources.UserInterfaceStrings.ErrorLicenseExpired, false);

                    // Offer the user to switch to the free version or prolong the license!
                    if (_licenseRecoveryWorkflowInProgress == false)
                    {
                        // The default button is Cancel. No switches to the free version and
                        // continues the pass, Yes opens the payment form, and Cancel stops until a
                        // later successful check.
                        var answer = FlexibleMessageBox.ShowAsync(this,
                            Resources.UserInterfaceStrings.TheLicenseExpiredDoYouWantToRenewItNow +
                            Environment.NewLine + Environment.NewLine +
                            Resources.UserInterfaceStrings.NoteLicenseProcessingMayTakeAFewMinutes +
                            Environment.NewLine + Environment.NewLine +
                            Resources.UserInterfaceStrings.NoWillSwitchToTheFreeVersion,
                            "Outlook Calendar Sync",
                            MessageBoxButtons.YesNoCancel,
                            MessageBoxIcon.Warning, MessageBoxDefaultButton.Button3);

                        if (answer == DialogResult.No)
                        {
                            _logger.LogInformation(WithThreadId("Switching to the free version..."));
                            UpdateStatusText(Resources.UserInterfaceStrings.SwitchingToTheFreeVersion, false);

                            // The pass continues only if the status switches to Free. Any other
                            // result returns false and retries on a later pass.
                            _licenseInfo = Program.CheckLicense(true, true);
                            if (_licenseInfo.Status != LicenseCheckResult.Free)
                            {
                                _logger.LogError(
                                    WithThreadId("Activation of the free version failed, will try again later"));
                                UpdateStatusText(
                                    Resources.UserInterfaceStrings.ErrorActivationOfTheFreeVersionFailed,
                                    false);
                                return false;
                            }

                            // Reaching here means the forced check returned Free, so the
                            // free-version block below caps the date range in this same pass.
                            _logger.LogInformation(WithThreadId("The free version was successfully activated"));
                            UpdateStatusText(Resources.UserInterfaceStrings.FreeVersionWasActivated,
                                false, true);
                        }
                        else if (answer == DialogResult.Yes)
                        {
                            // After the payment form the pass stops. The new license is picked up
                            // by a later pass, which forces an online check while the purchase is
                            // pending.
                            ShowPaymentForm(false);

                            return false;
                        }
                        else if (answer == DialogResult.Cancel)
                        {
                            _logger.LogInformation(WithThreadId("The user canceled the license renewal"));
                            UpdateStatusText(
                                Resources.UserInterfaceStrings
                                    .SynchronizationStoppedUntilNextSuccessfulLicenseCheck, false, true);
                            return false;
                        }
                    }
                }
            }

            // A new trial only changes the status text, and the pass continues as licensed.
            if (_licenseInfo.Status == LicenseCheckResult.NewTrial)
            {
                _logger.LogInformation(WithThreadId("The trial period has started"));
                UpdateStatusText(Resources.UserInterfaceStrings.TrialPeriodStarted, false);
            }

            if (_licenseInfo.Status == LicenseCheckResult.Free)
            {
                _logger.LogInformation(WithThreadId(
                    "This free version of the product will only sync the current day and the next day's events!"));

                // Both settings objects are capped, and the range below is read from
                // Program.CalendarSyncSettings, so the cap applies in this pass. With 0 past days
                // and 1 future day, the range runs from today at 00:00 to tomorrow at 23:59:59.
                Program.CalendarSyncSettings.PastDaysToSync = 0;
                _calendarSyncSettings.PastDaysToSync = 0;
                Program.CalendarSyncSettings.FutureDaysToSync = 1;
                _calendarSyncSettings.FutureDaysToSync = 1;

                // Reloads the settings, after the caps are written to both objects, so the form
                // presents the capped day counts.
                LoadSettings();

                // Controls are set again on every pass, so a license that is no longer free turns
                // them back on in the else branch.
                DisableControlsForFreeLicense(true);
            }
            else
            {
                DisableControlsForFreeLicense(false);
            }

            // Only shown after a checking status, so a pass without one does not overwrite the
            // status with this text.
            if (displayedCheckingLicense)
            {
                _logger.LogInformation(WithThreadId("The license is valid"));
                UpdateStatusText(Resources.UserInterfaceStrings.LicenseIsValid, false, true);
            }

            if (_calendarProvider?.IsReadyToSyncEvents == true)
            {
                _logger.LogInformation(WithThreadId("The synchronization is in progress..."));
                UpdateStatusText(Resources.UserInterfaceStrings.SynchronizationIsInProgressStatusText, false);
            }

            // Check for cancellation before expensive Outlook operations
            if (_pauseSyncUntil > DateTime.Now || _cancelSyncRequested)
            {
                _logger.LogDebug(WithThreadId("Sync worker exiting - pause or cancellation detected before Outlook initialization"));
                return false;
            }

            // Outlook COM objects are rebuilt either when Outlook is not connected or when this
            // pass was started by a removal, which needs a full sync.
            if (!IsOutlookConnected() || fullSyncRequiredAfterCalendarEventRemoval)
            {
                if (!InitializeOutlookComObjects())
                {
                    _logger.LogInformation(
                        WithThreadId("Outlook connection failed, cancelling sync and retrying later..."));
                    UpdateStatusText(Resources.UserInterfaceStrings
                        .ErrorOutlookAccessFailedTryingAgainLater);
                    // A failed Outlook connection returns true, not false, after setting the
                    // status text that announces a retry.
                    return true;
                }
            }
            else
            {
                _logger.LogDebug(WithThreadId("Outlook is running and connected"));
            }

            // backup settings to have them consistent for the whole sync process
            var subjectIgnorePatterns = Program.CalendarSyncSettings.SubjectIgnorePatterns ??
                                        new List<string>();

            // Settings are read once into locals so the whole pass uses one consistent set. Null
            // pattern lists become empty lists, so the ignore checks match nothing.
            var organizerIgnorePatterns = Program.CalendarSyncSettings.OrganizerIgnorePatterns ??
                                          new List<string>();

            var transformationPatterns = Program.CalendarSyncSettings.TransformationPatterns;
            var excludeLocations = Program.CalendarSyncSettings.ExcludeLocations;
            var pastDaysToSync = Program.CalendarSyncSettings.PastDaysToSync;
            var dontRemoveOlderPastEvents = Program.CalendarSyncSettings.DontRemoveOlderPastEvents;
            var dontUpdatePastEventsAtAll = Program.CalendarSyncSettings.DontUpdatePastEventsAtAll;
            var futureDaysToSync = Program.CalendarSyncSettings.FutureDaysToSync;

            // startDate is midnight, PastDaysToSync days back. endDate is one second before
            // midnight after the last future day. For example, at 14:00 on the 10th with 3 past
            // and 5 future days, the range runs from the 7th at 00:00 to the 15th at 23:59:59.
            var startDate = DateTime.Now.AddDays(-1 * pastDaysToSync).Date;
            var endDate = DateTime.Now.AddDays(futureDaysToSync + 1).Date.AddSeconds(-1);

            // Collects the Outlook items and expanded occurrences handed to SyncEventsAsync. It
            // stays empty when the provider is not ready or in clear mode.
            var calendarEvents = new List<dynamic>();

            // Only fetch Outlook calendar items if the target calendar provider is ready
            if (_calendarProvider?.IsReadyToSyncEvents == true)
            {
                _logger.LogInformation(WithThreadId("Get Outlook calendar items with filter"));

                // The "g" format follows the current culture. The filter keeps items that end on
                // or after the start date, plus all recurring series, whose own End can lie
                // earlier. Items starting after endDate still pass it and are dropped by the start
                // check in the loop.
                var filterStart = startDate.ToString("g");

                var filter = "([End] >= '" + filterStart + "' OR [IsRecurring] = 'Yes')";
                _logger.LogDebug(WithThreadId("Outlook filter: " + filter));

                // The restricted collection is stored in a field rather than a local, and this
                // happens in clear mode too, although iteration is then skipped.
                _calendarItems = _calendarFolder.Items.Restrict(filter);

                // In clear mode the loop and its early returns are skipped entirely, and control
                // goes on to the clear step.
                if (!clearTargetCalendarEventsAndExit)
                {
                    _logger.LogInformation(WithThreadId("Iterate through all Outlook calendar items..."));
                    if (_calendarItems == null || _calendarItems.Count == 0)
                    {
                        _logger.LogInformation(WithThreadId("No calendar items could be retrieved"));
                        // With no items, the method returns before SyncEventsAsync, so nothing is
                        // removed from the target calendar in this pass.
                        return true;
                    }

                    // Blocks, while ShouldDelaySync is true, in 3-second non-blocking waits, and
                    // logs only once per wait. It runs before each item so Outlook is not read
                    // while the user works in it.
                    void Delay()
                    {
                        // don't modify the outlook calendar while the user is working on it
                        var displayedDelayLog = false;
                        while (ShouldDelaySync())
                        {
                            if (displayedDelayLog == false)
                            {
                                _logger.LogInformation(
                                    WithThreadId($"Pausing the sync until the user has been inactive in Outlook for {_outlookUserInactivityTimeSpan.TotalSeconds} seconds"));
                                displayedDelayLog = true;
                            }

                            Program.WaitNonblocking(TimeSpan.FromSeconds(3));
                        }
                    }

                    // Items skipped by the partial filter or the ignore patterns are counted too.
                    // The change check after each item starts only after the sixth item.
                    var processedItemCount = 0;
                    // Iterate over Outlook calendar items
                    foreach (var outlookItem in _calendarItems)
                    {
                        // Check for pause or cancellation before processing each calendar item
                        // Use immediate return to prevent any further work from being done
                        if (_pauseSyncUntil > DateTime.Now || _cancelSyncRequested)
                        {
                            _logger.LogDebug(WithThreadId("Sync worker exiting - pause or cancellation detected during Outlook item processing"));
                            // This return leaves _fullSyncInProgress set and already collected
                            // events unsynced. The finally block sees the pause or cancel flag and
                            // releases the COM objects.
                            return false;
                        }
                        
                        processedItemCount++;

                        Program.ApplicationDoEvents();
                        // Delay runs after the per-item pause and cancel check, so a pause
                        // requested during a long delay takes effect only at the next item.
                        Delay();

                        // When a specific event was changed, then there will not be a single event
                        // object, but one for the change and one for the event itself
                        if (outlookCalendarItemsToSync.Count > 0 &&
                            !outlookCalendarItemsToSync.ContainsKey(outlookItem.GlobalAppointmentID) &&
                            !outlookCalendarItemsToSync.Values.Any(ev => AreSameOutlookEvent(ev, outlookItem)))
                            continue;

                        try
                        {
                            // A null subject or organizer becomes an empty string, which an ignore
                            // pattern can still match.
                            var itemSubject = outlookItem.Subject ?? string.Empty;
                            var itemOrganizer = outlookItem.Organizer ?? string.Empty;

                            // Apply subject ignore patterns
                            if (MatchesIgnorePattern(itemSubject, subjectIgnorePatterns))
                            {
                                // A matching single item is skipped outright. A matching recurring
                                // series is still expanded, and its occurrences are filtered one
                                // by one below.
                                if (!outlookItem.IsRecurring)
                                {
                                    _logger.LogInformation(WithThreadId($"Ignoring calender item '{itemSubject}' (subject matches ignore list)"));
                                    continue;
                                }

                                _logger.LogInformation(WithThreadId($"Ignoring occurrences of calender item '{itemSubject}' individually (subject matches ignore list)"));
                            }

                            // Apply organizer ignore patterns
                            if (MatchesIgnorePattern(itemOrganizer, organizerIgnorePatterns))
                            {
                                // An organizer match skips the whole item, including every
                                // occurrence of a recurring series.
                                _logger.LogInformation(WithThreadId($"Ignoring calender item '{itemSubject}' (organizer matches ignore list)"));
                                continue;
                            }


                            // make sure no events from outside the range end up in the google calendar
                            if (outlookItem.IsRecurring)
                            {
                                _logger.LogInformation(WithThreadId($"Get recurrence pattern for '{outlookItem.Subject}'"));
                                dynamic pattern = outlookItem.GetRecurrencePattern();

                                // AppointmentItem representing all instances in the recurrence series
                                _logger.LogInformation(WithThreadId("Calculating occurrences..."));

                                // Materialize occurrences on a background task to avoid blocking the STA thread
                                var calFolder = _calendarFolder;
                                // Only this expansion runs on a pool thread. The folder reference
                                // is copied into a local first so the lambda captures that value
                                // rather than the field.
                                var recurrenceTask = Task.Run(() => RecurrencePatternHelpers.GetOccurrences(pattern, outlookItem, startDate, endDate, null, calFolder));
                                // A series that takes longer than two minutes is skipped with a
                                // warning. The pass goes on with the remaining items.
                                if (!WaitForTaskCompletion(recurrenceTask, TimeSpan.FromMinutes(2)))
                                {
                                    _logger.LogWarning(WithThreadId($"Recurrence calculation timed out for '{outlookItem.Subject}'"));
                                    continue;
                                }

                                dynamic occurrences = recurrenceTask.Result;

                                // Iterate over the instances in the recurrence series
                                foreach (dynamic instance in occurrences)
                                    // Apply subject ignore patterns to recurring instances
                                    if (!MatchesIgnorePattern(instance.Subject ?? string.Empty, subjectIgnorePatterns))
                                        calendarEvents.Add(instance);
                            }
                            // single events are only synced if they start inside the range
                            else if (outlookItem.Start >= startDate && outlookItem.Start <= endDate)
                            {
                                calendarEvents.Add(outlookItem);
                            }
                        }
                        catch (COMException ex)
                        {
                            // The message is lowercased, and a COM error is treated as skippable
                            // only if it contains all three words "not", "match" and "conflict".
                            // Any other COM error inside the loop ends the pass with false.
                            var message = ex.Message.ToLower();
                            if (message.Contains("not") && message.Contains("match") && message.Contains("conflict"))
                            {
                                _logger.LogWarning(WithThreadId(ex.Message));
                                continue;
                            }
                            else
                            {
                                _logger.LogError(WithThreadId($"COMException occurred in SyncWorker: {ex.Message}"));
                                return false;
                            }
                        }

                        // Check for cancellation or restart request after each Outlook item
                        if (_cancelSyncRequested || _restartRequiredAfterSettingsChange ||
                            Program.ClearTargetCalendarEventsAndExitRequested)
                            break;

                        // Abort fetching of Outlook items if there was a change
                        if (processedItemCount > 5 &&
                            _atLeastOneFullSyncWasPerformedAfterProgramStart &&
                            partialSyncRequiredAfterCalendarEventChange == false &&
                            fullSyncRequiredAfterCalendarEventRemoval == false)
                        {
                            if (_partialSyncRequiredAfterCalendarEventChange)
                            {
                                _logger.LogInformation(
                                    WithThreadId("New Outlook calendar change detected, will start partial sync right after completion"));
                                break;
                            }

                            if (_fullSyncRequiredAfterCalendarEventRemoval)
                            {
                                _logger.LogInformation(
                                    WithThreadId("New Outlook calendar item removal detected, will start full sync right after completion"));
                                break;
                            }
                        }
                    }

                    // Pumps messages once after the loop so the UI catches up before the post-loop
                    // decisions.
                    Application.DoEvents();

                    // If cancellation is requested, exit without processing more

                    if (_cancelSyncRequested)
                    {
                        // The flag is cleared before the finally block runs, so that block
                        // releases the COM objects only if a pause is also active.
                        _cancelSyncRequested = false;
                        return false;
                    }

                    if (_restartRequiredAfterSettingsChange)
                    {
                        _logger.LogInformation(WithThreadId("Starting new sync after config change..."));
                        // Returning true after a settings change skips SyncEventsAsync. The events
                        // collected with the old settings are not sent.
                        return true;
                    }

                    // Matches the mid-loop break condition without the item count. A change that
                    // arrives late in the loop also ends the pass before syncing.
                    if (_atLeastOneFullSyncWasPerformedAfterProgramStart &&
                        partialSyncRequiredAfterCalendarEventChange == false &&
                        fullSyncRequiredAfterCalendarEventRemoval == false &&
                        (_partialSyncRequiredAfterCalendarEventChange ||
                         _fullSyncRequiredAfterCalendarEventRemoval))
                    {
                        _logger.LogInformation(WithThreadId("Starting new sync after Outlook calendar change..."));
                        return true;
                    }

                    if (Program.ClearTargetCalendarEventsAndExitRequested)
                    {
                        _logger.LogInformation(WithThreadId("Cancelled sync after user request to clear all synchronized events"));
                        // The clear itself is not done here. This pass only stops collecting and
                        // returns true.
                        return true;
                    }
                }
            }

            // Check for cancellation before expensive target calendar operations
            if (_pauseSyncUntil > DateTime.Now || _cancelSyncRequested)
            {
                _logger.LogDebug(WithThreadId("Sync worker exiting - pause or cancellation detected before target calendar sync"));
                return false;
            }

            // The && binds tighter than ||. Events are cleared either on request or on the first
            // counted pass when RemovePreviouslySynchedEventsUponStart is set.
            if (clearTargetCalendarEventsAndExit ||
                Program.RemovePreviouslySynchedEventsUponStart && _iterationCount == 1)
            {
                // remove existing recurrence pattern from target calendar as well as single events with the same 
                // subjects which fall inside the same date range
                if (_calendarProvider?.IsReadyToSyncEvents == true)
                    _logger.LogInformation(WithThreadId("Removing all previously synched events from the target calendar..."));

                // Waits up to five minutes. A timeout returns false and skips the sync below.
                var clearEventsTask = _calendarProvider.ClearAllEventsAsync();
                if (!WaitForTaskCompletion(clearEventsTask, TimeSpan.FromMinutes(5)))
                {
                    _logger.LogError(WithThreadId("Clear events operation timed out"));
                    return false;
                }

                // Any result other than Success is not logged here, and the pass continues to the
                // sync unless clear mode was requested.
                if (clearEventsTask.Result == SyncResult.Success)
                    _logger.LogInformation(WithThreadId(
                        "All previously synched events have been removed from the Google calendar"));

                if (clearTargetCalendarEventsAndExit)
                {
                    _logger.LogInformation(WithThreadId("Stopping synchronization and exiting program..."));
                    // After a 3-second non-blocking wait, setting the cancel flag makes the
                    // finally block release the COM objects, and _exitAfterSync is set for the
                    // exit.
                    Program.WaitNonblocking(TimeSpan.FromSeconds(3));
                    _cancelSyncRequested = true;
                    _exitAfterSync = true;
                    return true;
                }
            }

            // Prepare CalendarSyncOptions from current settings
            var syncOptions = new CalendarSyncOptions
            {
                SubjectIgnorePatterns = subjectIgnorePatterns,
                OrganizerIgnorePatterns = organizerIgnorePatterns,
                TransformationPatterns = transformationPatterns,
                ExcludeLocations = excludeLocations,
                DontRemoveOlderPastEvents = dontRemoveOlderPastEvents,
                DontUpdatePastEventsAtAll = dontUpdatePastEventsAtAll,
                RemoveEventsOnlyForGlobalIds = partialSyncGlobalEventIdsToConsiderForRemoval
            };

            // Removal is skipped when there is a changed-item set and this is not a partial pass
            // for a possible removal, or when a clear was requested. A full pass has an empty set,
            // so it passes false and removes; a partial pass for a possible removal removes only
            // events of RemoveEventsOnlyForGlobalIds.
            var skipRemovalOnSync = (!outlookCalendarItemsToSync.IsEmpty && !partialSyncForPotentialCalendarEventRemoval)
                                    || Program.ClearTargetCalendarEventsAndExitRequested;

            // An empty calendarEvents list with skipRemovalOnSync false can remove events in the
            // range from the target calendar. Waits up to ten minutes.
            var syncEventsTask = _calendarProvider.SyncEventsAsync(calendarEvents, startDate, endDate, syncOptions, skipRemovalOnSync);
            if (!WaitForTaskCompletion(syncEventsTask, TimeSpan.FromMinutes(10)))
            {
                _logger.LogError(WithThreadId("Sync operation timed out"));
                return false;
            }

            // Result is read only after the wait reports completion, so it does not block here.
            var syncResult = syncEventsTask.Result;

            Application.DoEvents();

            // react to the different remote calendar API rate limit statuses
            if (syncResult == SyncResult.NotAuthenticated ||
                syncResult == SyncResult.CalendarNotFound)
            {
                // e.g., when the remote calendar was deleted
                _logger.LogError(WithThreadId("Calendar not existing or authentication failed, restarting sync..."));
                // Setting the cancel flag keeps this pass from being recorded as completed, and
                // the finally block releases the COM objects.
                UpdateStatusText(Resources.UserInterfaceStrings.ErrorCouldNotSyncAllEvents, true, true);
                _cancelSyncRequested = true;
            }
            else if (syncResult == SyncResult.RateLimitExceeded)
            {
                _logger.LogInformation(
                    WithThreadId("Delaying due to target calendar provider API rate limits..."));
                UpdateStatusText(
                    "Delaying due to target calendar provider API rate limits...", true, true);
                // The delay flag keeps this pass from being recorded as completed. It stays set
                // until a later pass returns RateLimitRecovered.
                _delaySyncDueToApiRateLimitsRequested = true;
            }
            else if (syncResult == SyncResult.RateLimitRecovered)
            {
                // On recovery the delay flag is cleared, but the cancel flag is set, so this pass
                // is still not recorded as completed.
                _delaySyncDueToApiRateLimitsRequested = false;
                _cancelSyncRequested = true;
            }
            else if (syncResult != SyncResult.Success && syncResult != SyncResult.CalendarUpdated)
            {
                // Other failures only set the status text and log. They do not block the
                // completion recording below.
                _logger.LogError(WithThreadId("Failed to sync events to the target calendar"));
                UpdateStatusText(Resources.UserInterfaceStrings.ErrorCouldNotSyncAllEvents, true, true);
            }

            if (outlookCalendarItemsToSync.IsEmpty == false) 
                outlookCalendarItemsToSync.Clear();

            // Recording a completed pass enables partial passes and the mid-loop change
            // interruption on later passes. The flag is also set after a completed partial pass.
            if (_cancelSyncRequested == false && _delaySyncDueToApiRateLimitsRequested == false)
            {
                _logger.LogInformation(WithThreadId("Sync completed" + Environment.NewLine));
                _atLeastOneFullSyncWasPerformedAfterProgramStart = true;
                _lastSuccessfulFullSyncTime = DateTime.Now;
            }

            // Reset only when the method reaches this point, so every earlier return leaves the
            // next pass running as a full sync.
            _fullSyncInProgress = false;

            //Cancel any existing CancellationTokenSource
            DisposeAllCancellationTokens();

            // Clears every remaining changed event, including entries that handlers added after
            // the snapshot at the start of the pass.
            _changedOutlookEvents.Clear();
            calendarEvents.Clear();
            outlookCalendarItemsToSync.Clear();

            // True is returned even after a failed, cancelled or rate-limited sync result.
            return true;
        }
        catch (COMException comException)
        {
            // Catches COM errors outside the item loop's own handler, such as those from Restrict
            // or from the recurrence pattern call.
            _logger.LogError(WithThreadId($"Outlook interaction failed (1): {comException.Message}"));
            return false;
        }
        catch (Microsoft.CSharp.RuntimeBinder.RuntimeBinderException runtimeBinderException)
        {
            // Thrown when a dynamic member access on an Outlook object cannot be bound.
            _logger.LogError(WithThreadId($"Outlook interaction failed (2): {runtimeBinderException.Message}"));
            // This indicates that the required member(s) are not found on the Outlook items
            return false;
        }
        catch (MissingMemberException)
        {
            // Returns false without logging.
            return false;
        }
        finally
        {
            // Release Outlook object if pause or cancellation was requested
            if (_pauseSyncUntil > DateTime.Now || _cancelSyncRequested)
            {
                // Runs on every exit, including the exception paths. It releases the COM objects
                // only when a pause is active or the cancel flag is still set at that moment.
                _logger.LogDebug(WithThreadId("Releasing Outlook COM objects due to sync pause or cancellation"));
                ReleaseOutlookComObjects();
            }
        }
    }
}
