/*
 * Tests the licence gate from several sides: SyncWorker refusing a pass, ValidateLicenseToken's
 * rules for type, expiry and device, LicenseFileImporter rejecting bad files, LocalLicenseStore
 * keeping its state on disk, and PaymentForm recording a completed checkout. Each test first
 * installs Program's static state through ProgramState.Init. Private members of Main and
 * PaymentForm are reached through MainForm's reflection helpers. Async work is awaited with
 * PumpUntil, which keeps the WinForms message loop running. The class fixture starts one Radicale
 * server for the whole class, which gives the SyncWorker test a real target calendar.
 */
using System.Security.Cryptography;
using System.Windows.Forms;
using OutlookCalendarSync.Licensing;
using OutlookCalendarSync.Resources;
using TorteTix.VendorCommon;
using Xunit;

namespace OutlookCalendarSync.Tests;

/// <summary>
/// The licence check stays in force: the licensing service cannot be reached from here, and keys
/// made in this process never pass the program's built-in key.
/// </summary>
public class LicensingTests : IClassFixture<RadicaleServer>
{
    /// <summary>
    /// Builds the claims for a signed licence token. sub carries the device ID that
    /// ValidateLicenseToken compares with the device it is given, so a token made for another
    /// device is refused.
    /// </summary>
    private static Dictionary<string, object> LicenseClaims(string licenseType, string device) => new()
    {
        ["typ"] = "license", ["version"] = "1", ["productName"] = Program.ProductName, ["productVersion"] = "1.0.0",
        ["licenseType"] = licenseType, ["subType"] = "device", ["sub"] = device,
    };

    /// <summary>
    /// The first refused pass is asked to clean. If the gate let it through, the event synced
    /// beforehand would be removed and the single-event assertion would fail.
    /// </summary>
    [Fact]
    public void SyncWorker_StopsAtTheLicenceCheckWhenItIsRefusedAndWhenItIsNoLongerTried_EvenForClean()
    {
        // Init returns the settings object it installs as Program.CalendarSyncSettings, so the
        // iCloud credentials set below land in the program's live settings.
        var settings = ProgramState.Init(new CalendarSyncSettings { CalendarName = "Gate" });
        settings.ICloud.Username = RadicaleServer.User;
        settings.ICloud.PasswordHash = PasswordHelpers.EncryptString(RadicaleServer.Password);
        Program.LocalLicenseStore = new LocalLicenseStore(ProgramState.Logger);
        using var main = new Main();
        // Mono's WinForms context posts to the thread that first made one, which need not be this
        // test's thread; without a context the provider's continuations run on the thread pool.
        SynchronizationContext.SetSynchronizationContext(null);
        MainForm.Set(main, "_syncSchedulerRunning", true);
        // The private InitializeCalendarProvider builds _calendarProvider for iCloud. The next
        // lines use that provider directly to prepare the target calendar before SyncWorker runs.
        MainForm.Call(main, "InitializeCalendarProvider", (CalendarProviderType?)CalendarProviderType.Apple_iCloud);
        var created = MainForm.Field<ICalendarProvider>(main, "_calendarProvider").CreateCalendarAsync("Gate");
        // PumpUntil runs the message loop for at most 30 seconds. On a timeout the first operand
        // is false, so .Result is never read on an unfinished task.
        Assert.True(MainForm.PumpUntil(() => created.IsCompleted, TimeSpan.FromSeconds(30)) && created.Result);
        // An event synced earlier, which /clean would remove from the target calendar on the first pass.
        using var outlook = new OutlookCalendar(OutlookCalendar.Single("KEPT", "Kept", DateTime.Today.AddDays(1).AddHours(9)));
        // Syncs one appointment, tomorrow at 09:00, straight through the provider, so the target
        // calendar holds exactly one event before the gated passes.
        var synced = MainForm.Field<ICalendarProvider>(main, "_calendarProvider").SyncEventsAsync(
            outlook.Items().Cast<object>().ToList(), DateTime.Today, DateTime.Today.AddDays(7), new CalendarSyncOptions());
        Assert.True(MainForm.PumpUntil(() => synced.IsCompleted, TimeSpan.FromSeconds(30)) && synced.Result == SyncResult.Success);
        Program.RemovePreviouslySynchedEventsUponStart = true;
        var status = MainForm.Field<TextBox>(main, "_txtStatusText");
        // The static counter of online checks is private, so it is read and written through
        // reflection.
        var counter = typeof(Program).GetField("_checkLicenseRequestCounter", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)!;

        // As SyncScheduler does before each pass (switching the provider had asked the old pass to stop).
        MainForm.Set(main, "_cancelSyncRequested", false);
        // The licensing service cannot be reached from here, so the check ends in Error,
        // SyncWorker returns false and the status box shows the failure text.
        Assert.False((bool)MainForm.Call(main, "SyncWorker", false)!);
        Assert.Equal(LicenseCheckResult.Error, MainForm.Field<LicenseInfo>(main, "_licenseInfo").Status);
        Assert.Equal(UserInterfaceStrings.ErrorLicenseCheckFailed, status.Text);
        // The flag is static, so it is cleared before the next pass and before later tests.
        Program.RemovePreviouslySynchedEventsUponStart = false;
        // Exactly one stored event means the refused pass removed nothing.
        Assert.Single(ICloudSyncTests.StoredEvents("Gate").Result);

        // After ten refused online checks the program stops asking: "not checked" must not open the gate.
        counter.SetValue(null, 10);
        // With the counter at 10 no check is attempted and the status stays None, yet SyncWorker
        // must still return false with the same text.
        Assert.False((bool)MainForm.Call(main, "SyncWorker", false)!);
        Assert.Equal(LicenseCheckResult.None, MainForm.Field<LicenseInfo>(main, "_licenseInfo").Status);
        Assert.Equal(UserInterfaceStrings.ErrorLicenseCheckFailed, status.Text);
        // Resets the counter so later tests in this process start with a program that still asks
        // online.
        counter.SetValue(null, 0);
    }

    /// <summary>
    /// Every token is signed with a key made here and checked against that key's public PEM.
    /// </summary>
    [Fact]
    public void ValidateLicenseToken_AppliesTypeExpiryAndDeviceRules()
    {
        ProgramState.Init();
        using var key = RSA.Create(2048);
        var pem = VendorCommonTests.PublicPem(key);
        var device = DeviceIdGenerator.GenerateDeviceId();

        Assert.True(Program.ValidateLicenseToken(VendorCommonTests.Token(key, LicenseClaims("Lifetime_UpTo5Devices", device)), pem, device, out var paid));
        Assert.Equal(LicenseCheckResult.Paid, paid!.Status);
        Assert.True(Program.ValidateLicenseToken(VendorCommonTests.Token(key, LicenseClaims("Trial", device)), pem, device, out var trial));
        Assert.Equal(LicenseCheckResult.Trial, trial!.Status);
        // A correctly signed but expired trial still returns true, and the expiry shows only in
        // Status, which becomes Expired.
        Assert.True(Program.ValidateLicenseToken(VendorCommonTests.Token(key, LicenseClaims("Trial", device), expires: DateTime.UtcNow.AddDays(-1)), pem, device, out var expired));
        Assert.Equal(LicenseCheckResult.Expired, expired!.Status);
        // Returns false because sub names another device; the next case returns false because Free
        // is not accepted as a licence type.
        Assert.False(Program.ValidateLicenseToken(VendorCommonTests.Token(key, LicenseClaims("Lifetime_UpTo5Devices", "another-device")), pem, device, out _));
        Assert.False(Program.ValidateLicenseToken(VendorCommonTests.Token(key, LicenseClaims("Free", device)), pem, device, out _));
    }

    [Fact]
    public void LicenseFileImporter_RejectsMalformedFilesAndForeignSignatures()
    {
        ProgramState.Init();
        var file = Path.Combine(ProgramState.Folder, "license.ocslicense");
        // Each call deletes the file and then writes it unless content is null, so null checks the
        // missing-file case; File.Delete does not throw on a missing file.
        LicenseFileImportStatus Import(string? content)
        {
            File.Delete(file);
            if (content != null)
                File.WriteAllText(file, content);
            return LicenseFileImporter.Import(file, ProgramState.Logger).Status;
        }
        using var foreignKey = RSA.Create(2048);

        Assert.Equal(LicenseFileImportStatus.InvalidFormat, Import(null));
        Assert.Equal(LicenseFileImportStatus.InvalidFormat, Import(""));
        // 64 * 1024 + 1 gives 65537 characters, one past 64 KiB, and the status is InvalidFormat
        // rather than InvalidSignature.
        Assert.Equal(LicenseFileImportStatus.InvalidFormat, Import(new string('a', 64 * 1024 + 1)));
        // Two dot-separated parts instead of a token's three is a format error.
        Assert.Equal(LicenseFileImportStatus.InvalidFormat, Import("header.payload"));
        // A well-formed token with the license-file claims, signed by a key made here, fails only
        // on its signature.
        Assert.Equal(LicenseFileImportStatus.InvalidSignature, Import(VendorCommonTests.Token(foreignKey, new Dictionary<string, object> { ["typ"] = "license-file", ["version"] = "1" })));
    }

    [Fact]
    public void LocalLicenseStore_KeepsTheLicenceAndThePendingPurchaseAcrossRestarts()
    {
        ProgramState.Init();
        var store = new LocalLicenseStore(ProgramState.Logger);
        store.SetLicense("header.payload.signature", "-----BEGIN PUBLIC KEY-----", confirmed: true);
        Assert.True(store.SaveToDisk());
        // MarkPurchasePending comes after SaveToDisk, yet the reloaded store sees it, so marking
        // persists on its own.
        store.MarkPurchasePending();

        // A second instance made after saving sees the same state, so it acts as the program after
        // a restart.
        var reloaded = new LocalLicenseStore(ProgramState.Logger);
        Assert.Equal("header.payload.signature", reloaded.LicenseToken);
        Assert.True(reloaded.DeviceRegistrationConfirmed);
        Assert.NotNull(reloaded.PendingPurchaseSinceUtc);

        // ClearPendingPurchase acts only when its time is not earlier than the mark. One second
        // before the mark leaves it in place, the mark's own time clears it, and a third instance
        // confirms the clearing reached the disk.
        reloaded.ClearPendingPurchase(reloaded.PendingPurchaseSinceUtc!.Value.AddSeconds(-1));
        Assert.NotNull(reloaded.PendingPurchaseSinceUtc);
        reloaded.ClearPendingPurchase(reloaded.PendingPurchaseSinceUtc!.Value);
        Assert.Null(new LocalLicenseStore(ProgramState.Logger).PendingPurchaseSinceUtc);
    }

    [Fact]
    public void PaymentForm_MarksAPurchasePendingOnlyWhenTheCheckoutCompletes()
    {
        ProgramState.Init();
        // The assertions below look for the pending purchase in this store.
        Program.LocalLicenseStore = new LocalLicenseStore(ProgramState.Logger);
        // The form reads the region from the UI culture, as a user's system sets it.
        System.Globalization.CultureInfo.CurrentUICulture = new System.Globalization.CultureInfo("en-US");
        DialogResult Checkout(string message)
        {
            // Each checkout gets a new form, so the three messages share no form state, and using
            // disposes the form after the wait.
            using var form = new PaymentForm();
            var webView = MainForm.Field<Microsoft.Web.WebView2.WinForms.WebView2>(form, "_webView");
            // CoreWebView2 stays null until WebView2 has initialised, and only then can a handler
            // be attached or a message posted.
            MainForm.PumpUntil(() => webView.CoreWebView2 != null, TimeSpan.FromSeconds(10));
            // The checkout page subscribes the form when it opens; it cannot open here (the licensing service's key is a placeholder).
            webView.CoreWebView2.WebMessageReceived += (EventHandler<Microsoft.Web.WebView2.Core.CoreWebView2WebMessageReceivedEventArgs>)Delegate.CreateDelegate(
                typeof(EventHandler<Microsoft.Web.WebView2.Core.CoreWebView2WebMessageReceivedEventArgs>), form, "OnCoreWebView2WebMessageReceived");
            form.Show();
            webView.CoreWebView2.PostWebMessageFromPage(message);
            // Waits until the form hides or 10 seconds pass; DialogResult then holds whatever the
            // handler set.
            MainForm.PumpUntil(() => !form.Visible, TimeSpan.FromSeconds(10));
            return form.DialogResult;
        }

        // A checkout error leaves DialogResult None and records no purchase. Only
        // checkout.completed yields OK and a pending purchase.
        Assert.Equal(DialogResult.None, Checkout("{\"name\":\"checkout.error\",\"data\":{\"error\":{\"detail\":\"card declined\"}}}"));
        Assert.Null(Program.LocalLicenseStore.PendingPurchaseSinceUtc);
        Assert.Equal(DialogResult.Cancel, Checkout("{\"name\":\"checkout.canceled\"}"));
        Assert.Null(Program.LocalLicenseStore.PendingPurchaseSinceUtc);
        Assert.Equal(DialogResult.OK, Checkout("{\"name\":\"checkout.completed\"}"));
        Assert.NotNull(Program.LocalLicenseStore.PendingPurchaseSinceUtc);
    }
}
