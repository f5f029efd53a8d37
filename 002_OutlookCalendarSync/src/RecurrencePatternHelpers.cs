using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;

/// <summary>
/// Compatibility wrapper class for recurrence pattern helpers
/// </summary>
public static class RecurrencePatternHelpers
{
    private static ILogger? _logger;

    /// <summary>
    /// These two fields are shared state for throttling the message pump and are not read anywhere
    /// in this class.
    /// </summary>
    private static readonly System.Diagnostics.Stopwatch _doEventsStopwatch = System.Diagnostics.Stopwatch.StartNew();
    private static readonly object _doEventsLock = new object();

    public static void InitializeLogger(ILogger logger)
    {
        _logger = logger;
    }

    private static void LogDebug(string message) => _logger?.LogDebug("[RecurrencePatternHelpers] " + message);
    private static void LogWarning(string message) => _logger?.LogWarning("[RecurrencePatternHelpers] " + message);
    private static void LogError(string message) => _logger?.LogError("[RecurrencePatternHelpers] " + message);
    private static void LogInfo(string message) => _logger?.LogInformation("[RecurrencePatternHelpers] " + message);

    /// <summary>
    /// Gets all occurrences of a recurring appointment within the specified date range.
    /// This method processes recurrence patterns directly and only falls back to IncludeRecurrences when no occurrence could be retrieved.
    /// </summary>
    /// <param name="patternObject">The recurrence pattern object from Outlook RDO</param>
    /// <param name="source">The source appointment item</param>
    /// <param name="rangeStart">Start of the range to search</param>
    /// <param name="rangeEnd">End of the range to search</param>
    /// <returns>List of appointment items representing occurrences in the range</returns>
    public static List < object > GetOccurrences(object patternObject, object source, DateTime rangeStart, DateTime rangeEnd, Action<object>? preprocessOccurrenceHook = null, object? calendarFolder = null)
    {
        var occurrences = new List < object >() ;
        string appointmentSubject = "Unknown";

        try
        {
            // Get appointment subject for logging
            try
            {
                // The subject is only used for logging, so any failure reading it falls back to
                // "Unknown".
                appointmentSubject = ((dynamic) source)?.Subject ?? "Unknown";
            }
            catch { }

            // Get the recurrence pattern
            dynamic pattern = patternObject;
            dynamic exceptions = pattern.Exceptions;

            // Track exception dates to avoid duplicates
            var exceptionDates = new HashSet < DateTime >() ;
            var deletedExceptionDates = new HashSet < DateTime >() ;

            string rangeLog = $"Processing recurrence pattern for '{appointmentSubject}': PatternStartDate={pattern.PatternStartDate:yyyy-MM-dd}, NoEndDate={pattern.NoEndDate}, RangeStart={rangeStart:yyyy-MM-dd}, RangeEnd={rangeEnd:yyyy-MM-dd}";
            LogDebug(rangeLog);

            // Process exceptions first to get modified occurrences
            int exceptionCount = 0;
            int processedExceptions = 0;
            try
            {
                // The count is only used in the summary log line, so a failure leaves it at 0 and
                // that log line is skipped.
                exceptionCount = (int) exceptions.Count;
            }
            catch { }

            foreach (dynamic exception in exceptions)
            {
                // Pumps the message loop between COM calls so the UI stays responsive during long
                // exception lists and long pattern walks.
                OutlookCalendarSync.Program.ApplicationDoEvents();
                try
                {
                    // Get the original date this exception replaces
                    DateTime originalDate;
                    try
                    {
                        originalDate = exception.OriginalDate;
                    }
                    catch (Exception ex)
                    {
                        LogWarning(
                                $"Could not get OriginalDate for exception in '{appointmentSubject}': {ex.Message}");
                        continue;
                    }

                    // Check if this exception was deleted
                    bool isDeleted = false;
                    try
                    {
                        isDeleted = exception.Deleted;
                    }
                    catch (Exception ex)
                    {
                        LogWarning($"Could not determine if exception is deleted for '{appointmentSubject}' on {originalDate:yyyy-MM-dd}: {ex.Message}");
                        continue;
                    }

                    if (!isDeleted)
                    {
                        // This is a modified occurrence - get the exception appointment item
                        dynamic exceptionItem = null;
                        try
                        {
                            exceptionItem = exception.AppointmentItem;
                        }
                        catch (Exception ex)
                        {
                            LogDebug($"Could not access exception AppointmentItem for '{appointmentSubject}' on {originalDate:yyyy-MM-dd}: {ex.Message}");
                            
                            // If we can't access the appointment item but have the original date, 
                            // treat it as a deleted occurrence to prevent duplicates
                            if (originalDate >= rangeStart && originalDate <= rangeEnd)
                            {
                                // An exception whose item cannot be read is treated like a
                                // deletion, so the pattern walk does not create a normal
                                // occurrence on that date. Out-of-range dates are not recorded
                                // because the walk only ever visits dates inside the range.
                                deletedExceptionDates.Add(originalDate.Date);
                                // Note: Even without access to AppointmentItem, we can still
                                // track this exception's original date to prevent regular occurrences
                            }
                            continue;
                        }

                        if (exceptionItem != null)
                        {
                            DateTime occurrenceStart;
                            try
                            {
                                occurrenceStart = exceptionItem.Start;
                            }
                            catch (Exception ex)
                            {
                                LogWarning($"Could not get Start date for exception item in '{appointmentSubject}': {ex.Message}");
                                continue;
                            }

                            // Mark the ORIGINAL date as a deleted exception so it's not regenerated
                            // This prevents duplicate creation when exceptions have been modified
                            deletedExceptionDates.Add(originalDate.Date);

                            // Check if the modified occurrence falls within our target range
                            if (occurrenceStart >= rangeStart && occurrenceStart <= rangeEnd)
                            {
                                // Call preprocessOccurrenceHook safely before adding to result list
                                preprocessOccurrenceHook?.Invoke(exceptionItem);

                                // Keyed by the new start date, not the original date, so the walk
                                // also skips a normal occurrence that would fall on the day the
                                // exception moved to. For example, an instance moved from the 3rd
                                // to the 5th blocks both the 3rd and the 5th.
                                exceptionDates.Add(occurrenceStart.Date);
                                // Use the exception item with modified time
                                occurrences.Add(exceptionItem);
                                processedExceptions++;
                                LogDebug(
                                        $"Added modified occurrence for '{appointmentSubject}' on {occurrenceStart:yyyy-MM-dd} (original: {originalDate:yyyy-MM-dd})");
                            }
                        }
                    }
                    else
                    {
                        // This is a deleted occurrence - track it but don't add to result
                        if (originalDate >= rangeStart && originalDate <= rangeEnd)
                        {
                            deletedExceptionDates.Add(originalDate.Date);
                            LogDebug(
                                    $"Marked deleted occurrence for '{appointmentSubject}' on {originalDate:yyyy-MM-dd}");
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogWarning($"Error processing exception for '{appointmentSubject}': {ex.Message}");
                }
            }

            if (exceptionCount > 0)
            {
                LogDebug(
                        $"Processed {processedExceptions} of {exceptionCount} exceptions for '{appointmentSubject}'");
            }

            int occurrenceCount = 0;
            int skippedExceptions = 0;
            int getOccurrenceFailures = 0;
            int maxIterations = 50000; // Safety limit to prevent infinite loops
            int iterationCount = 0;

            DateTime patternStart;
            try
            {
                patternStart = pattern.PatternStartDate;
            }
            catch (Exception ex)
            {
                LogError($"Could not get PatternStartDate for '{appointmentSubject}': {ex.Message}");
                // Without a start date there is nowhere to begin the walk, so only the modified
                // exceptions gathered so far are returned.
                return occurrences;
            }

            DateTime patternEnd = DateTime.MaxValue;

            // Get pattern end date if it exists
            bool patternHasNoEndDate = true;
            int totalOccurrences = 0;
            try
            {
                patternHasNoEndDate = pattern.NoEndDate;
                if (!patternHasNoEndDate)
                {
                    patternEnd = pattern.PatternEndDate;
                    LogDebug($"Pattern end date for '{appointmentSubject}': {patternEnd:yyyy-MM-dd}");

                    // If pattern ends before range starts, skip this pattern entirely
                    if (patternEnd < rangeStart)
                    {
                        LogDebug(
                                $"Pattern for '{appointmentSubject}' ends before range starts. Only exceptions within range will be returned.");
                        LogDebug(
                                $"Total occurrences for '{appointmentSubject}': {occurrences.Count} (from exceptions only, pattern ended before range)");
                        return occurrences; // Return only exceptions that were already added
                    }
                }

                // Log total occurrences if available
                try
                {
                    totalOccurrences = pattern.Occurrences;
                    if (totalOccurrences > 0 && !patternHasNoEndDate)
                    {
                        LogDebug($"Pattern for '{appointmentSubject}' has {totalOccurrences} total occurrences");
                    }
                }
                catch { }
            }
            catch (Exception ex)
            {
                // If NoEndDate or PatternEndDate cannot be read, the walk goes on with whatever
                // end state was set before the failure. When NoEndDate itself cannot be read, the
                // walk is bounded only by rangeEnd.
                LogWarning($"Could not get PatternEndDate for '{appointmentSubject}': {ex.Message}");
            }

            // The walk starts at the pattern start, not at rangeStart, because GetNextDate only
            // steps along the pattern. Dates before rangeStart are stepped over without lookups.
            // maxIterations caps the walk at 50000 steps, so a daily pattern that began about 137
            // years before rangeEnd stops short.
            for (DateTime checkDate = patternStart; checkDate <= rangeEnd && iterationCount < maxIterations; iterationCount++)
            {
                OutlookCalendarSync.Program.ApplicationDoEvents();

                // Don't generate occurrences beyond the pattern's end date
                // Exceptions beyond it were already handled above
                if (!patternHasNoEndDate && checkDate > patternEnd)
                {
                    LogDebug($"Reached pattern end date for '{appointmentSubject}' at {checkDate:yyyy-MM-dd}");
                    break;
                }

                if (checkDate >= rangeStart)
                {
                    try
                    {
                        // Get the actual start time
                        int hour = 0, minute = 0;
                        bool timeRetrieved = false;

                        // Try to get start time from the source appointment first
                        try
                        {
                            // The time of day is read again on every step and comes from the
                            // source item first, falling back to pattern.StartTime and then to
                            // midnight. Seconds are always set to zero.
                            hour = ((DateTime)((dynamic)source).Start).Hour;
                            minute = ((DateTime)((dynamic)source).Start).Minute;
                            timeRetrieved = true;
                        }
                        catch
                        {
                            // Try pattern properties second
                        }
                        
                        if (!timeRetrieved)
                        {
                            try
                            {
                                // Get start time from StartTime
                                hour = ((DateTime) pattern.StartTime).Hour;
                                minute = ((DateTime) pattern.StartTime).Minute;
                            }
                            catch (Exception ex)
                            {
                                LogWarning(
                                        $"Could not get StartTime for '{appointmentSubject}': {ex.Message}, using midnight");
                                // Use midnight as fallback
                            }
                        }

                        DateTime dateTimeWithTime = new DateTime(checkDate.Year, checkDate.Month, checkDate.Day, hour,
                                                                minute, 0);

                        // Skip dates that have exceptions (deleted or modified)
                        if (exceptionDates.Contains(dateTimeWithTime.Date) ||
                            deletedExceptionDates.Contains(dateTimeWithTime.Date))
                        {
                            skippedExceptions++;
                        }
                        else
                        {
                            // Get the occurrence
                            dynamic occurrence = null;
                            try
                            {
                                // The first lookup uses the exact wall-clock time built from the
                                // series start; a COMException here sends control to the one-hour
                                // retries below instead of to the outer catch, so a failure only
                                // counts once the retries are spent.
                                occurrence = pattern.GetOccurrence(dateTimeWithTime);
                            }
                            catch (COMException)
                            {
                                // Occurrence doesn't exist at this time, try with adjusted hours for DST
                                foreach (int hourAdjustment in new[] { -1, 1 })
                                {
                                    try
                                    {
                                        DateTime adjustedDate = dateTimeWithTime.AddHours(hourAdjustment);
                                        occurrence = pattern.GetOccurrence(adjustedDate);
                                        if (occurrence != null)
                                        {
                                            LogDebug(
                                                $"GetOccurrence succeeded for '{appointmentSubject}' on {checkDate:yyyy-MM-dd} with {hourAdjustment:+#;-#;0}h DST adjustment");
                                            break;
                                        }
                                    }
                                    catch
                                    {
                                        // Keep trying with next adjustment
                                    }
                                }
                            }

                            if (occurrence != null)
                            {
                                // Call preprocessOccurrenceHook safely before adding to result list
                                preprocessOccurrenceHook?.Invoke(occurrence);

                                occurrences.Add(occurrence);
                                occurrenceCount++;
                            }
                            else
                            {
                                getOccurrenceFailures++;
                            }
                        }
                    }
                    catch (COMException comEx)
                    {
                        // Skip dates that aren't valid occurrences
                        getOccurrenceFailures++;
                        // Messages containing "not an occurrence" or "cancelled" are expected on
                        // dates the pattern skips, so only other COM errors are logged. The
                        // comparison is case-insensitive because the message is lowercased first.
                        string errorMsg = comEx.Message?.ToLower() ?? "";
                        if (!errorMsg.Contains("not an occurrence") && !errorMsg.Contains("cancelled"))
                        {
                            LogDebug($"Could not get occurrence for '{appointmentSubject}' on {checkDate:yyyy-MM-dd}: {comEx.Message}");
                        }
                    }
                    catch (Exception ex)
                    {
                        getOccurrenceFailures++;
                        LogWarning($"Error getting occurrence for '{appointmentSubject}' on {checkDate:yyyy-MM-dd}: {ex.Message}");
                    }
                }

                // Move to next occurrence based on pattern type
                try
                {
                    checkDate = GetNextDate(pattern, checkDate);
                }
                catch (Exception ex)
                {
                    LogError($"Error calculating next occurrence date for '{appointmentSubject}' from {checkDate:yyyy-MM-dd}: {ex.Message}");
                    break;
                }
            }

            if (iterationCount >= maxIterations)
            {
                LogWarning($"Reached maximum iteration limit ({maxIterations}) for '{appointmentSubject}', pattern may not be fully processed");
            }

            LogDebug(
                    $"Generated {occurrenceCount} regular occurrences for '{appointmentSubject}' (skipped {skippedExceptions} due to exceptions, {getOccurrenceFailures} GetOccurrence failures)");

            // Fallback: If no occurrences found, try using the calendar folder's items
            // This handles cases where offset issues or other edge cases cause GetOccurrence to fail
            if (occurrenceCount == 0 && getOccurrenceFailures > 0)
            {
                LogWarning($"All {getOccurrenceFailures} GetOccurrence calls failed for '{appointmentSubject}'. This may indicate the recurrence pattern was modified or all occurrences were cancelled.");
                
                // If the pattern has specific end conditions
                if (!patternHasNoEndDate)
                {
                    LogDebug($"Pattern details - EndDate: {patternEnd:yyyy-MM-dd}, Occurrences: {totalOccurrences}");
                }

                // Only use fallback if we haven't found any occurrences at all
                if (calendarFolder != null && occurrences.Count == 0)
                {
                    LogInfo($"Attempting fallback recurrence expansion for '{appointmentSubject}' using Items.IncludeRecurrences...");
                    
                    try
                    {
                        // Try to expand using Outlook's Items object
                        var fallbackOccurrences = GetOccurrencesViaItemsCollection(source, calendarFolder, rangeStart, rangeEnd, preprocessOccurrenceHook);
                        if (fallbackOccurrences?.Count > 0)
                        {
                            LogInfo($"Fallback expansion found {fallbackOccurrences.Count} occurrences for '{appointmentSubject}'");
                            occurrences.AddRange(fallbackOccurrences);
                        }
                        else
                        {
                            LogDebug($"Fallback expansion also returned 0 occurrences for '{appointmentSubject}'");
                        }
                    }
                    catch (Exception ex)
                    {
                        LogWarning($"Fallback recurrence expansion failed for '{appointmentSubject}': {ex.Message}");
                    }
                }
            }

            LogDebug($"Total occurrences for '{appointmentSubject}': {occurrences.Count}");
        }
        catch (Exception ex)
        {
            LogError($"Unexpected error processing recurrence pattern for '{appointmentSubject}': {ex.Message}");
        }

        // Failures are logged rather than thrown, so the caller always gets a list, which may be
        // partial or empty.
        return occurrences;
    }

    private static DateTime GetNextDate(dynamic pattern, DateTime dateTime)
    {
        // The numbers are the Outlook recurrence type values, and value 4 has no case here. Any
        // unsupported type throws, and the caller ends its walk at that point.
        switch ((int) pattern.RecurrenceType)
        {
        case 0: // olRecursDaily
                // For daily patterns, add the interval (1 = every day, 2 = every 2 days, etc.)
                int dayInterval = pattern.Interval;
            return dateTime.AddDays(dayInterval);

        case 1: // olRecursWeekly
                return GetNextWeeklyDate(pattern, dateTime);

        case 2: // olRecursMonthly
                // For monthly patterns, add the specified interval (1 = every month, 2 = every 2 months, etc.)
                int monthInterval = pattern.Interval;
            // The day comes from the pattern's own day of month, clamped to the month's length, so
            // a series on the 31st steps Jan 31, Feb 28, Mar 31.
            DateTime nextMonth = dateTime.AddMonths(monthInterval);
            return new DateTime(nextMonth.Year, nextMonth.Month, Math.Min((int) pattern.DayOfMonth, DateTime.DaysInMonth(nextMonth.Year, nextMonth.Month)));

        case 3: // olRecursMonthNth
        {
            // RecursMonthNth: "The Nth [day] of every M months"
            // This handles patterns like:
            // - Interval=1: Every month (Nth X of each month)
            // - Interval=3: Every 3 months (Nth X of Jan, Apr, Jul, Oct)
            int interval = pattern.Interval;

            // Simple case: regular monthly recurrence (interval=1)
            if (interval == 1)
            {
                // The interval == 1 branch and the general branch below do the same thing, because
                // AddMonths(interval) with interval 1 equals AddMonths(1).
                return AdjustDateToNthSpecificDayOfWeek(
                        dateTime.AddMonths(1),
                        pattern.Instance,
                        pattern.DayOfWeekMask);
            }

            // For intervals > 1, advance by the specified number of months
            return AdjustDateToNthSpecificDayOfWeek(
                    dateTime.AddMonths(interval),
                    pattern.Instance,
                    pattern.DayOfWeekMask);
        }

        case 5: // olRecursYearly
                // For yearly patterns, add the specified interval (1 = every year, 2 = every 2 years, etc.)
                int yearInterval = pattern.Interval;
            return dateTime.AddYears(yearInterval);

        case 6: // olRecursYearNth
                // For yearly Nth patterns, add the specified interval then apply Nth day calculation
                int yearNthInterval = pattern.Interval;
            return AdjustDateToNthSpecificDayOfWeek(
                    dateTime.AddYears(yearNthInterval),
                    pattern.Instance,
                    pattern.DayOfWeekMask);

        default:
            throw new Exception("Unsupported recurrence type");
        }
    }

    private static DateTime GetNextWeeklyDate(dynamic pattern, DateTime dateTime)
    {
        // Get the bitmask of days the pattern uses
        int dayOfWeekMask = pattern.DayOfWeekMask;
        // Interval is clamped to at least 1 so the modulo below never divides by zero.
        int weekInterval = Math.Max(1, (int) pattern.Interval);

        // Scan ahead up to two week intervals to find the next valid occurrence
        int maxDaysToCheck = Math.Max(1, 7 * weekInterval);

        // Always look ahead for weekly patterns, don't default to checking the start date
        for (int i = 1; i <= maxDaysToCheck * 2; i++) // Look ahead more days to ensure we find a match
        {
            DateTime nextDate = dateTime.AddDays(i);

            // Calculate what week number this would be
            DateTime patternStartDate = ((DateTime) pattern.PatternStartDate).Date;
            // Weeks are calendar weeks starting on Sunday, counted from the week that holds
            // PatternStartDate, as Outlook counts them. A date lands in an active week when its
            // week number is a multiple of the interval.
            int daysSinceStart = (nextDate.Date - patternStartDate.AddDays(-(int) patternStartDate.DayOfWeek)).Days;
            int weekNumber = daysSinceStart / 7;

            if (weekNumber % weekInterval != 0)
                continue;

            // Check if this day of week is in the mask
            int dayOfWeekBit = 1 << (int) nextDate.DayOfWeek;
            if ((dayOfWeekMask & dayOfWeekBit) != 0)
            {
                return nextDate;
            }
        }

        // If we didn't find a match within the scanned days, move ahead by the week interval
        // This ensures the weekly recurrence is respected
        LogWarning($"Could not find next weekly date within {maxDaysToCheck * 2} days, advancing by {weekInterval} week(s)");
        return dateTime.AddDays(7 * weekInterval);
    }

    private static DateTime AdjustDateToNthSpecificDayOfWeek(DateTime date, int instance, dynamic dayOfWeekMask)
    {
        // Start at the first day of the month
        DateTime firstOfMonth = new DateTime(date.Year, date.Month, 1);
        
        // The days of the month whose weekday bit is set in the DayOfWeekMask bitmask
        var targetDays = Enumerable.Range(0, DateTime.DaysInMonth(date.Year, date.Month)).Select(day => firstOfMonth.AddDays(day))
            .Where(day => ((int) dayOfWeekMask & (1 << (int) day.DayOfWeek)) != 0).ToList();
        
        // The Nth of them; an instance past the last one (5 = last) takes the last one
        return targetDays[Math.Min(instance, targetDays.Count) - 1];
    }

    /// <summary>
    /// Fallback method using Outlook's Items collection to expand recurring appointment occurrences.
    /// This is used when the low-level recurrence pattern API fails (e.g., PatternStartDate > PatternEndDate).
    /// </summary>
    private static List < object > GetOccurrencesViaItemsCollection(
            object source, 
            dynamic calendarFolder, 
            DateTime rangeStart, 
            DateTime rangeEnd, 
            Action<object>? preprocessOccurrenceHook = null)
    {
        var occurrences = new List < object >() ;

        try
        {
            // The source GlobalAppointmentID is shared by every occurrence of the series, which is
            // what the match below relies on.
            string appointmentSubject = ((dynamic) source)?.Subject ?? "Unknown";
            
            // Get the global appointment ID for matching
            string globalAppointmentID = null;
            try
            {
                globalAppointmentID = ((dynamic) source).GlobalAppointmentID;
            }
            catch
            {
                LogWarning($"Could not get GlobalAppointmentID for '{appointmentSubject}'");
                // Without an ID there is no way to match items, so an empty list is returned.
                return occurrences;
            }

            // Get the Items collection from the calendar folder
            dynamic items = calendarFolder.Items;

            // Set IncludeRecurrences to expand all occurrences
            items.IncludeRecurrences = true;

            // Sort by start date
            items.Sort("[Start]", false);

            // Format dates for Restrict filter - use simple format without dashes
            string rangeStartStr = rangeStart.ToString("M/d/yyyy h:mm tt", System.Globalization.CultureInfo.InvariantCulture);
            string rangeEndStr = rangeEnd.ToString("M/d/yyyy h:mm tt", System.Globalization.CultureInfo.InvariantCulture);
            string filter = $"[Start] >= '{rangeStartStr}' AND [Start] <= '{rangeEndStr}'";
            
            LogDebug($"Fallback filter for '{appointmentSubject}': {filter}");

            // Apply the restriction
            dynamic filteredItems = items.Restrict(filter);

            // Iterate through filtered items and find matches
            foreach (dynamic item in (System.Collections.IEnumerable)filteredItems)
            {
                try
                {
                    string itemGlobalID = null;
                    try
                    {
                        itemGlobalID = ((dynamic) item).GlobalAppointmentID;
                    }
                    catch
                    {
                        // An item whose ID cannot be read is skipped, not treated as a match.
                        continue;
                    }

                    // Check if this item matches the source by GlobalAppointmentID
                    if (itemGlobalID == globalAppointmentID)
                    {
                        // Call preprocessOccurrenceHook safely before adding
                        preprocessOccurrenceHook?.Invoke(item);

                        occurrences.Add(item);
                        LogDebug($"Fallback found occurrence for '{appointmentSubject}' on {(DateTime)item.Start:yyyy-MM-dd}");
                    }
                }
                catch (Exception ex)
                {
                    LogDebug($"Error processing item in fallback expansion: {ex.Message}");
                }
            }
        }
        catch (Exception ex)
        {
            LogWarning($"Error in fallback recurrence expansion: {ex.Message}");
        }

        return occurrences;
    }
}
