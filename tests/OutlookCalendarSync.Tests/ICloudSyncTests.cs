/*
 * Exercises iCloudCalendarProvider against a Radicale CalDAV server provided by the RadicaleServer
 * fixture. It covers password sign-in, the login dialog's checks, calendar creation, syncing
 * OutlookCalendar items with a "Busy" title pattern and excluded locations, skipping cancelled
 * meetings, and clearing. Settings builds fresh program settings holding the fixture's user and an
 * encrypted password; Provider initializes a provider on them. StoredEvents reads a calendar back
 * through a separate CalDAV client, so checks do not depend on the provider's own state. Foreign
 * events are added through the provider's private service to prove that clearing and sync leave
 * them alone.
 */
using System.Net;
using System.Reflection;
using System.Windows.Forms;
using iCloud.Dav.Auth;
using iCloud.Dav.Auth.Store;
using iCloud.Dav.Calendar.Services;
using iCloud.Dav.Core;
using OutlookCalendarSync.Resources;
using TorteTix.VendorCommon;
using Xunit;

namespace OutlookCalendarSync.Tests;

/// <summary>
/// The iCloud provider driven as SyncWorker and InitializeCalendarProvider drive it, against
/// Radicale standing in for iCloud's CalDAV server, with the Outlook stand-in's items as input.
/// </summary>
public class ICloudSyncTests : IClassFixture<RadicaleServer>
{
    private static readonly DateTime Today = DateTime.Today;
    private readonly RadicaleServer _server;

    public ICloudSyncTests(RadicaleServer server) => _server = server;

    /// <summary>
    /// The password is stored encrypted, as the app keeps it; the empty calendar name is left for
    /// the test to choose.
    /// </summary>
    private static CalendarSyncSettings Settings(string password = RadicaleServer.Password, string calendarName = "")
    {
        var settings = ProgramState.Init();
        settings.ICloud.Username = RadicaleServer.User;
        settings.ICloud.PasswordHash = PasswordHelpers.EncryptString(password);
        settings.CalendarName = calendarName;
        return settings;
    }

    private static iCloudCalendarProvider Provider(CalendarSyncSettings settings, Form? owner = null)
    {
        // A null owner is passed where no dialog is expected to open.
        var provider = new iCloudCalendarProvider(ProgramState.Logger, owner!);
        provider.Initialize(settings, () => new LicenseInfo());
        return provider;
    }

    /// <summary>
    /// Called with no ids, the removal list is empty; the sync test shows that this still lets a
    /// dropped appointment's event be removed.
    /// </summary>
    private static CalendarSyncOptions Options(params string[] globalIdsToConsiderForRemoval) => new()
    {
        TransformationPatterns = new List<TransformationPattern> { new() { Search = "^.*$", Replace = "Busy" } },
        ExcludeLocations = true,
        RemoveEventsOnlyForGlobalIds = globalIdsToConsiderForRemoval,
    };

    /// <summary>A provider signed in and pointed at a new calendar of that name.</summary>
    private static async Task<iCloudCalendarProvider> ReadyProvider(string calendarName)
    {
        var provider = Provider(Settings(calendarName: calendarName));
        Assert.True(await provider.AuthenticateAsync());
        Assert.True(await provider.CreateCalendarAsync(calendarName));
        Assert.True(await provider.ValidateCalendarNameAsync(calendarName));
        return provider;
    }

    /// <summary>The events of the named calendar as Radicale returns them.</summary>
    internal static async Task<List<iCloud.Dav.Calendar.DataTypes.Event>> StoredEvents(string calendarName)
    {
        // Authorizes again with the fixture's credentials, storing under the key "test" in its own
        // folder, apart from the provider's state.
        var credential = await AuthorizationBroker.AuthorizeAsync("test", new NetworkCredential(RadicaleServer.User, RadicaleServer.Password),
            new FileDataStore(Path.Combine(ProgramState.Folder, "store"), true), CancellationToken.None);
        var service = new CalendarService(new BaseClientService.Initializer { HttpClientInitializer = credential });
        // Single by name: each test creates a differently named calendar, so exactly one entry
        // matches.
        var calendar = (await service.Calendars.List().ExecuteAsync()).Items.Single(entry => entry.Summary == calendarName);
        return (await service.Events.List(calendar.Id).ExecuteAsync()).Items.ToList();
    }

    [Fact]
    public async Task SignIn_WithTheStoredPasswordSucceedsAndWithAWrongOneFails()
    {
        Assert.True(await Provider(Settings()).AuthenticateAsync());
        // A wrong password gives false rather than an exception.
        Assert.False(await Provider(Settings("wrong")).AuthenticateAsync());
    }

    [Fact]
    public void LoginDialog_RefusesEmptyAndWrongCredentialsAndSavesTheAcceptedOnesEncrypted()
    {
        // Empty username and password, so signing in has to go through the dialog.
        var settings = Settings(password: "");
        settings.ICloud.Username = "";
        using var owner = new Form();
        // Reading Handle creates the window, so the form can own the dialog.
        _ = owner.Handle;
        // Mono's WinForms context posts to the thread that first made one, which need not be this
        // test's thread; without a context the provider's continuations run on the thread pool.
        SynchronizationContext.SetSynchronizationContext(null);
        var provider = Provider(settings, owner);
        var statusTexts = new List<string>();
        // Looks up the dialog's private fields by name for the helper below.
        var dialogField = (string name) => typeof(iCloudLoginDialog).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!;
        void Submit(iCloudLoginDialog dialog, string user, string password)
        {
            ((TextBox)dialogField("_txtUsername").GetValue(dialog)).Text = user;
            ((TextBox)dialogField("_txtPassword").GetValue(dialog)).Text = password;
            ((Button)dialogField("_btnOk").GetValue(dialog)).PerformClick();
            // The status label is read after each click, so the list records one text per attempt.
            statusTexts.Add(((Label)dialogField("_lblStatus").GetValue(dialog)).Text);
        }
        // The dialog runs inside the provider's own message loop, so a UI timer answers it.
        using var timer = new System.Windows.Forms.Timer { Interval = 200 };
        timer.Tick += (_, _) =>
        {
            // Polls until the dialog is open, then stops the timer so the three submissions happen
            // only once.
            if (Application.OpenForms.OfType<iCloudLoginDialog>().FirstOrDefault() is not { } dialog)
            {
                return;
            }
            timer.Stop();
            // Empty credentials are refused with the same message as a wrong password.
            Submit(dialog, "", "");
            Submit(dialog, RadicaleServer.User, "wrong");
            Submit(dialog, RadicaleServer.User, RadicaleServer.Password);
        };
        timer.Start();

        // The dialog opens during this call; the timer above answers it.
        var signIn = provider.AuthenticateAsync(true);

        // Pumps messages for up to 60 seconds so that both the dialog and the timer run.
        Assert.True(MainForm.PumpUntil(() => signIn.IsCompleted, TimeSpan.FromSeconds(60)));
        Assert.True(signIn.Result);
        // Two refusals, then an empty status once the correct password is accepted.
        Assert.Equal(new[] { UserInterfaceStrings.CredentialsAreInvalid, UserInterfaceStrings.CredentialsAreInvalid, string.Empty }, statusTexts);
        Assert.Equal(RadicaleServer.User, Program.CalendarSyncSettings.ICloud.Username);
        // The stored value is not the plain password but decrypts back to it.
        Assert.NotEqual(RadicaleServer.Password, Program.CalendarSyncSettings.ICloud.PasswordHash);
        Assert.Equal(RadicaleServer.Password, PasswordHelpers.DecryptString(Program.CalendarSyncSettings.ICloud.PasswordHash));
    }

    [Fact]
    public async Task Calendar_IsMissingUntilCreated()
    {
        var provider = Provider(Settings());
        Assert.True(await provider.AuthenticateAsync());

        // Before it is created, the name does not validate.
        Assert.False(await provider.ValidateCalendarNameAsync("Holidays"));
        Assert.True(await provider.CreateCalendarAsync("Holidays"));
        Assert.True(await provider.ValidateCalendarNameAsync("Holidays"));
    }

    [Fact]
    public async Task Sync_InsertsThenUpdatesAndDeletesOnlyTheAppsEvents()
    {
        var provider = await ReadyProvider("Work");
        using var outlook = new OutlookCalendar(
            OutlookCalendar.Single("DENTIST", "Dentist", Today.AddDays(1).AddHours(9), location: "Main Street 1", created: Today.AddDays(-3)),
            OutlookCalendar.Single("PLANNING", "Planning", Today.AddDays(2).AddHours(14)));

        // Options() passes no ids, so removal is not limited to particular appointments.
        Assert.Equal(SyncResult.Success, await provider.SyncEventsAsync(outlook.Items().Cast<object>().ToList(), Today.AddDays(-7), Today.AddDays(22).AddSeconds(-1), Options()));

        var inserted = await StoredEvents("Work");
        Assert.Equal(2, inserted.Count);
        Assert.All(inserted, e => Assert.Equal("Busy", e.Summary));
        // A location that comes back either null or empty counts as excluded.
        Assert.All(inserted, e => Assert.True(string.IsNullOrEmpty(e.Location)));
        // Every inserted event carries the app's marker in its description, which later passes use
        // to find their own events.
        Assert.All(inserted, e => Assert.True(CalendarHelpers.IsAppCreatedEvent(e.Description)));

        // A foreign event, then Outlook moves the dentist by an hour and drops the planning meeting.
        var foreign = new iCloud.Dav.Calendar.DataTypes.Event { Summary = "Birthday", Start = inserted[0].Start, End = inserted[0].End };
        await MainForm.Field<CalendarService>(provider, "_calendarService").Events
            .Insert(foreign, MainForm.Field<iCloud.Dav.Calendar.DataTypes.CalendarListEntry>(provider, "_calendarListEntry").Id).ExecuteAsync();
        outlook.Write(OutlookCalendar.Single("DENTIST", "Dentist", Today.AddDays(1).AddHours(10), location: "Main Street 1", created: Today.AddDays(-3)));

        Assert.Equal(SyncResult.Success, await provider.SyncEventsAsync(outlook.Items().Cast<object>().ToList(), Today.AddDays(-7), Today.AddDays(22).AddSeconds(-1), Options()));

        var synced = await StoredEvents("Work");
        Assert.Equal(new[] { "Birthday", "Busy" }, synced.Select(e => e.Summary).OrderBy(s => s));
        // The one "Busy" event left is the dentist, moved to 10:00; the planning event was
        // removed.
        Assert.Equal(Today.AddDays(1).AddHours(10), synced.Single(e => e.Summary == "Busy").Start.Value);

        Assert.Equal(SyncResult.Success, await provider.ClearAllEventsAsync());
        Assert.Equal(new[] { "Birthday" }, (await StoredEvents("Work")).Select(e => e.Summary));
    }

    [Fact]
    public async Task CancelledMeetingsAreNotSent_AndTheTraysClearRemovesTheAppsEvents()
    {
        var provider = await ReadyProvider("Team");
        using var outlook = new OutlookCalendar(
            OutlookCalendar.Single("STANDUP", "Standup", Today.AddDays(1).AddHours(9)),
            OutlookCalendar.Single("CANCELED", "Canceled: Team meeting", Today.AddDays(2).AddHours(14)));

        // No ignore patterns (the default) and the titles kept: the cancelled meeting is still left out.
        Assert.Equal(SyncResult.Success, await provider.SyncEventsAsync(outlook.Items().Cast<object>().ToList(), Today.AddDays(-7), Today.AddDays(22).AddSeconds(-1), new CalendarSyncOptions()));
        var synced = await StoredEvents("Team");
        // Only the standup arrives; the meeting titled "Canceled: ..." is left out.
        Assert.Equal("Standup", Assert.Single(synced).Summary);

        var foreign = new iCloud.Dav.Calendar.DataTypes.Event { Summary = "Birthday", Start = synced[0].Start, End = synced[0].End };
        await MainForm.Field<CalendarService>(provider, "_calendarService").Events
            .Insert(foreign, MainForm.Field<iCloud.Dav.Calendar.DataTypes.CalendarListEntry>(provider, "_calendarListEntry").Id).ExecuteAsync();
        // The tray's "Delete synchronized events" sets this flag; the scheduler's pass then clears.
        Program.ClearTargetCalendarEventsAndExitRequested = true;
        try
        {
            Assert.Equal(SyncResult.Success, await provider.ClearAllEventsAsync());
        }
        finally
        {
            Program.ClearTargetCalendarEventsAndExitRequested = false;
        }
        // The foreign Birthday event survives the clear.
        Assert.Equal(new[] { "Birthday" }, (await StoredEvents("Team")).Select(e => e.Summary));
    }
}
