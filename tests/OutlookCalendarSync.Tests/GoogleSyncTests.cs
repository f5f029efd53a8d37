/*
 * Drives GoogleCalendarProvider end to end against the local calendar server that the
 * GoogleCalendarServer fixture starts. SignedInProvider avoids the licensing lookup and the
 * browser sign-in. It writes encrypted client secrets into fresh settings and puts an unexpired
 * token into a per-test FileDataStore, under the key the provider reads from its private
 * quota-user field. That store is then set into the provider through reflection before
 * authenticating. The tests feed OutlookCalendar items to SyncEventsAsync as SyncWorker would and
 * list the calendar through the provider's own CalendarService to check inserts, moves, removals,
 * paging, rate-limit cooldowns and time offsets. Settings, the rate-limit fields and the base-URI
 * variable are static, so each test restores what it changes.
 */
using System.Net;
using System.Text;
using System.Windows.Forms;
using Google.Apis.Auth.OAuth2.Responses;
using Google.Apis.Util.Store;
using OutlookCalendarSync.Resources;
using TorteTix.VendorCommon;
using Xunit;
using GoogleEvent = Google.Apis.Calendar.v3.Data.Event;

namespace OutlookCalendarSync.Tests;

/// <summary>
/// The Google provider behind the two things these machines cannot give: client secrets from the
/// licensing service (the settings hold them as InitializeGoogleClientSecrets stores them) and
/// Google's browser sign-in (the token store holds a token). The server is the stand-in.
/// </summary>
public class GoogleSyncTests : IClassFixture<GoogleCalendarServer>
{
    /// <summary>
    /// Installed-app client secrets JSON; it is encrypted into ConnectionHash, the form in which
    /// the provider expects to find it.
    /// </summary>
    private const string ClientSecrets = "{\"installed\":{\"client_id\":\"test-client\",\"client_secret\":\"test-secret\",\"redirect_uris\":[\"http://localhost\"]," +
        "\"auth_uri\":\"https://accounts.google.com/o/oauth2/auth\",\"token_uri\":\"https://oauth2.googleapis.com/token\"}}";
    private static readonly DateTime Today = DateTime.Today;

    private static async Task<GoogleCalendarProvider> SignedInProvider()
    {
        // The provider works on these settings; later checks read the same values back through
        // Program.CalendarSyncSettings.
        var settings = ProgramState.Init();
        settings.ProviderType = CalendarProviderType.Google;
        settings.Google.ConnectionHash = PasswordHelpers.EncryptString(ClientSecrets);
        var provider = new GoogleCalendarProvider(ProgramState.Logger, null!);
        provider.Initialize(settings, () => new LicenseInfo());
        // A new folder name per call keeps one test's token from being reused by another; true
        // makes the path absolute rather than relative to the user's profile.
        var store = new FileDataStore(Path.Combine(ProgramState.Folder, "google-" + Guid.NewGuid().ToString("N")), true);
        // The key is the provider's own _anonymousQuotaUser value, and the token counts as
        // unexpired because it was issued now and lasts 3600 seconds.
        await store.StoreAsync(MainForm.Field<string>(provider, "_anonymousQuotaUser"),
            new TokenResponse { AccessToken = "test-access-token", RefreshToken = "test-refresh-token", ExpiresInSeconds = 3600, IssuedUtc = DateTime.UtcNow });
        // Set after Initialize and before AuthenticateAsync, so sign-in finds the token stored
        // above.
        MainForm.Set(provider, "_googleFileDataStore", store);
        Assert.True(await provider.AuthenticateAsync());
        return provider;
    }

    /// <summary>A signed-in provider pointed at a new calendar "Work".</summary>
    private static async Task<GoogleCalendarProvider> ReadyProvider()
    {
        var provider = await SignedInProvider();
        // Create first, then validate: the calendar test shows that validation fails for a name
        // that does not exist yet.
        Assert.True(await provider.CreateCalendarAsync("Work"));
        Assert.True(await provider.ValidateCalendarNameAsync("Work"));
        return provider;
    }

    /// <summary>Sets the providers' shared rate-limit state.</summary>
    private static void SetRateLimit(string name, object value) =>
        typeof(GoogleCalendarProvider).GetField(name, System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)!.SetValue(null, value);

    private static async Task<List<GoogleEvent>> Events(GoogleCalendarProvider provider, bool showDeleted = false)
    {
        // Reads only the calendar whose id CreatedCalendarId holds; MaxResults 2500 lets one page
        // hold the 250 own events plus the app's events.
        var request = MainForm.Field<Google.Apis.Calendar.v3.CalendarService>(provider, "_calendarService").Events.List(Program.CalendarSyncSettings.Google.CreatedCalendarId);
        // Deleted events are hidden unless asked for, so a removed event does not show up in the
        // list.
        request.ShowDeleted = showDeleted;
        request.MaxResults = 2500;
        return (await request.ExecuteAsync()).Items.ToList();
    }

    [Fact]
    public void LoginWithoutClientSecrets_EndsInTheConnectionError()
    {
        using var main = MainForm.Create(CalendarProviderType.Google);
        // The scheduler is not wanted here; the login button handler is the subject.
        MainForm.Set(main, "_syncSchedulerRunning", true);
        var status = MainForm.Field<TextBox>(main, "_txtStatusText");

        // Calls the private click handler through reflection, with the form itself as sender.
        MainForm.Call(main, "OnButtonTargetCalendarLoginClick", main, EventArgs.Empty);

        // Pumps the message loop for up to 30 seconds until the connection error shows; the
        // current status text becomes the failure message.
        Assert.True(MainForm.PumpUntil(() => status.Text == UserInterfaceStrings.ErrorConnectionFailedToTheSpecifiedTargetCalendarStatusText, TimeSpan.FromSeconds(30)), status.Text);
        // The failed login leaves no client secrets in the settings.
        Assert.Equal(string.Empty, Program.CalendarSyncSettings.Google.ConnectionHash);
    }

    [Fact]
    public async Task Calendar_IsCreatedAndItsIdKeptInTheSettings()
    {
        var provider = await SignedInProvider();

        // Before it is created, the name does not validate.
        Assert.False(await provider.ValidateCalendarNameAsync("Work"));
        Assert.True(await provider.CreateCalendarAsync("Work"));

        // The new calendar's id is written to the settings file on disk, not only kept in memory.
        Assert.False(string.IsNullOrEmpty(Program.CalendarSyncSettings.Google.CreatedCalendarId));
        Assert.Contains(Program.CalendarSyncSettings.Google.CreatedCalendarId, File.ReadAllText(Program.SyncSettingsFilePath));
        Assert.True(await provider.ValidateCalendarNameAsync("Work"));
    }

    [Fact]
    public async Task Sync_InsertsThenUpdatesAndDeletesOnlyTheAppsEvents()
    {
        var provider = await ReadyProvider();
        var options = new CalendarSyncOptions { TransformationPatterns = new() { new() { Search = "^.*$", Replace = "Busy" } }, ExcludeLocations = true };
        using var outlook = new OutlookCalendar(
            OutlookCalendar.Single("DENTIST", "Dentist", Today.AddDays(1).AddHours(9), location: "Main Street 1", created: Today.AddDays(-3)),
            OutlookCalendar.Single("PLANNING", "Planning", Today.AddDays(2).AddHours(14)));

        // The window runs from 7 days back to the last second of day 21 ahead, so both
        // appointments (days 1 and 2) fall inside it.
        await provider.SyncEventsAsync(outlook.Items().Cast<object>().ToList(), Today.AddDays(-7), Today.AddDays(22).AddSeconds(-1), options);

        var inserted = await Events(provider);
        Assert.Equal(2, inserted.Count);
        Assert.All(inserted, e => Assert.Equal("Busy", e.Summary));
        // With ExcludeLocations the location reads back as an empty string.
        Assert.All(inserted, e => Assert.Equal(string.Empty, e.Location));

        var service = MainForm.Field<Google.Apis.Calendar.v3.CalendarService>(provider, "_calendarService");
        // An event added directly has no marker in its description, so sync must leave it alone
        // although it shares the dentist's time.
        await service.Events.Insert(new GoogleEvent { Summary = "Birthday", Start = inserted[0].Start, End = inserted[0].End }, Program.CalendarSyncSettings.Google.CreatedCalendarId).ExecuteAsync();
        // Write replaces the Outlook contents: the dentist moves from 9:00 to 10:00, and the
        // planning meeting is gone.
        outlook.Write(OutlookCalendar.Single("DENTIST", "Dentist", Today.AddDays(1).AddHours(10), location: "Main Street 1", created: Today.AddDays(-3)));

        await provider.SyncEventsAsync(outlook.Items().Cast<object>().ToList(), Today.AddDays(-7), Today.AddDays(22).AddSeconds(-1), options);

        var synced = await Events(provider);
        // After the second pass only one "Busy" event remains (the moved dentist), while the
        // foreign Birthday event is kept.
        Assert.Equal(new[] { "Birthday", "Busy" }, synced.Select(e => e.Summary).OrderBy(s => s));
        Assert.Equal(Today.AddDays(1).AddHours(10), synced.Single(e => e.Summary == "Busy").Start.DateTimeDateTimeOffset!.Value.LocalDateTime);

        // Clearing removes only the app's own events.
        Assert.Equal(SyncResult.Success, await provider.ClearAllEventsAsync());
        Assert.Equal(new[] { "Birthday" }, (await Events(provider)).Select(e => e.Summary));
    }

    [Fact]
    public async Task ChangePass_RemovesOnlyTheChangedAppointmentsEventsAndKeepsProtectedPastEvents()
    {
        var provider = await ReadyProvider();
        using var outlook = new OutlookCalendar(
            OutlookCalendar.Single("DENTIST", "Dentist", Today.AddDays(1).AddHours(9)),
            OutlookCalendar.Single("PLANNING", "Planning", Today.AddDays(2).AddHours(14)),
            OutlookCalendar.Single("LUNCH", "Lunch", Today.AddDays(3).AddHours(12)),
            OutlookCalendar.Single("OLD", "Retro", Today.AddDays(-5).AddHours(10)));
        var endDate = Today.AddDays(22).AddSeconds(-1);
        // The "OLD" appointment 5 days back lies inside this first pass's 7-day past window, so it
        // is inserted too.
        await provider.SyncEventsAsync(outlook.Items().Cast<object>().ToList(), Today.AddDays(-7), endDate, new CalendarSyncOptions());

        // An ItemChange pass, as SyncWorker runs it: only the changed item, removal limited to its id.
        outlook.Write(OutlookCalendar.Single("DENTIST", "Dentist", Today.AddDays(1).AddHours(11)), OutlookCalendar.Single("PLANNING", "Planning", Today.AddDays(2).AddHours(14)),
            OutlookCalendar.Single("LUNCH", "Lunch", Today.AddDays(3).AddHours(12)), OutlookCalendar.Single("OLD", "Retro", Today.AddDays(-5).AddHours(10)));
        // Only the dentist is passed. Because removal is limited to its id, the other three
        // events, absent from the list, are kept.
        await provider.SyncEventsAsync(new List<object> { outlook.Item("DENTIST") }, Today.AddDays(-7), endDate, new CalendarSyncOptions { RemoveEventsOnlyForGlobalIds = new[] { "DENTIST" } });

        var synced = await Events(provider);
        // No transformation patterns here, so all four events keep their Outlook titles.
        Assert.Equal(new[] { "Dentist", "Lunch", "Planning", "Retro" }, synced.Select(e => e.Summary).OrderBy(s => s));
        Assert.Equal(Today.AddDays(1).AddHours(11), synced.Single(e => e.Summary == "Dentist").Start.DateTimeDateTimeOffset!.Value.LocalDateTime);

        // A full pass over 2 past days keeps the older event when older past events are not removed.
        await provider.SyncEventsAsync(outlook.Items().Where(item => item.Start >= Today.AddDays(-2)).Cast<object>().ToList(), Today.AddDays(-2), endDate,
            new CalendarSyncOptions { DontRemoveOlderPastEvents = true });
        // Retro starts at day -5, before the 2-day window, and is neither in the list nor removed.
        Assert.Contains("Retro", (await Events(provider)).Select(e => e.Summary));
    }

    [Fact]
    public async Task CooldownSameTimeEventsAndLongEventLists_KeepTheAppsEventsInPlace()
    {
        var provider = await ReadyProvider();
        var service = MainForm.Field<Google.Apis.Calendar.v3.CalendarService>(provider, "_calendarService");
        // A full first page (250 events) of the user's own events, so the app's events lie on the second.
        for (var i = 0; i < 250; i++)
        {
            // Starts run hourly from day 30, so all 250 events lie after the sync window that ends
            // at day 22.
            var start = new Google.Apis.Calendar.v3.Data.EventDateTime { DateTimeDateTimeOffset = Today.AddDays(30).AddHours(i) };
            await service.Events.Insert(new GoogleEvent { Summary = $"Own {i}", Start = start, End = start }, Program.CalendarSyncSettings.Google.CreatedCalendarId).ExecuteAsync();
        }
        var options = new CalendarSyncOptions { TransformationPatterns = new() { new() { Search = "^.*$", Replace = "Busy" } } };
        using var outlook = new OutlookCalendar(
            OutlookCalendar.Single("A", "Dentist", Today.AddDays(1).AddHours(9)),
            OutlookCalendar.Single("B", "Planning", Today.AddDays(1).AddHours(9), created: Today.AddDays(-4)));
        // The app's events are told apart here by their "Busy" title; the user's own events are
        // titled "Own i".
        List<GoogleEvent> AppEvents(List<GoogleEvent> events) => events.Where(e => e.Summary == "Busy").ToList();

        // Two appointments at the same time, both titled "Busy", are not duplicates of each other.
        await provider.SyncEventsAsync(outlook.Items().Cast<object>().ToList(), Today.AddDays(-7), Today.AddDays(22), options);
        Assert.Equal(2, AppEvents(await Events(provider)).Count);

        // The appointment removed in Outlook is found on the second page and removed; the other is not inserted again.
        outlook.Write(OutlookCalendar.Single("A", "Dentist", Today.AddDays(1).AddHours(9)));
        await provider.SyncEventsAsync(outlook.Items().Cast<object>().ToList(), Today.AddDays(-7), Today.AddDays(22), options);
        // The one remaining app event carries A's stable id, so B's event was removed and A's was
        // not inserted a second time.
        Assert.Equal(new[] { CalendarHelpers.GetStableEventIdForOutlookAppointment(outlook.Item("A")) }, AppEvents(await Events(provider)).Select(e => e.Description));

        // After a rate-limit cooldown the empty pass SyncWorker makes while not ready removes nothing, and the provider is ready again.
        SetRateLimit("_rateLimitExceededFlag", true);
        // With the flag set and the next allowed time 5 minutes ahead, the provider is in cooldown
        // and returns RateLimitExceeded without syncing.
        SetRateLimit("_nextSyncTime", DateTime.Now.AddMinutes(5));
        Assert.Equal(SyncResult.RateLimitExceeded, await provider.SyncEventsAsync(new List<object>(), Today.AddDays(-7), Today.AddDays(22), options));
        // Moving the next allowed time into the past ends the cooldown, but the provider only
        // reports ready again after a pass has run.
        SetRateLimit("_nextSyncTime", DateTime.Now.AddSeconds(-1));
        Assert.False(provider.IsReadyToSyncEvents);
        // This empty pass reports recovery and removes nothing, which the single remaining app
        // event confirms.
        Assert.Equal(SyncResult.RateLimitRecovered, await provider.SyncEventsAsync(new List<object>(), Today.AddDays(-7), Today.AddDays(22), options));
        Assert.True(provider.IsReadyToSyncEvents);
        Assert.Single(AppEvents(await Events(provider)));

        Assert.Equal(SyncResult.Success, await provider.ClearAllEventsAsync());
        var left = await Events(provider);
        Assert.Empty(AppEvents(left));
        // All 250 of the user's own events survive the clear.
        Assert.Equal(250, left.Count);
    }

    [Fact]
    public async Task FullSync_RestoresRemovedEventsUpdatesChangedSeriesAndReadsTimesWithAnOffset()
    {
        var provider = await ReadyProvider();
        var calendarId = Program.CalendarSyncSettings.Google.CreatedCalendarId;
        var service = MainForm.Field<Google.Apis.Calendar.v3.CalendarService>(provider, "_calendarService");
        var seriesStart = Today.AddDays(1).AddHours(14);
        // minutes sets each occurrence's length, 60 and then 120. The mask sets the bit of the
        // start's weekday (a Tuesday, DayOfWeek 2, gives 4), and the pattern ends on the start's
        // own day.
        object Series(int minutes) => OutlookCalendar.Series("SERIES", "Standup", seriesStart, new { type = 1, interval = 1, dayOfWeekMask = 1 << (int)seriesStart.DayOfWeek, patternEndDate = seriesStart.Date }, minutes);
        using var outlook = new OutlookCalendar(OutlookCalendar.Single("DENTIST", "Dentist", Today.AddDays(2).AddHours(9)), Series(60));
        // As SyncWorker hands them on: single items, and each occurrence of a series as its own item.
        List<object> Appointments() => outlook.Items().SelectMany<dynamic, object>(item => (bool)item.IsRecurring
            ? RecurrencePatternHelpers.GetOccurrences(item.GetRecurrencePattern(), item, Today, Today.AddDays(22))
            : new List<object> { item }).ToList();
        // The options as SyncWorker builds them from the settings (every title becomes "Busy").
        var options = new CalendarSyncOptions { TransformationPatterns = Program.CalendarSyncSettings.TransformationPatterns, ExcludeLocations = Program.CalendarSyncSettings.ExcludeLocations };
        async Task<SyncResult> Sync(List<object> appointments) => await provider.SyncEventsAsync(appointments, Today.AddDays(-7), Today.AddDays(22), options);
        // Computed from the Outlook item; the app's event holds exactly this string as its
        // description.
        var dentistId = CalendarHelpers.GetStableEventIdForOutlookAppointment(outlook.Item("DENTIST"));

        await Sync(Appointments());
        // Removed by a pass without the appointment, then back in the next full pass.
        await Sync(Appointments().Where(item => (string)((dynamic)item).Subject != "Dentist").ToList());
        Assert.DoesNotContain(dentistId, (await Events(provider)).Select(e => e.Description));
        await Sync(Appointments());
        Assert.Contains(dentistId, (await Events(provider)).Select(e => e.Description));

        // The series now ends an hour later: its occurrence follows.
        outlook.Write(OutlookCalendar.Single("DENTIST", "Dentist", Today.AddDays(2).AddHours(9)), Series(120));
        await Sync(Appointments());
        // The only "Busy" event that is not the dentist's is the series occurrence; its end is now
        // its start plus 120 minutes.
        Assert.Equal(seriesStart.AddHours(2), (await Events(provider)).Single(e => e.Description != dentistId && e.Summary == "Busy").End.DateTimeDateTimeOffset!.Value.LocalDateTime);

        // An event written with the calendar's offset, as Google answers, is read back.
        var withOffset = new Google.Apis.Calendar.v3.Data.EventDateTime { DateTimeRaw = "2026-12-15T15:00:00+01:00" };
        await service.Events.Insert(new GoogleEvent { Summary = "Birthday", Start = withOffset, End = withOffset }, calendarId).ExecuteAsync();
        // The sync must not fail when it meets a time with an offset.
        Assert.NotEqual(SyncResult.Failed, await Sync(Appointments()));
        Assert.Equal(new DateTimeOffset(2026, 12, 15, 14, 0, 0, TimeSpan.Zero), (await Events(provider)).Single(e => e.Summary == "Birthday").Start.DateTimeDateTimeOffset);
    }

    [Fact]
    public async Task ServerErrors_EndTheCalendarCheckAndRateLimitsStopTheSync()
    {
        var provider = await ReadyProvider();
        // A server that answers reads with getStatus and every write with "rate limit exceeded".
        var port = MainForm.FreePort();
        using var server = new HttpListener();
        server.Prefixes.Add($"http://127.0.0.1:{port}/calendar/v3/");
        server.Start();
        // Captured by the listener loop below, so changing it later changes the GET answers from
        // then on.
        var getStatus = 500;
        // The loop serves one request at a time until the listener stops listening; the task is
        // not awaited.
        _ = Task.Run(async () =>
        {
            while (server.IsListening)
            {
                var context = await server.GetContextAsync();
                var status = context.Request.HttpMethod == "GET" ? getStatus : 429;
                // A 200 answer carries a calendar id and an empty item list, enough for the
                // calendar check; error answers carry the status code and the message in the body.
                var body = Encoding.UTF8.GetBytes(status == 200 ? "{\"id\":\"work\",\"items\":[]}" : $"{{\"error\":{{\"code\":{status},\"message\":\"Rate Limit Exceeded\"}}}}");
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        });
        // Saved so that the finally block can point later tests back at the fixture's server.
        var standIn = Environment.GetEnvironmentVariable("GOOGLE_CALENDAR_BASE_URI");
        Environment.SetEnvironmentVariable("GOOGLE_CALENDAR_BASE_URI", $"http://127.0.0.1:{port}/calendar/v3/");
        try
        {
            // The calendar check gives up after its retries.
            var validation = provider.ValidateCalendarNameAsync("Work");
            // The 60-second delay bounds the wait: if the retries never end, the delay wins and
            // Assert.Same fails instead of hanging the run.
            Assert.Same(validation, await Task.WhenAny(validation, Task.Delay(TimeSpan.FromSeconds(60))));
            Assert.False(await validation);

            // The third rate-limit error ends the sync until the cooldown has passed.
            getStatus = 200;
            Assert.True(await provider.ValidateCalendarNameAsync("Work"));
            using var outlook = new OutlookCalendar(OutlookCalendar.Single("DENTIST", "Dentist", Today.AddDays(1).AddHours(9)));
            Assert.Equal(SyncResult.RateLimitExceeded, await provider.SyncEventsAsync(outlook.Items().Cast<object>().ToList(), Today.AddDays(-7), Today.AddDays(22), new CalendarSyncOptions()));
            // The rate-limit stop leaves the provider not ready, in cooldown.
            Assert.False(provider.IsReadyToSyncEvents);
        }
        finally
        {
            Environment.SetEnvironmentVariable("GOOGLE_CALENDAR_BASE_URI", standIn);
            // The static fields are reset, so providers in later tests do not start in cooldown.
            SetRateLimit("_rateLimitExceededFlag", false);
            SetRateLimit("_nextSyncTime", DateTime.MinValue);
        }
    }
}
