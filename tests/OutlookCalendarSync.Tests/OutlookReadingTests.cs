/*
 * Checks what the sync reads from Outlook, using calendars made by OutlookCalendar as input. It
 * covers occurrences that RecurrencePatternHelpers.GetOccurrences expands within a range, the
 * ignore rules of CalendarHelpers.ShouldIgnore, and the change tracking of Main's Outlook objects.
 * Only the last test needs a form.
 */
using System.Collections.Concurrent;
using Xunit;

namespace OutlookCalendarSync.Tests;

/// <summary>What the sync collects from Outlook (the stand-in's calendar is the input).</summary>
public class OutlookReadingTests
{
    private static readonly DateTime RangeStart = new(2026, 11, 30);
    /// <summary>
    /// Ending at 23:59:59 keeps the range's last day whole.
    /// </summary>
    private static readonly DateTime RangeEnd = new(2026, 12, 20, 23, 59, 59);

    /// <summary>As SyncWorker expands a recurring item: its pattern, the range and the calendar folder.</summary>
    private static List<DateTime> Occurrences(OutlookCalendar outlook, string id, DateTime rangeStart, DateTime rangeEnd)
    {
        var master = outlook.Item(id);
        // Starts are sorted, so the assertions do not depend on the order GetOccurrences returns.
        List<object> occurrences = RecurrencePatternHelpers.GetOccurrences(master.GetRecurrencePattern(), master, rangeStart, rangeEnd, null, outlook.Folder);
        return occurrences.Select(occurrence => (DateTime)((dynamic)occurrence).Start).OrderBy(start => start).ToList();
    }

    [Fact]
    public void WeeklySeries_YieldsOccurrencesWithMovedAndWithoutDeletedException()
    {
        using var outlook = new OutlookCalendar(OutlookCalendar.Series("WEEKLY", "Team meeting", new DateTime(2026, 11, 2, 14, 0, 0),
            new
            {
                type = 1, interval = 1, dayOfWeekMask = 2,
                exceptions = new object[]
                {
                    new { originalDate = new DateTime(2026, 12, 7, 14, 0, 0), deleted = true },
                    new { originalDate = new DateTime(2026, 12, 14, 14, 0, 0), start = new DateTime(2026, 12, 15, 16, 0, 0), end = new DateTime(2026, 12, 15, 17, 0, 0) },
                },
            }));

        // The series began weeks before the range, so only in-range weeks appear. The deleted week
        // is absent, and the moved one shows at its new start, a day later at 16:00.
        Assert.Equal(new[] { new DateTime(2026, 11, 30, 14, 0, 0), new DateTime(2026, 12, 15, 16, 0, 0) }, Occurrences(outlook, "WEEKLY", RangeStart, RangeEnd));
    }

    [Fact]
    public void MonthNthSeries_YieldsTheNthWeekdayOfEachMonth()
    {
        // Every second Tuesday of the month.
        using var outlook = new OutlookCalendar(OutlookCalendar.Series("MONTHNTH", "Review", new DateTime(2026, 10, 13, 10, 0, 0),
            new { type = 3, interval = 1, dayOfWeekMask = 4, instance = 2 }));

        // The start lies before the range, which spans three months and so yields three
        // occurrences.
        Assert.Equal(new[] { new DateTime(2026, 11, 10, 10, 0, 0), new DateTime(2026, 12, 8, 10, 0, 0), new DateTime(2027, 1, 12, 10, 0, 0) },
            Occurrences(outlook, "MONTHNTH", new DateTime(2026, 11, 1), new DateTime(2027, 1, 31, 23, 59, 59)));
    }

    [Fact]
    public void SeriesOnSeveralWeekdaysOrLateMonthDays_YieldEveryOccurrenceOutlookHolds()
    {
        using var outlook = new OutlookCalendar(
            // Every 2 weeks on Monday and Friday; Outlook counts calendar weeks from the start's week.
            OutlookCalendar.Series("BIWEEKLY", "Sprint", new DateTime(2026, 12, 4, 9, 0, 0), new { type = 1, interval = 2, dayOfWeekMask = 2 | 32 }),
            // Monthly on the 31st: shorter months take their last day.
            OutlookCalendar.Series("MONTHLY31", "Report", new DateTime(2026, 10, 31, 9, 0, 0), new { type = 2, interval = 1 }),
            // The first weekday (Monday to Friday) of every month.
            OutlookCalendar.Series("FIRSTWEEKDAY", "Payroll", new DateTime(2026, 11, 2, 9, 0, 0), new { type = 3, interval = 1, dayOfWeekMask = 62, instance = 1 }));
        DateTime[] At9(params string[] dates) => dates.Select(date => DateTime.Parse(date).AddHours(9)).ToArray();

        // Starting on a Friday, the series yields that Friday and then skips a week. Next come the
        // Monday ten days later and that week's Friday, then the same pair two weeks on.
        Assert.Equal(At9("2026-12-04", "2026-12-14", "2026-12-18", "2026-12-28", "2027-01-01"),
            Occurrences(outlook, "BIWEEKLY", new DateTime(2026, 12, 1), new DateTime(2027, 1, 3)));
        // November takes its 30th and February its 28th, while months with 31 days keep the 31st.
        Assert.Equal(At9("2026-11-30", "2026-12-31", "2027-01-31", "2027-02-28", "2027-03-31"),
            Occurrences(outlook, "MONTHLY31", new DateTime(2026, 11, 1), new DateTime(2027, 3, 31, 23, 59, 59)));
        // November begins on a Sunday, so its first weekday is the 2nd; every later month in this
        // range begins on a weekday and yields the 1st.
        Assert.Equal(At9("2026-11-02", "2026-12-01", "2027-01-01", "2027-02-01", "2027-03-01"),
            Occurrences(outlook, "FIRSTWEEKDAY", new DateTime(2026, 11, 1), new DateTime(2027, 3, 31, 23, 59, 59)));
    }

    [Fact]
    public void DailySeriesEndingBeforeTheRange_ContributesNothing()
    {
        using var outlook = new OutlookCalendar(OutlookCalendar.Series("DAILY", "Course", new DateTime(2026, 11, 1, 8, 0, 0),
            new { type = 0, interval = 1, patternEndDate = new DateTime(2026, 11, 10) }));

        // The pattern ends before the range starts, so nothing is returned.
        Assert.Empty(Occurrences(outlook, "DAILY", RangeStart, RangeEnd));
    }

    [Fact]
    public void IgnorePatterns_LeaveOutMatchingSubjectsOrganizersAndCancelledAppointments()
    {
        using var outlook = new OutlookCalendar(
            OutlookCalendar.Single("A", "Private: dentist", new DateTime(2026, 12, 1, 9, 0, 0)),
            OutlookCalendar.Single("B", "Budget", new DateTime(2026, 12, 2, 9, 0, 0), organizer: "Boss"),
            OutlookCalendar.Single("C", "Canceled: Standup", new DateTime(2026, 12, 3, 9, 0, 0)),
            OutlookCalendar.Single("D", "Team lunch", new DateTime(2026, 12, 4, 9, 0, 0)));
        var subjectPatterns = new List<string> { "^Private" };
        var organizerPatterns = new List<string> { "^Boss$" };

        // The test applies both filters itself. Item C matches no pattern yet drops out, because
        // ShouldIgnore leaves out cancelled subjects unless dontIgnoreCanceledEvents is set, as
        // the last assertion shows.
        var kept = outlook.Items().Where(item =>
            !CalendarHelpers.ShouldIgnore((string)item.Subject, subjectPatterns) &&
            !CalendarHelpers.ShouldIgnore((string)item.Organizer, organizerPatterns)).Select(item => (string)item.GlobalAppointmentID);

        Assert.Equal(new[] { "D" }, kept);
        Assert.False(CalendarHelpers.ShouldIgnore("Canceled: Standup", subjectPatterns, dontIgnoreCanceledEvents: true));
    }

    [Fact]
    public void ChangeNotifications_QueueTheChangedItemAndForceAFullSyncOnRemoval()
    {
        var start = new DateTime(2026, 12, 1, 9, 0, 0);
        using var outlook = new OutlookCalendar(OutlookCalendar.Single("KEEP", "Planning", start), OutlookCalendar.Single("GONE", "Retro", start.AddDays(1)));
        using var main = MainForm.Create();
        Assert.True((bool)MainForm.Call(main, "InitializeOutlookComObjects")!);

        // Rewriting the file with KEEP moved and GONE left out produces both a change and a
        // removal.
        outlook.Write(OutlookCalendar.Single("KEEP", "Planning (moved)", start.AddHours(2)));

        var changed = MainForm.Field<ConcurrentDictionary<string, object>>(main, "_changedOutlookEvents");
        // Pumps the message loop for up to 30 seconds, until KEEP is queued and the removal of
        // GONE has set the full-sync flag.
        Assert.True(MainForm.PumpUntil(() => changed.ContainsKey("KEEP") && MainForm.Field<bool>(main, "_fullSyncRequiredAfterCalendarEventRemoval"), TimeSpan.FromSeconds(30)));
        // The queued entry already carries the new subject.
        Assert.Equal("Planning (moved)", (string)((dynamic)changed["KEEP"]).Subject);
        // KEEP is also listed among the IDs a partial sync considers for removal.
        Assert.Contains("KEEP", MainForm.Field<List<string>>(main, "_partialSyncGlobalEventIdsToConsiderForRemoval"));
    }
}
