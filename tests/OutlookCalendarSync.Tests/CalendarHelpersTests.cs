using TorteTix.VendorCommon;
using Xunit;

namespace OutlookCalendarSync.Tests;

public class CalendarHelpersTests
{
    private static readonly DateTime Start = new(2026, 12, 15, 9, 0, 0);

    [Fact]
    public void StableId_IsReadBackFromTheDescriptionWrittenForTheAppointment()
    {
        using var outlook = new OutlookCalendar(OutlookCalendar.Single("GLOBAL-1", "Dentist", Start, created: new DateTime(2026, 12, 1, 8, 30, 5)));
        var appointment = outlook.Item("GLOBAL-1");

        string stableId = CalendarHelpers.GetStableEventIdForOutlookAppointment(appointment);

        Assert.Equal($"SID_20261201083005_{CalendarHelpers.GetGlobalAppointmentIdHash("GLOBAL-1")}", stableId);
        Assert.Matches("^[a-f0-9]{8}$", CalendarHelpers.GetGlobalAppointmentIdHash("GLOBAL-1"));
        Assert.Equal(stableId, CalendarHelpers.GetStableEventIdFromDescription("Synced copy\n" + stableId));
        Assert.Null(CalendarHelpers.GetStableEventIdFromDescription("Lunch with Bob"));
        Assert.Equal(string.Empty, CalendarHelpers.GetGlobalAppointmentIdHash(null));
    }

    [Fact]
    public void IsAppCreatedEvent_OnlyForDescriptionsWithTheAppsMarkers()
    {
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

        Assert.Equal("Doctor visit", CalendarHelpers.ApplyTransformationPatterns("Dentist visit", custom, LicenseCheckResult.Paid));
        Assert.Equal("Dentist visit", CalendarHelpers.ApplyTransformationPatterns("Dentist visit", custom, LicenseCheckResult.Free));
        Assert.Equal("Busy", CalendarHelpers.ApplyTransformationPatterns("Dentist visit", patterns, LicenseCheckResult.Free));
        Assert.Equal("Dentist visit", CalendarHelpers.ApplyTransformationPatterns("Dentist visit", new() { new() { Search = "(", Replace = "x" } }, LicenseCheckResult.Paid));
    }
}
