/*
 * Checks the pure rules in CalendarHelpers on plain strings and dates, plus a few OutlookCalendar
 * appointments. It covers how a stable id is built from an appointment's creation time and a hash
 * of its global id, and how that id is found again inside an event description. It also covers
 * which descriptions count as the app's own, how the licence limits transformation patterns, how
 * occurrences of a series share an id prefix, how older ids are matched by creation time alone,
 * and how date comparison and ignore patterns treat odd input.
 */
using TorteTix.VendorCommon;
using Xunit;

namespace OutlookCalendarSync.Tests;

public class CalendarHelpersTests
{
    /// <summary>
    /// Has an unspecified Kind, so the UTC-marked copy in DateTimesAreEqual differs from it only in
    /// Kind.
    /// </summary>
    private static readonly DateTime Start = new(2026, 12, 15, 9, 0, 0);

    [Fact]
    public void StableId_IsReadBackFromTheDescriptionWrittenForTheAppointment()
    {
        // The creation time 08:30:05 appears in the expected id as its yyyyMMddHHmmss digits,
        // ending in 083005.
        using var outlook = new OutlookCalendar(OutlookCalendar.Single("GLOBAL-1", "Dentist", Start, created: new DateTime(2026, 12, 1, 8, 30, 5)));
        var appointment = outlook.Item("GLOBAL-1");

        string stableId = CalendarHelpers.GetStableEventIdForOutlookAppointment(appointment);

        // Layout is SID_, the creation time to the second, an underscore, then the hash of the
        // global id, which is eight lowercase hex digits.
        Assert.Equal($"SID_20261201083005_{CalendarHelpers.GetGlobalAppointmentIdHash("GLOBAL-1")}", stableId);
        Assert.Matches("^[a-f0-9]{8}$", CalendarHelpers.GetGlobalAppointmentIdHash("GLOBAL-1"));
        // The id is still found after other text and a newline, while a description without that
        // form gives null rather than an empty string.
        Assert.Equal(stableId, CalendarHelpers.GetStableEventIdFromDescription("Synced copy\n" + stableId));
        Assert.Null(CalendarHelpers.GetStableEventIdFromDescription("Lunch with Bob"));
        // A null global id hashes to an empty string instead of throwing.
        Assert.Equal(string.Empty, CalendarHelpers.GetGlobalAppointmentIdHash(null));
    }

    [Fact]
    public void IsAppCreatedEvent_OnlyForDescriptionsWithTheAppsMarkers()
    {
        // Both the SID_ and the EID_ forms count, but a description that merely contains "SID_"
        // inside other text does not.
        Assert.True(CalendarHelpers.IsAppCreatedEvent("SID_20261201083005_0a1b2c3d"));
        Assert.True(CalendarHelpers.IsAppCreatedEvent("EID_GLOBAL-1_0a1b2c3d"));
        Assert.False(CalendarHelpers.IsAppCreatedEvent("Team lunch, see SID_ on the wiki"));
        Assert.False(CalendarHelpers.IsAppCreatedEvent(null));
    }

    [Fact]
    public void TransformationPatterns_FreeLicenceAppliesOnlyTheReplaceAllPattern()
    {
        var patterns = new List<TransformationPattern>
        {
            new() { Search = "Dentist", Replace = "Doctor" },
            new() { Search = "^.*$", Replace = "Busy" },
        };
        var custom = new List<TransformationPattern> { new() { Search = "Dentist", Replace = "Doctor" } };

        // With a paid licence every pattern applies, so the custom replacement turns "Dentist
        // visit" into "Doctor visit".
        Assert.Equal("Doctor visit", CalendarHelpers.ApplyTransformationPatterns("Dentist visit", custom, LicenseCheckResult.Paid));
        // With the free licence the custom pattern is skipped and the text is left as it is.
        Assert.Equal("Dentist visit", CalendarHelpers.ApplyTransformationPatterns("Dentist visit", custom, LicenseCheckResult.Free));
        // The free licence still applies the catch-all "^.*$", so the whole title becomes "Busy".
        Assert.Equal("Busy", CalendarHelpers.ApplyTransformationPatterns("Dentist visit", patterns, LicenseCheckResult.Free));
        // A pattern that is not a valid regex leaves the text unchanged instead of throwing.
        Assert.Equal("Dentist visit", CalendarHelpers.ApplyTransformationPatterns("Dentist visit", new() { new() { Search = "(", Replace = "x" } }, LicenseCheckResult.Paid));
    }

    [Fact]
    public void RecurringStableIds_CarryTheOccurrenceAndShareTheSeriesPrefix()
    {
        using var outlook = new OutlookCalendar(
            OutlookCalendar.Series("SERIES", "Standup", new DateTime(2026, 11, 30, 9, 0, 0), new { type = 0, interval = 1 }),
            OutlookCalendar.Single("SINGLE", "Dentist", Start));
        var master = outlook.Item("SERIES");
        dynamic pattern = master.GetRecurrencePattern();
        // Each occurrence's id carries its own occurrence time, so the two ids differ while
        // sharing the series part.
        string first = CalendarHelpers.GetStableEventIdForOutlookAppointment(pattern.GetOccurrence(new DateTime(2026, 12, 1, 9, 0, 0)));
        string second = CalendarHelpers.GetStableEventIdForOutlookAppointment(pattern.GetOccurrence(new DateTime(2026, 12, 2, 9, 0, 0)));
        string single = CalendarHelpers.GetStableEventIdForOutlookAppointment(outlook.Item("SINGLE"));

        Assert.True(CalendarHelpers.IsRecurringStableId(first));
        Assert.False(CalendarHelpers.IsRecurringStableId(single));
        Assert.NotEqual(first, second);
        Assert.Equal(CalendarHelpers.GetRecurringSeriesPrefix(first), CalendarHelpers.GetRecurringSeriesPrefix(second));
        Assert.StartsWith(CalendarHelpers.GetRecurringSeriesPrefix(first)!, first);
        // A single appointment has no series prefix, so this returns null.
        Assert.Null(CalendarHelpers.GetRecurringSeriesPrefix(single));
        // This is false even for one id compared with itself, because the check refuses recurring
        // ids.
        Assert.False(CalendarHelpers.StableIdsHaveSameNonRecurringCreationTime(first, first));
    }

    [Fact]
    public void LegacyCreationTimeMatch_IgnoresHashAndLeadingZeroButNotTheOccurrence()
    {
        // Only the creation-time part is compared, so two different hashes still match.
        Assert.True(CalendarHelpers.StableIdsMatchByLegacyCreationTime("SID_20261201083005_0a1b2c3d", "SID_20261201083005_ffffffff"));
        // An extra leading 0 before the 14 timestamp digits is tolerated.
        Assert.True(CalendarHelpers.StableIdsMatchByLegacyCreationTime("SID_020261201083005_0a1b2c3d", "SID_20261201083005_ffffffff"));
        // A difference of a single second in the creation time is enough to break the match.
        Assert.False(CalendarHelpers.StableIdsMatchByLegacyCreationTime("SID_20261201083006_0a1b2c3d", "SID_20261201083005_0a1b2c3d"));
        // Ids that differ only in their occurrence suffix do not match.
        Assert.False(CalendarHelpers.StableIdsMatchByLegacyCreationTime("SID_20261201083005_0a1b2c3d_202612010900", "SID_20261201083005_0a1b2c3d_202612020900"));
        Assert.False(CalendarHelpers.StableIdsMatchByLegacyCreationTime(null, "SID_20261201083005_0a1b2c3d"));
        Assert.True(CalendarHelpers.StableIdsHaveSameNonRecurringCreationTime("SID_20261201083005_0a1b2c3d", "SID_20261201083005_12345678"));
    }

    [Fact]
    public void DateTimesAreEqual_WithinTheToleranceInSecondsWhateverTheKind()
    {
        // Kind is ignored: the same clock time marked UTC equals the unspecified one.
        Assert.True(CalendarHelpers.DateTimesAreEqual(Start, DateTime.SpecifyKind(Start, DateTimeKind.Utc)));
        // With the default tolerance, one second apart already counts as different.
        Assert.False(CalendarHelpers.DateTimesAreEqual(Start, Start.AddSeconds(1)));
        // The tolerance is inclusive: 2 seconds apart with a tolerance of 2 counts as equal, while
        // 3 seconds apart does not.
        Assert.True(CalendarHelpers.DateTimesAreEqual(Start, Start.AddSeconds(2), 2));
        Assert.False(CalendarHelpers.DateTimesAreEqual(Start, Start.AddSeconds(3), 2));
    }

    [Fact]
    public void ShouldIgnore_SkipsAnInvalidPatternAndStillAppliesTheValidOnes()
    {
        // The invalid pattern "([" is skipped rather than thrown, and with nothing else to test
        // the title is not ignored.
        Assert.False(CalendarHelpers.ShouldIgnore("Team meeting", new List<string> { "([" }));
        // The invalid pattern is skipped and the valid "^Private" still matches.
        Assert.True(CalendarHelpers.ShouldIgnore("Private call", new List<string> { "([", "^Private" }));
    }
}
