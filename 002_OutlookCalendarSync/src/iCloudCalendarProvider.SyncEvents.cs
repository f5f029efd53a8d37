/*
 * Pushes a list of Outlook appointments into one iCloud calendar, then deletes app-created iCloud
 * events that no longer correspond to any of them. SyncEventsAsync first honours the shared
 * rate-limit flag and cooldown time and validates the calendar. It then fetches all iCloud events
 * once and walks the Outlook list, matching each appointment through a cascade of ID- and
 * content-based fallbacks before updating it or inserting a new one. Every update, insert and
 * delete goes through one Polly retry policy whose retries call RecordApiError. Each success calls
 * RecordSuccessfulOperation and waits _currentDelayMs, so pacing state is shared with the rest of
 * the class. The IDs gathered in two dictionaries during the first pass decide which events the
 * removal pass keeps.
 */
using iCloud.Dav.Core;
using Microsoft.Extensions.Logging;
using Polly;

namespace OutlookCalendarSync;

public partial class iCloudCalendarProvider : ICalendarProvider
{
    /// <summary>
    /// Returns a SyncResult instead of throwing: the rate-limit gate, calendar validation, API
    /// failures and cancellation each map to a value. outlookEvents holds late-bound appointment
    /// objects read through dynamic. startDate and endDate are used only by the removal pass; the
    /// update pass works on every appointment passed in. Setting skipRemovalOfSuperfluousEvents
    /// limits the run to updates and inserts, and the method also forces it on itself after three
    /// or more failures.
    /// </summary>
    public async Task<SyncResult> SyncEventsAsync(List<object> outlookEvents, DateTime startDate, DateTime endDate,
    CalendarSyncOptions options, bool skipRemovalOfSuperfluousEvents = false)
    {
        // CRITICAL: Check global flag FIRST to prevent ANY iCloud requests
        if (_rateLimitExceededFlag)
        {
            // If cooldown period has passed, reset flag and report the recovery
            if (DateTime.Now >= _nextSyncTime)
            {
                // Once the cooldown has passed, the flag and counters are cleared and the pacing
                // delay restarts at twice the base delay, capped by MAX_DELAY_MS. The method then
                // returns RateLimitRecovered without syncing, so the caller has to call again to
                // perform the actual sync.
                _rateLimitExceededFlag = false;
                _nextSyncTime = DateTime.MinValue;
                _rateLimitErrorCount = 0;
                // Reset to a reasonable delay
                _currentDelayMs = Math.Min(_baseDelayMs * 2, MAX_DELAY_MS);
                _consecutiveSuccessfulOperations = 0;
                return SyncResult.RateLimitRecovered;
            }
            else
            {
                // While the cooldown lasts nothing is sent to iCloud, and this warning is repeated
                // on every call until _nextSyncTime.
                _logger.LogWarning("iCloud CalDAV API rate limit was previously exceeded, skipping syncs until {NextSyncTime:yyyy-MM-dd HH:mm:ss}", _nextSyncTime);
                return SyncResult.RateLimitExceeded;
            }
        }

        // Use static provider API to validate calendar name
        var calendarName = _calendarSyncSettings.CalendarName;
        // A missing calendar is reported before the try block, so neither the retry policy nor the
        // event listing is set up.
        if (!await ValidateCalendarNameAsync(calendarName))
        {
            _logger.LogError($"Could not get iCloud calendar '{calendarName}'");
            return SyncResult.CalendarNotFound;
        }

        // Everything below sits in one try. An exception that escapes the per-event handlers, such
        // as a failure of the initial event listing, ends the run as Failed. A rethrown
        // cancellation ends it as RateLimitExceeded without an error log.
        try
        {
            // Clears the error count left by an earlier run before this run's retries start
            // recording errors again.
            _rateLimitErrorCount = 0;
            // Their sum, checked after the main loop, decides whether the removal pass may run.
            int updateFailures = 0;
            int insertFailures = 0;

            // Create the retry policy with circuit breaker integration
            var retryPolicy = Policy
                .Handle<ICloudApiException>(ex =>
                ex.ResponseMessage.StatusCode == (System.Net.HttpStatusCode)429 ||
                ex.ResponseMessage.StatusCode == System.Net.HttpStatusCode.Forbidden ||
                ex.ResponseMessage.StatusCode == System.Net.HttpStatusCode.Conflict ||
                ex.ResponseMessage.StatusCode == (System.Net.HttpStatusCode)423 ||
                ex.ResponseMessage.StatusCode == System.Net.HttpStatusCode.ServiceUnavailable ||
                ex.ResponseMessage.StatusCode == System.Net.HttpStatusCode.InternalServerError ||
                ex.Message?.Contains("Rate Limit Exceeded", StringComparison.OrdinalIgnoreCase) == true)
                .Or<Exception>(ex =>
                ex.Message.Contains("Rate Limit Exceeded", StringComparison.OrdinalIgnoreCase) ||
                ex.Message.Contains("Error occurred while processing the request", StringComparison.OrdinalIgnoreCase))
                .WaitAndRetryAsync(
                    retryCount: 5,
                    sleepDurationProvider: (retryAttempt) =>
                    {
                        // Exponential backoff with jitter for each retry
                        var exponentialBackoff = TimeSpan.FromSeconds(Math.Pow(2, retryAttempt));
                        // Only an ICloudApiException with status 429, 403, 409, 423, 503 or 500,
                        // or any exception whose message contains one of the two listed texts, is
                        // retried; others propagate on the first failure. The base delay is 2 to
                        // the power of the attempt: 2, 4, 8, 16 and 32 seconds for attempts one to
                        // five, each plus 0 to 999 ms of jitter.
                        var jitter = TimeSpan.FromMilliseconds(new Random().Next(0, 1000));

                        // Return min of calculated backoff or 30 seconds max
                        var totalDelay = exponentialBackoff + jitter;
                        // The 30000 ms cap only bites on the fifth attempt, where 32 s plus jitter
                        // becomes 30 s. A request is therefore tried at most six times, with
                        // roughly 60 to 64 seconds of backoff before the last exception reaches
                        // the caller's catch.
                        return TimeSpan.FromMilliseconds(Math.Min(totalDelay.TotalMilliseconds, 30000));
                    },
                    onRetryAsync: async (exception, timeSpan, retryCount, context) =>
                    {
                        // The key is read from the Polly context given to ExecuteAsync; when it is
                        // absent the log shows 'unknown'.
                        var eventIdentifier = context.ContainsKey("EventKey") ? context["EventKey"] as string : "unknown";
                        // Each retry logs and calls RecordApiError, which is how failing requests
                        // feed the class's shared rate-limit state. For 429, 403 or the rate-limit
                        // text, an extra wait of 5000 ms times the retry number, capped at
                        // MAX_DELAY_MS, adds to the backoff; for example 15000 ms on the third
                        // retry if the cap allows.
                        _logger.LogWarning($"Retry #{retryCount} for event '{eventIdentifier}' after {timeSpan.TotalMilliseconds}ms due to: {exception.Message}");

                        // Track the error and potentially open the circuit breaker
                        RecordApiError();

                        // Extra delay for rate limit errors
                        if (exception is ICloudApiException iCloudApiEx &&
                            (iCloudApiEx.ResponseMessage.StatusCode == (System.Net.HttpStatusCode)429 ||
                            iCloudApiEx.ResponseMessage.StatusCode == System.Net.HttpStatusCode.Forbidden ||
                            exception.Message?.Contains("Rate Limit Exceeded", StringComparison.OrdinalIgnoreCase) == true))
                        {
                            // For rate limit errors, add significant additional delay
                            await Task.Delay(Math.Min(5000 * retryCount, MAX_DELAY_MS));
                        }
                    }
                );

            // Fetches the calendar's events once, and every match in the loop and every removal
            // decision uses this snapshot. Events inserted during this run are not in it, so the
            // removal pass never considers them. The call is outside the retry policy, so a
            // failure here ends the run as Failed.
            var iCloudEvents = await _calendarService.Events.List(_calendarListEntry.Id).ExecuteAsync();

            _logger.LogInformation($"iCloud calendar event count: {iCloudEvents.Items.Count}");

            // Track which events we've processed with thread-safe dictionaries
            var processedEventsBySid = new System.Collections.Concurrent.ConcurrentDictionary<string, iCloud.Dav.Calendar.DataTypes.Event>();
            // Keys are the appointments' IDs plus the IDs found on matched iCloud events. The
            // removal pass reads only the keys, so the stored Event values are never consulted.
            var processedEventsByLegacyEid = new System.Collections.Concurrent.ConcurrentDictionary<string, iCloud.Dav.Calendar.DataTypes.Event>();

            _logger.LogInformation("Determining changes...");
            // processedCount drives the progress log only; removedCount counts successful deletes.
            int processedCount = 0;
            int removedCount = 0;

            // Process each Outlook event
            foreach (dynamic outlookEvent in outlookEvents)
            {
                // Check flags at the beginning of each iteration
                if (_rateLimitExceededFlag || Program.ClearTargetCalendarEventsAndExitRequested)
                {
                    // A retry that set the rate-limit flag makes the method return
                    // RateLimitExceeded right after the loop. A clear-and-exit request also breaks
                    // the removal loop at its first item, so the run returns Success without
                    // deleting anything.
                    break;
                }

                // Any of the three IDs may be empty. An empty SID skips the SID-based steps below,
                // and an empty EID skips the EID steps.
                string outlookStableId = CalendarHelpers.GetStableEventIdForOutlookAppointment(outlookEvent);
                string outlookLegacyEid = CalendarHelpers.GetLegacyEventIdForOutlookAppointment(outlookEvent);
                string outlookLegacyEidPrefix = CalendarHelpers.GetLegacyEventIdPrefixForOutlookAppointment(outlookEvent);

                // Filled by the first step in the cascade that finds something. Each later step
                // runs only while it is still null, so the order of the steps sets their
                // precedence.
                iCloud.Dav.Calendar.DataTypes.Event? matchingICloudEvent = null;
                // True when any step other than the exact SID lookup found the event; it only
                // changes what is logged when the SID is rewritten.
                bool matchedByFallback = false;

                // Matching has its own try, so one appointment whose properties or helper calls
                // throw does not stop the whole run.
                try
                {
                    // Try SID first (new stable format)
                    if (!string.IsNullOrEmpty(outlookStableId))
                    {
                        // Exact lookup: the SID stored in an iCloud event's description must equal
                        // the appointment's SID.
                        matchingICloudEvent = iCloudEvents.Items.FirstOrDefault(e =>
                            CalendarHelpers.GetStableEventIdFromDescription(e.Description) == outlookStableId);

                        // Fallback: same occurrence with hash changed (e.g. organizer display name change). Match by SID prefix (creation time) + start/end.
                        if (matchingICloudEvent is null)
                        {
                            // Collects every iCloud SID that matches by the helper's creation-time
                            // rule and takes it only when there is exactly one. Two or more
                            // candidates leave the event unmatched here rather than picking one.
                            var sidMatches = iCloudEvents.Items.Where(e =>
                                CalendarHelpers.GetStableEventIdFromDescription(e.Description) is string s &&
                                s.StartsWith("SID_", StringComparison.Ordinal) &&
                                CalendarHelpers.StableIdsMatchByLegacyCreationTime(s, outlookStableId)).ToList();
                            if (sidMatches.Count == 1)
                            {
                                matchingICloudEvent = sidMatches[0];
                                matchedByFallback = true;
                                _logger.LogDebug("Matched event '{Subject}' by unique SID CreationTime (hash changed), will update SID", (object)(outlookEvent.Subject ?? "?"));
                            }
                        }

                        // Fallback: match existing "New Event" placeholder by SID prefix (same occurrence, hash changed e.g. after display name/format change) + start/end
                        if (matchingICloudEvent is null)
                        {
                            // The regex captures 'SID_' plus the 14 digits. For example,
                            // 'SID_12345678901234_0a1b2c3d' yields 'SID_12345678901234'. A
                            // placeholder whose SID starts with that prefix plus '_' and whose
                            // start and end equal the appointment's is then taken. A SID that does
                            // not fit the pattern skips this step.
                            var outlookSid = outlookStableId.Trim();
                            var creationTimeMatch = System.Text.RegularExpressions.Regex.Match(outlookSid, @"^(SID_\d{14})_[a-f0-9]{8}");
                            if (creationTimeMatch.Success)
                            {
                                var outlookSidPrefix = creationTimeMatch.Groups[1].Value;
                                DateTime outlookStart = outlookEvent.Start;
                                DateTime outlookEnd = outlookEvent.End;
                                matchingICloudEvent = iCloudEvents.Items.FirstOrDefault(e =>
                                    e.Summary?.Trim() == CalendarHelpers.NEW_EVENT_PLACEHOLDER &&
                                    CalendarHelpers.GetStableEventIdFromDescription(e.Description) is string s &&
                                    s.StartsWith($"{outlookSidPrefix}_", StringComparison.Ordinal) &&
                                    e.Start is not null &&
                                    CalendarHelpers.DateTimesAreEqual(e.Start.Value, outlookStart) &&
                                    e.End is not null &&
                                    CalendarHelpers.DateTimesAreEqual(e.End.Value, outlookEnd));
                                if (matchingICloudEvent is not null)
                                {
                                    matchedByFallback = true;
                                    _logger.LogDebug("Matched stale 'New Event' placeholder for '{Subject}' by SID hash + start/end time, will update title and SID", (object)(outlookEvent.Subject ?? "?"));
                                }
                            }
                        }
                    }

                    // Try legacy EID if SID didn't match
                    if (matchingICloudEvent is null && !string.IsNullOrEmpty(outlookLegacyEid))
                    {
                        // Exact EID match first, then the first event whose EID starts with the
                        // appointment's EID prefix. Unlike the SID fallbacks, the prefix match
                        // takes the first hit even when several events qualify.
                        matchingICloudEvent = iCloudEvents.Items.FirstOrDefault(e =>
                            CalendarHelpers.GetLegacyEventIdFromDescription(e.Description) == outlookLegacyEid);

                        if (matchingICloudEvent is null && !string.IsNullOrEmpty(outlookLegacyEidPrefix))
                        {
                            matchingICloudEvent = iCloudEvents.Items.FirstOrDefault(e =>
                                CalendarHelpers.GetLegacyEventIdFromDescription(e.Description)?.StartsWith(outlookLegacyEidPrefix) == true);
                        }

                        if (matchingICloudEvent is not null)
                        {
                            // Every EID hit counts as a fallback, because the SID will be written
                            // over the description during the update.
                            matchedByFallback = true;
                            _logger.LogDebug("Matched event '{Subject}' using legacy EID, will migrate to SID", (object)(outlookEvent.Subject ?? "?"));
                        }
                    }

                    // Fallback: match by subject + start + end. Handles legacy-SID mismatch
                    // (iCloud drops an extra leading zero from creation timestamps, changing
                    // the hash) and also recovers from calendar moves without directly
                    // duplicating events.
                    if (matchingICloudEvent is null)
                    {
                        // Compares with the transformed subject, since that is what the update and
                        // insert paths write into Summary. The license status comes from
                        // _getLicenseInfo, or from a default LicenseInfo when no delegate is set.
                        var outlookSubject = CalendarHelpers.ApplyTransformationPatterns((outlookEvent.Subject ?? string.Empty).Trim(), options.TransformationPatterns, (_getLicenseInfo?.Invoke() ?? new TorteTix.VendorCommon.LicenseInfo()).Status);
                        DateTime outlookStart = outlookEvent.Start;
                        DateTime outlookEnd = outlookEvent.End;

                        // Summary must be equal as stored, untrimmed. Both times must agree
                        // according to DateTimesAreEqual with 2 as its last argument. An exception
                        // raised while evaluating this is handled by the catch below like any
                        // other comparison error.
                        matchingICloudEvent = iCloudEvents.Items.FirstOrDefault(e =>
                            e.Summary == outlookSubject &&
                            CalendarHelpers.DateTimesAreEqual(e.Start.Value, outlookStart, 2) &&
                            CalendarHelpers.DateTimesAreEqual(e.End.Value, outlookEnd, 2));

                        if (matchingICloudEvent is not null)
                        {
                            matchedByFallback = true;
                            _logger.LogDebug("Matched event '{Subject}' using Subject+Start+End fallback, will migrate to SID", (object)(outlookEvent.Subject ?? "?"));
                        }
                    }

                    // For recurring events whose OccurrenceId changed (e.g. after reschedule and reschedule back):
                    // match by series = same EXCEPTION prefix + same subject, then same start/end time.
                    if (matchingICloudEvent is null && CalendarHelpers.IsRecurringStableId(outlookStableId))
                    {
                        // The series prefix is compared only against iCloud SIDs that start with
                        // 'EXCEPTION_' and carry the same transformed subject. Exactly one such
                        // event is required.
                        var seriesPrefix = CalendarHelpers.GetRecurringSeriesPrefix(outlookStableId);
                        if (!string.IsNullOrEmpty(seriesPrefix))
                        {
                            var outlookSubjectForSeries = CalendarHelpers.ApplyTransformationPatterns((outlookEvent.Subject ?? string.Empty).Trim(), options.TransformationPatterns, (_getLicenseInfo?.Invoke() ?? new TorteTix.VendorCommon.LicenseInfo()).Status);
                            var sameSeries = iCloudEvents.Items.Where(e =>
                                CalendarHelpers.GetStableEventIdFromDescription(e.Description) is string sid &&
                                sid.StartsWith("EXCEPTION_") &&
                                CalendarHelpers.GetRecurringSeriesPrefix(sid) == seriesPrefix &&
                                e.Summary?.Trim() == outlookSubjectForSeries).ToList();
                            if (sameSeries.Count == 1)
                            {
                                matchingICloudEvent = sameSeries[0];
                                matchedByFallback = true;
                                _logger.LogInformation("Matched rescheduled occurrence of recurring event '{Subject}' within its series (leftover pairing)", (object)(outlookEvent.Subject ?? "?"));
                            }
                        }
                    }

                    // Fallback: match by subject only when exactly one Outlook occurrence candidate
                    // has this subject and exactly one unmatched iCloud event has it. This handles
                    // a manual Outlook move that preserves subject but changes time.
                    if (matchingICloudEvent is null)
                    {
                        var outlookSubject = CalendarHelpers.ApplyTransformationPatterns((outlookEvent.Subject ?? string.Empty).Trim(), options.TransformationPatterns, (_getLicenseInfo?.Invoke() ?? new TorteTix.VendorCommon.LicenseInfo()).Status);
                        // Counts appointments in the whole input list whose transformed subject
                        // equals this one, re-running the transformation for each of them. For
                        // example, two appointments both titled 'Review' give 2 and skip this
                        // step.
                        var sameSubjectOccurrences = outlookEvents.Count(e =>
                            (CalendarHelpers.ApplyTransformationPatterns((((dynamic)e).Subject ?? string.Empty).Trim(), options.TransformationPatterns, (_getLicenseInfo?.Invoke() ?? new TorteTix.VendorCommon.LicenseInfo()).Status)) == outlookSubject);

                        if (sameSubjectOccurrences == 1)
                        {
                            // Requires exactly one iCloud event with that trimmed summary. With
                            // none or several, the appointment falls through to an insert.
                            var sameSubjectICloud = iCloudEvents.Items.Where(e => e.Summary?.Trim() == outlookSubject).ToList();
                            if (sameSubjectICloud.Count == 1)
                            {
                                matchingICloudEvent = sameSubjectICloud[0];
                                matchedByFallback = true;
                                _logger.LogWarning("Matched moved legacy event '{Subject}' by unique subject because no stable ID matched", (object)(outlookEvent.Subject ?? "?"));
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError($"Error occurred while comparing the calendar items for '{(outlookEvent as dynamic)!.Subject ?? "?"}': {ex.Message}");
                    // As for a failed insert, the event counts as a failure and as processed, so the
                    // removal phase keeps an iCloud counterpart that carries its IDs.
                    Interlocked.Increment(ref updateFailures);
                    // Only keys are read later, so null values are enough to keep the counterpart
                    // from deletion.
                    processedEventsBySid.TryAdd(outlookStableId, null!);
                    processedEventsByLegacyEid.TryAdd(outlookLegacyEid, null!);
                    continue;
                }

                // A match is registered under the appointment's IDs and under the IDs already on
                // the iCloud event. The removal pass therefore keeps that event even when its
                // stored SID or EID differs from the appointment's.
                if (matchingICloudEvent is not null)
                {
                    // Extract IDs from matched event for tracking
                    string matchedStableId = CalendarHelpers.GetStableEventIdFromDescription(matchingICloudEvent.Description) ?? string.Empty;
                    string matchedLegacyEid = CalendarHelpers.GetLegacyEventIdFromDescription(matchingICloudEvent.Description) ?? string.Empty;

                    // Track that we've processed this event (use thread-safe collection)
                    if (!string.IsNullOrEmpty(outlookStableId))
                    {
                        processedEventsBySid.TryAdd(outlookStableId, matchingICloudEvent);
                    }
                    if (!string.IsNullOrEmpty(outlookLegacyEid))
                    {
                        processedEventsByLegacyEid.TryAdd(outlookLegacyEid, matchingICloudEvent);
                    }
                    if (!string.IsNullOrEmpty(matchedStableId))
                    {
                        processedEventsBySid.TryAdd(matchedStableId, matchingICloudEvent);
                    }
                    if (!string.IsNullOrEmpty(matchedLegacyEid))
                    {
                        processedEventsByLegacyEid.TryAdd(matchedLegacyEid, matchingICloudEvent);
                    }

                    // The check compares local dates, as the removal phase does. An event starting today is still updated.
                    if (options.DontUpdatePastEventsAtAll && DateOnly.FromDateTime(matchingICloudEvent.Start.Value) < DateOnly.FromDateTime(DateTime.Now))
                    {
                        // do not update events in the past
                        continue;
                    }

                    // Each field is compared and overwritten on the in-memory event from the
                    // snapshot. One Update request is sent only if at least one field changed.
                    try
                    {
                        // Check if update is needed
                        var didUpdate = false;

                        // Update start time if different
                        var newStart = ToCalDateTime(outlookEvent.Start);
                        // ToCalDateTime converts the value for writing. The comparison calls
                        // DateTimesAreEqual without the tolerance argument used by the content
                        // fallback.
                        if (!CalendarHelpers.DateTimesAreEqual(matchingICloudEvent.Start.Value, outlookEvent.Start))
                        {
                            matchingICloudEvent.Start = newStart;
                            didUpdate = true;
                        }

                        // Update end time if different
                        var newEnd = ToCalDateTime(outlookEvent.End);
                        if (!CalendarHelpers.DateTimesAreEqual(matchingICloudEvent.End.Value, outlookEvent.End))
                        {
                            matchingICloudEvent.End = newEnd;
                            didUpdate = true;
                        }

                        // Update subject if different
                        var outlookSubjectRaw = (outlookEvent.Subject ?? string.Empty).Trim();
                        // Applies the same transformation as matching does, so an event found by
                        // transformed subject is not rewritten just because the raw Outlook
                        // subject differs.
                        outlookSubjectRaw = CalendarHelpers.ApplyTransformationPatterns(outlookSubjectRaw, options.TransformationPatterns, (_getLicenseInfo?.Invoke() ?? new TorteTix.VendorCommon.LicenseInfo()).Status);
                        if (matchingICloudEvent.Summary != outlookSubjectRaw)
                        {
                            matchingICloudEvent.Summary = outlookSubjectRaw;
                            didUpdate = true;
                        }

                        // Update location if different
                        var outlookLocation = outlookEvent.Location ?? string.Empty;
                        outlookLocation = outlookLocation.Trim();
                        // With ExcludeLocations set the target location becomes empty, so existing
                        // locations on matched events are cleared.
                        if (options.ExcludeLocations)
                        {
                            outlookLocation = string.Empty; // Exclude locations if the option is set
                        }
                        if (matchingICloudEvent.Location != outlookLocation)
                        {
                            matchingICloudEvent.Location = outlookLocation;
                            didUpdate = true;
                        }

                        // Status depends only on whether ResponseStatus equals 3: CONFIRMED for 3,
                        // TENTATIVE for every other value.
                        var outlookEventResponseStatus = ((dynamic)outlookEvent).ResponseStatus == 3 ? "CONFIRMED" : "TENTATIVE";
                        if (matchingICloudEvent.Status != outlookEventResponseStatus)
                        {
                            matchingICloudEvent.Status = outlookEventResponseStatus;
                            didUpdate = true;
                        }

                        // Update the description with current Outlook data
                        var existingStableId = CalendarHelpers.GetStableEventIdFromDescription(matchingICloudEvent.Description ?? string.Empty);

                        // Update SID if different (migrate to stable format)
                        if (!string.IsNullOrEmpty(outlookStableId) && existingStableId != outlookStableId)
                        {
                            // The description is replaced entirely by the SID, so any legacy EID
                            // or other text in it is dropped. On later runs the exact SID lookup
                            // finds the event.
                            matchingICloudEvent.Description = outlookStableId;
                            didUpdate = true;

                            if (matchedByFallback)
                            {
                                _logger.LogInformation("Migrating event '" + (matchingICloudEvent.Summary ?? string.Empty) + "' from legacy EID to SID");
                            }
                        }

                        // Unchanged events cost no request and no pacing delay.
                        if (didUpdate)
                        {
                            // log with details
                            _logger.LogInformation($"Updating calendar item '{matchingICloudEvent.Summary ?? string.Empty}' " +
                            $"({matchingICloudEvent.Start}, location: {matchingICloudEvent.Location ?? string.Empty})");

                            Program.ApplicationDoEvents();

                            // Update the event in iCloud with retry policy
                            try
                            {
                                // Execute the update with retries
                                CalendarEntry? updateResponse = null;
                                await retryPolicy.ExecuteAsync(async () =>
                                {
                                    // Updates by the event's iCalUID within the configured
                                    // calendar; each retry resends the same mutated object.
                                    updateResponse = await _calendarService.Events.Update(matchingICloudEvent, _calendarListEntry.Id, matchingICloudEvent.iCalUID).ExecuteAsync();
                                });

                                // Validate the update actually succeeded
                                if (updateResponse == null)
                                {
                                    // A null response is only logged. The update still counts as a
                                    // success, triggers RecordSuccessfulOperation and the pacing
                                    // delay, and is not added to updateFailures.
                                    _logger.LogWarning($"Update API returned null response for event '{matchingICloudEvent.Summary ?? string.Empty}' - update may have failed silently");
                                }

                                // Record successful operation for adaptive backoff
                                RecordSuccessfulOperation();

                                // Add a delay after successful update to respect rate limits
                                await Task.Delay(_currentDelayMs);
                            }
                            catch (OperationCanceledException)
                            {
                                throw; // Re-throw cancellation - user requested cancel
                            }
                            catch (Exception ex)
                            {
                                // Reached when the policy gives up after its retries or the
                                // exception was not retryable. The count feeds the threshold that
                                // can suppress the removal pass.
                                Interlocked.Increment(ref updateFailures);
                                _logger.LogError($"Failed to update event '{matchingICloudEvent.Summary ?? string.Empty}' after retries: {ex.Message}");
                            }
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation is passed up to the outer handler instead of counting as a
                        // failure.
                        throw; // Re-throw cancellation - user requested cancel
                    }
                    catch (Exception ex)
                    {
                        // Catches errors raised while comparing or rewriting fields, counted the
                        // same way as a failed update request.
                        Interlocked.Increment(ref updateFailures);
                        _logger.LogError($"Error occurred while updating the calendar item '{matchingICloudEvent.Summary ?? string.Empty}': {ex.Message}");
                    }
                }
                else
                {
                    try
                    {
                        // Event doesn't exist, create it

                        // Apply transformation patterns before adding the event
                        var subject = outlookEvent.Subject?.Trim() ?? string.Empty;
                        // The ignore check and Summary both use the transformed subject, so ignore
                        // patterns must match the transformed text.
                        subject = CalendarHelpers.ApplyTransformationPatterns(subject, options.TransformationPatterns, (_getLicenseInfo?.Invoke() ?? new TorteTix.VendorCommon.LicenseInfo()).Status);

                        // avoid duplication of superfluous events
                        // check with ignore patterns
                        if (CalendarHelpers.ShouldIgnore(subject, options.SubjectIgnorePatterns))
                        {
                            // Ignored appointments leave before their IDs are registered. An
                            // app-created iCloud event carrying those IDs is therefore unprotected
                            // in the removal pass, and these appointments are not counted in
                            // progress either.
                            continue; // Skip this event if it matches the ignore patterns
                        }
                        // check with ignore user patterns
                        string organizer = ((dynamic)outlookEvent).Organizer ?? string.Empty;
                        // Organizer patterns are checked only here; the removal pass filters on
                        // subject patterns alone.
                        if (CalendarHelpers.ShouldIgnore(organizer, options.OrganizerIgnorePatterns))
                        {
                            continue; // Skip this event if it matches the ignore patterns
                        }

                        // The new description holds only the SID, which the exact lookup finds on
                        // the next run.
                        var newEvent = new iCloud.Dav.Calendar.DataTypes.Event
                        {
                            Start = ToCalDateTime(outlookEvent.Start),
                            End = ToCalDateTime(outlookEvent.End),
                            Summary = subject,
                            Location = outlookEvent.Location != null && !options.ExcludeLocations ? outlookEvent.Location.Trim() : string.Empty,
                            Status = ((dynamic)outlookEvent).ResponseStatus == 3 ? "CONFIRMED" : "TENTATIVE",
                            Description = outlookStableId // Use SID format for new events
                        };

                        // Track that we've added this event (use thread-safe collection)
                        if (!string.IsNullOrEmpty(outlookStableId))
                        {
                            // IDs are registered before the insert is attempted, so a failed
                            // insert still keeps any existing iCloud event carrying them from
                            // deletion.
                            processedEventsBySid.TryAdd(outlookStableId, newEvent);
                        }
                        if (!string.IsNullOrEmpty(outlookLegacyEid))
                        {
                            processedEventsByLegacyEid.TryAdd(outlookLegacyEid, newEvent);
                        }

                        // log with details
                        _logger.LogInformation($"Adding calendar item '{newEvent.Summary ?? string.Empty}' " +
                            $"({newEvent.Start}, location: {newEvent.Location ?? string.Empty})");

                        try
                        {
                            // Execute the insert with retries
                            CalendarEntry? insertResponse = null;
                            await retryPolicy.ExecuteAsync(async () =>
                            {
                                // The response is kept only to check for null; the event goes into
                                // the calendar identified by _calendarListEntry.Id.
                                insertResponse = await _calendarService.Events.Insert(newEvent, _calendarListEntry.Id).ExecuteAsync();
                            });

                            // Validate the insert actually succeeded
                            if (insertResponse == null)
                            {
                                _logger.LogWarning($"Insert API returned null response for event '{newEvent.Summary ?? string.Empty}' - insert may have failed silently");
                            }

                            // Record successful operation for adaptive backoff
                            RecordSuccessfulOperation();

                            // Add a delay after successful insert to respect rate limits
                            await Task.Delay(_currentDelayMs);
                        }
                        catch (OperationCanceledException)
                        {
                            throw; // Re-throw cancellation - user requested cancel
                        }
                        catch (Exception ex)
                        {
                            // Failed inserts feed the same failure sum as failed updates.
                            Interlocked.Increment(ref insertFailures);
                            _logger.LogError($"Failed to insert event '{newEvent.Summary ?? string.Empty}' after retries: {ex.Message}");
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        throw; // Re-throw cancellation - user requested cancel
                    }
                    catch (Exception ex)
                    {
                        Interlocked.Increment(ref insertFailures);
                        _logger.LogError($"Error occurred while adding the calendar item '{(outlookEvent as dynamic)!.Subject ?? string.Empty}': {ex.Message}");
                    }
                }

                // Counts only appointments that reach the end of an iteration. Those left by
                // continue (past events, ignored subjects, comparison errors) are not counted, so
                // the logged figure can fall short of outlookEvents.Count.
                processedCount++;
                // SUCCESS_THRESHOLD_TO_DECREASE_DELAY also serves as the progress-logging interval
                // here.
                if (processedCount % SUCCESS_THRESHOLD_TO_DECREASE_DELAY == 0)
                {
                    _logger.LogInformation($"Processed {processedCount} of {outlookEvents.Count} events");
                }
            }

            // Check if rate limit was exceeded during processing
            if (_rateLimitExceededFlag)
            {
                // A flag set by a retry during the pass ends the run here, before any deletion.
                return SyncResult.RateLimitExceeded;
            }

            // Before removal phase: skip if API failures suggest data may be incomplete
            int totalFailures = updateFailures + insertFailures;
            // Three or more failures suppress deletion. For example, two failed updates and one
            // failed insert give 3 and skip it, while 2 in total still lets it run.
            if (totalFailures >= 3)
            {
                _logger.LogWarning($"Skipping removal phase due to {totalFailures} API failures during sync. " +
                    $"This prevents incorrect deletions. Events will be synced properly on the next successful sync.");
                skipRemovalOfSuperfluousEvents = true;
            }
            else if (totalFailures > 0)
            {
                _logger.LogWarning($"Had {totalFailures} API failure(s) during sync. Proceeding with removal phase cautiously.");
            }

            // Remove events in iCloud not in Outlook (if not skipped)
            if (!skipRemovalOfSuperfluousEvents)
            {
                _logger.LogInformation("Checking for events to remove from target calendar...");

                // Iterates the snapshot fetched before the updates; the updated events in it
                // already carry their new values, since they were changed in place.
                foreach (var iCloudEvent in iCloudEvents.Items)
                {
                    if (_rateLimitExceededFlag || Program.ClearTargetCalendarEventsAndExitRequested)
                    {
                        break;
                    }

                    Program.ApplicationDoEvents();

                    // As in ClearAllEventsAsync and the Google provider, only events carrying this
                    // app's markers are ever deleted; events added by others stay.
                    if (!CalendarHelpers.IsAppCreatedEvent(iCloudEvent.Description))
                    {
                        continue;
                    }

                    // Check if this iCloud event corresponds to an event we've processed
                    string iCloudEventSid = CalendarHelpers.GetStableEventIdFromDescription(iCloudEvent.Description);
                    string iCloudEventLegacyEid = CalendarHelpers.GetLegacyEventIdFromDescription(iCloudEvent.Description);

                    // Check GlobalAppointmentId filter - only process events with matching GlobalAppointmentIds
                    if (!CalendarHelpers.MatchesAnyGlobalAppointmentId(iCloudEventSid, iCloudEventLegacyEid, options.RemoveEventsOnlyForGlobalIds))
                    {
                        // Skip this event if it doesn't match any required GlobalAppointmentId
                        continue;
                    }

                    // An event is kept if any of three checks finds it among the IDs registered in
                    // the first pass: exact SID, exact legacy EID, or a SID matching a registered
                    // one by creation time.
                    bool hasMatchingEvent = false;

                    // Check by SID first (new format) - exact match
                    if (!string.IsNullOrEmpty(iCloudEventSid) && processedEventsBySid.ContainsKey(iCloudEventSid))
                    {
                        hasMatchingEvent = true;
                    }

                    // Check by legacy EID if SID didn't match (for migration) - exact match
                    if (!hasMatchingEvent)
                    {
                        if (!string.IsNullOrEmpty(iCloudEventLegacyEid) && processedEventsByLegacyEid.ContainsKey(iCloudEventLegacyEid))
                        {
                            hasMatchingEvent = true;
                        }
                    }

                    // Check by SID at stale event creation time, regardless of the hash computed by the current install/user.
                    if (!hasMatchingEvent)
                    {
                        if (!string.IsNullOrEmpty(iCloudEventSid))
                        {
                            // Keeps events whose SID differs from a registered one only in its
                            // hash part, instead of deleting them as unmatched.
                            hasMatchingEvent = processedEventsBySid.Keys.Any(sid =>
                                CalendarHelpers.StableIdsMatchByLegacyCreationTime(iCloudEventSid, sid));
                        }
                    }

                    // Subject patterns are tested against the stored summary, so a matched event
                    // whose summary now fits a pattern is deleted even though it was just updated.
                    bool matchesIgnorePattern = CalendarHelpers.ShouldIgnore(iCloudEvent.Summary, options.SubjectIgnorePatterns, true);
                    // excludedByStartDate protects unmatched events before the range start when
                    // DontRemoveOlderPastEvents is set. excludedByStartUpdate protects unmatched
                    // events before today when DontUpdatePastEventsAtAll is set, mirroring the
                    // skip in the update pass.
                    bool excludedByStartDate = options.DontRemoveOlderPastEvents && DateOnly.FromDateTime(iCloudEvent.Start.Value) < DateOnly.FromDateTime(startDate);
                    bool excludedByStartUpdate = options.DontUpdatePastEventsAtAll && DateOnly.FromDateTime(iCloudEvent.Start.Value) < DateOnly.FromDateTime(DateTime.Now);

                    // Determine if this event should be deleted:
                    // not matched with Outlook (unless excluded by date) or matching an ignore pattern, or outside the sync range
                    if (((!hasMatchingEvent && !excludedByStartDate && !excludedByStartUpdate) || matchesIgnorePattern) ||
                        (DateOnly.FromDateTime(iCloudEvent.Start.Value) < DateOnly.FromDateTime(startDate) && !excludedByStartDate) ||
                        (DateOnly.FromDateTime(iCloudEvent.Start.Value) > DateOnly.FromDateTime(endDate).AddDays(1)))
                    {
                        // Build reason for logging
                        string reason = "unknown";
                        // Worked through with startDate on the 1st and endDate on the 10th: an
                        // event starting on the 12th is removed even if matched, and a matched one
                        // on the 11th is kept. One before the 1st is removed unless
                        // DontRemoveOlderPastEvents is set. An ignore-pattern match is removed
                        // despite the date exclusions. The reason chain tests the same clauses in
                        // the same order, so the first true one is logged.
                        if (!hasMatchingEvent && !excludedByStartDate && !excludedByStartUpdate)
                        {
                            reason = $"not matched with any Outlook event (SID: {iCloudEventSid ?? "null"}, EID: {iCloudEventLegacyEid ?? "null"})";
                        }
                        else if (matchesIgnorePattern)
                        {
                            reason = "matches ignore pattern";
                        }
                        else if (DateOnly.FromDateTime(iCloudEvent.Start.Value) < DateOnly.FromDateTime(startDate) && !excludedByStartDate)
                        {
                            reason = $"event start {iCloudEvent.Start.Value:yyyy-MM-dd} is before sync range start {DateOnly.FromDateTime(startDate):yyyy-MM-dd}";
                        }
                        else if (DateOnly.FromDateTime(iCloudEvent.Start.Value) > DateOnly.FromDateTime(endDate).AddDays(1))
                        {
                            reason = $"event start {iCloudEvent.Start.Value:yyyy-MM-dd} is after sync range end {DateOnly.FromDateTime(endDate).AddDays(1):yyyy-MM-dd}";
                        }

                        _logger.LogInformation($"Removing calendar item '{iCloudEvent.Summary ?? string.Empty}' " +
                            $"({iCloudEvent.Start}, location: {iCloudEvent.Location ?? string.Empty}) - Reason: {reason}");

                        try
                        {
                            // Deletes by iCalUID through the same retry policy. Failures are only
                            // logged and count towards no failure total.
                            await retryPolicy.ExecuteAsync(async () =>
                            {
                                await _calendarService.Events.Delete(_calendarListEntry.Id, iCloudEvent.iCalUID).ExecuteAsync();
                            });

                            // Record successful operation
                            RecordSuccessfulOperation();
                            removedCount++;

                            // Add delay after delete to respect rate limits
                            await Task.Delay(_currentDelayMs);
                        }
                        catch (OperationCanceledException)
                        {
                            // Cancellation here ends only the removal loop, after which the method
                            // returns Success.
                            break; // User requested cancel - stop the removal loop
                        }
                        catch (Exception ex)
                        {
                            _logger.LogError($"Failed to delete event '{iCloudEvent.Summary ?? string.Empty}': {ex.Message}");
                        }
                    }

                    if (removedCount > 0 && removedCount % SUCCESS_THRESHOLD_TO_DECREASE_DELAY == 0)
                    {
                        _logger.LogDebug($"Removed {removedCount} events so far");
                    }
                }
            }
            else
            {
                _logger.LogDebug("Skipping removal phase as requested (skipRemovalOfSuperfluousEvents = true)");
            }

            // Reached alike after a completed pass, after a clear-and-exit break, and after a
            // cancelled removal loop.
            return SyncResult.Success;
        }
        catch (OperationCanceledException)
        {
            // User requested cancel - return gracefully without error logging
            return SyncResult.RateLimitExceeded;
        }
        catch (Exception ex)
        {
            // Any other escaping exception, for instance from the initial event listing, is logged
            // with its message only and reported as Failed.
            _logger.LogError($"Error syncing events to iCloud: {ex.Message}");
            return SyncResult.Failed;
        }
    }
}
