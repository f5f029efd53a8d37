/*
 * Drives a main form created for each test by calling its private handlers by name, then checks
 * the fields and controls they changed instead of simulating clicks. Handlers that update the UI
 * later, or that show a message box, are followed by PumpUntil, which waits up to a timeout for a
 * condition. AnswerNextMessageBox sets the reply to the next message box and returns a check of
 * whether that box was answered. Several tests set static state on Program, such as settings, the
 * last input time and the interactivity flag, before calling into the form.
 */
using System.ComponentModel;
using System.Reflection;
using System.Windows.Forms;
using OutlookCalendarSync.Resources;
using Xunit;

namespace OutlookCalendarSync.Tests;

/// <summary>Jobs of the settings window, the tray menu, the console and the sync monitor, through the forms' own handlers.</summary>
public class SettingsAndTrayTests
{
    [Fact]
    public void TrayPause_TakesTheHoursFromTheItemAndContinueEndsIt()
    {
        using var main = MainForm.Create();
        // The item is never shown, only its text is passed, and the range check below expects the
        // handler to take the two-hour count from that text.
        var pauseItem = new ToolStripMenuItem(UserInterfaceStrings.PauseSyncFor2Hours);

        MainForm.Call(main, "OnTrayMenuPauseSyncClick", pauseItem, EventArgs.Empty);

        var pausedUntil = MainForm.Field<DateTime>(main, "_pauseSyncUntil");
        // DateTime.Now is read after the handler ran, so the window is one minute wide: a pause
        // set at 10:00:00 for two hours must read between 11:59 and 12:00 here.
        Assert.InRange(pausedUntil, DateTime.Now.AddHours(2).AddMinutes(-1), DateTime.Now.AddHours(2));
        // The status text changes after the handler returns, so the test waits up to ten seconds
        // for it to begin with the paused text.
        Assert.True(MainForm.PumpUntil(() => MainForm.Field<TextBox>(main, "_txtStatusText").Text.StartsWith(UserInterfaceStrings.SyncPausedUntil), TimeSpan.FromSeconds(10)));

        MainForm.Call(main, "OnTrayMenuEndPauseClick", main, EventArgs.Empty);
        // Ending the pause resets the field to DateTime.MinValue rather than to the current time.
        Assert.Equal(DateTime.MinValue, MainForm.Field<DateTime>(main, "_pauseSyncUntil"));
    }

    [Fact]
    public void Save_IsBlockedByAnInvalidIgnorePatternAndWritesTheSettingsOtherwise()
    {
        using var main = MainForm.Create();
        // Deleting the file first lets the check after the blocked save tell that nothing was
        // written.
        File.Delete(Program.SyncSettingsFilePath);
        var subjects = MainForm.Field<TextBox>(main, "_txtSubjectIgnore");
        var errors = MainForm.Field<ErrorProvider>(main, "_errorProvider");
        var interval = MainForm.Field<NumericUpDown>(main, "_numSyncInterval");
        var provider = MainForm.Field<ComboBox>(main, "_cboCalendarProvider");
        MainForm.Set(main, "_syncSchedulerRunning", true);

        // One valid line and one unterminated group, so a single bad line among good ones must set
        // the error.
        subjects.Text = "^Private" + Environment.NewLine + "([";
        MainForm.Call(main, "OnTxtSubjectIgnoreValidating", subjects, new CancelEventArgs());
        Assert.Equal(UserInterfaceStrings.InvalidRegularExpressionPatternErrorProvider, errors.GetError(subjects));
        // The validation error is still set, so this save must write nothing.
        MainForm.Call(main, "OnButtonSaveClick", main, EventArgs.Empty);
        Assert.False(File.Exists(Program.SyncSettingsFilePath));

        subjects.Text = "^Private";
        interval.Value = 30;
        // The Google entry is found by its provider type rather than by index, so the order of the
        // items does not matter.
        provider.SelectedItem = provider.Items.OfType<CalendarProviderTypeInfo>().Single(p => p.Type == CalendarProviderType.Google);
        MainForm.Call(main, "OnTxtSubjectIgnoreValidating", subjects, new CancelEventArgs());
        MainForm.Call(main, "OnButtonSaveClick", main, EventArgs.Empty);
        Assert.True(MainForm.PumpUntil(() => File.Exists(Program.SyncSettingsFilePath), TimeSpan.FromSeconds(10)));
        var saved = File.ReadAllText(Program.SyncSettingsFilePath);
        // These checks match raw JSON text, so they depend on a space after each colon and on the
        // enum being written as its name.
        Assert.Contains("\"SyncIntervalInMinutes\": 30", saved);
        Assert.Contains("^Private", saved);
        Assert.Contains("\"ProviderType\": \"Google\"", saved);
        // Saving with another provider type also replaces the form's provider instance.
        Assert.IsType<GoogleCalendarProvider>(MainForm.Field<ICalendarProvider>(main, "_calendarProvider"));
    }

    [Fact]
    public void DayQuickLinks_SetTheDaysAndWarnAboutLongPeriods_ResetRestoresTheSavedSettings()
    {
        using var main = MainForm.Create();
        var futureDays = MainForm.Field<NumericUpDown>(main, "_numFutureDays");

        // The link itself is the sender and the event arguments are null, so the handler must take
        // the day count from which link was clicked.
        MainForm.Call(main, "OnLnkNumDaysLinkClicked", MainForm.Field<LinkLabel>(main, "_lnkNumFutureDaysOneWeek"), null!);
        Assert.Equal(7, futureDays.Value);
        // A week is short enough that no long-period warning is flagged.
        Assert.False(MainForm.Field<bool>(main, "_syncLongPeriodWarningShown"));

        // The reply is set before the click because the year link raises a warning box, and warned
        // is polled later until that box has been answered.
        var warned = MainForm.AnswerNextMessageBox(DialogResult.OK);
        MainForm.Call(main, "OnLnkNumDaysLinkClicked", MainForm.Field<LinkLabel>(main, "_lnkNumFutureDaysOneYear"), null!);
        // The year link writes 365 into the form's working copy of the settings, not only into the
        // numeric control.
        Assert.Equal(365, MainForm.Field<CalendarSyncSettings>(main, "_calendarSyncSettings").FutureDaysToSync);
        Assert.True(MainForm.PumpUntil(warned, TimeSpan.FromSeconds(10)));

        MainForm.Call(main, "OnButtonResetClick", main, EventArgs.Empty);
        // Reset copies from Program.CalendarSyncSettings, so the control matches the saved value
        // again.
        Assert.Equal(Program.CalendarSyncSettings.FutureDaysToSync, futureDays.Value);
    }

    [Fact]
    public void ReplaceAllTitles_IsTurnedOffOnlyWhenTheDisclaimerIsConfirmed()
    {
        using var main = MainForm.Create();
        // The thread's synchronization context is cleared before the checkbox is toggled, so
        // awaits in the handler do not resume through it.
        SynchronizationContext.SetSynchronizationContext(null);
        var replaceAll = MainForm.Field<CheckBox>(main, "_cbReplaceAllTitles");
        // The list is read once, so the checks below need the handler to change this same instance
        // rather than replace it.
        var patterns = MainForm.Field<CalendarSyncSettings>(main, "_calendarSyncSettings").TransformationPatterns;
        // The form starts with the option on, so unchecking it is what raises the disclaimer.
        Assert.True(replaceAll.Checked);

        // No comes first: the box is checked again and the pattern kept, so the Yes pass starts
        // from the same state.
        foreach (var answer in new[] { DialogResult.No, DialogResult.Yes })
        {
            var answered = MainForm.AnswerNextMessageBox(answer);
            replaceAll.Checked = false;
            // The test waits both for the answer and for the checkbox to be enabled again before
            // reading its state.
            Assert.True(MainForm.PumpUntil(() => answered() && replaceAll.Enabled, TimeSpan.FromSeconds(10)));
            Assert.Equal(answer == DialogResult.No, replaceAll.Checked);
            // The replace-all pattern stays in the list exactly when the answer was No.
            Assert.Equal(answer == DialogResult.No, patterns.Any(p => p.Search == Program.ReplaceAllPatternSearch));
        }
    }

    [Fact]
    public void WaitUntilNextSync_WaitsOneIntervalInAnAllDayWindowAndEndsOnSyncNow()
    {
        using var main = MainForm.Create();
        var status = MainForm.Field<TextBox>(main, "_txtStatusText");
        var nextSyncShown = string.Empty;
        // A WinForms timer ticks through the message loop, so it can fire during the blocking call
        // below only if that wait keeps pumping messages.
        var syncNow = new System.Windows.Forms.Timer { Interval = 1000 };
        syncNow.Tick += (_, _) =>
        {
            // Disposing the timer in its first tick makes it fire once.
            syncNow.Dispose();
            // The status is captured before Sync Now is clicked, while it still shows the next
            // sync time.
            nextSyncShown = status.Text;
            MainForm.Call(main, "OnTrayMenuSyncNowClick", main, EventArgs.Empty);
        };
        syncNow.Start();
        var started = DateTime.Now;

        // Blocks until the wait ends, and the one-shot Sync Now after about a second is what ends
        // it.
        MainForm.Call(main, "WaitUntilNextSync");

        // At least one second shows the wait did not return before the timer fired, and under
        // thirty shows Sync Now cut it short rather than the full interval running.
        Assert.InRange(DateTime.Now - started, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(30));
        // The time is parsed from the text after the next-sync prefix, in the current culture's
        // format.
        var nextSync = DateTime.Parse(nextSyncShown.Substring(UserInterfaceStrings.NextSyncAtStatusText.Length));
        // One 15-minute interval after the start: started at 10:00:00, the shown time must fall
        // between 10:14 and 10:15.
        Assert.InRange(nextSync, started.AddMinutes(14), started.AddMinutes(15));
    }

    [Fact]
    public void ConsoleWindow_ShowsWrittenLinesAndPassesKeyPressesOn()
    {
        // The console window is built directly, not through the main form.
        using var console = new ConsoleWindow();
        var output = MainForm.Field<RichTextBox>(console, "_outputBox");
        var pressed = '\0';
        console.UserHasPressedKey += (_, e) => pressed = e.KeyChar;
        // Redirection is set up before writing, and the finally block restores the original
        // console so later output is not captured.
        console.InitializeConsoleRedirection();
        try
        {
            console.ShowUI = true;
            // The line goes to Console, which the redirection routes into the output box after a
            // delay, hence the wait.
            Console.WriteLine("info: Starting sync...");
            Assert.True(MainForm.PumpUntil(() => output.Text.Contains("info: Starting sync..."), TimeSpan.FromSeconds(10)));

            // A key-down in the output box is raised as UserHasPressedKey with the key's
            // character, so Keys.S gives 'S'.
            MainForm.Call(console, "OnOutputBox_KeyDown", output, new KeyEventArgs(Keys.S));
            Assert.Equal('S', pressed);

            // The user's close hides the window; an application exit is not held up.
            var closing = new FormClosingEventArgs(CloseReason.UserClosing, false);
            // This handler takes only the event arguments, unlike the main form's handler, which
            // also takes a sender.
            MainForm.Call(console, "OnFormClosing", closing);
            Assert.True(closing.Cancel);
            Assert.False(console.Visible);
            closing = new FormClosingEventArgs(CloseReason.ApplicationExitCall, false);
            MainForm.Call(console, "OnFormClosing", closing);
            Assert.False(closing.Cancel);
        }
        finally
        {
            console.RestoreOriginalConsole();
        }
    }

    [Fact]
    public void UserInput_IsNoLongerRecentAfterFiveSecondsAlsoAcrossMidnight()
    {
        using var main = MainForm.Create();
        MainForm.Set(main, "_syncSchedulerRunning", true);

        // The last input a minute later in the day than now: yesterday, almost a day ago.
        Program.LastInputEventTimeStampMsecs = ((int)DateTime.UtcNow.TimeOfDay.TotalMilliseconds + 60000) % 86400000;
        Program.IsUserInteractivityDetected = true;

        // The running form must clear the flag within 8 seconds, which it does only if a time
        // later in the day is read as yesterday rather than as input still to come.
        Assert.True(SpinWait.SpinUntil(() => !Program.IsUserInteractivityDetected, 8000));
    }

    [Fact]
    public void SyncMonitor_RestartsAnOverdueOrHangingSyncButNotWhilePaused()
    {
        using var main = MainForm.Create();
        // A window that is always open and did not just begin (its first 5 minutes are not checked).
        Program.CalendarSyncSettings.SyncStartTime = Program.CalendarSyncSettings.SyncEndTime = TimeOnly.FromDateTime(DateTime.Now.AddHours(-1));
        MainForm.Set(main, "_syncSchedulerRunning", true);
        // Both flags are set by hand because no scheduler is started in this test.
        MainForm.Set(main, "_syncMonitoringEnabled", true);

        // Interval 15 minutes plus 5 minutes tolerance: a full sync 30 minutes ago is overdue.
        MainForm.Set(main, "_lastSuccessfulFullSyncTime", DateTime.Now.AddMinutes(-30));
        // The handler is called directly with null sender and arguments instead of waiting for the
        // timer.
        MainForm.Call(main, "OnSyncMonitorTimerElapsed", null!, null!);
        Assert.Equal(1, MainForm.Field<int>(main, "_syncRestartAttempts"));
        // An overdue restart also requests a full sync on the next run.
        Assert.True(MainForm.Field<bool>(main, "_fullSyncRequiredAfterCalendarEventRemoval"));

        // Not overdue, but an attempt started after it has been running for 16 minutes.
        MainForm.Set(main, "_lastSuccessfulFullSyncTime", DateTime.Now.AddMinutes(-19));
        MainForm.Set(main, "_lastSyncAttemptTime", DateTime.Now.AddMinutes(-16));
        MainForm.Call(main, "OnSyncMonitorTimerElapsed", null!, null!);
        Assert.Equal(2, MainForm.Field<int>(main, "_syncRestartAttempts"));

        // With a pause in effect the counter goes back to 0 instead of counting another restart.
        MainForm.Set(main, "_pauseSyncUntil", DateTime.Now.AddHours(1));
        MainForm.Call(main, "OnSyncMonitorTimerElapsed", null!, null!);
        Assert.Equal(0, MainForm.Field<int>(main, "_syncRestartAttempts"));

        // The Application.Exit of a restart is not held up by the settings window (signed in, so its close would only hide it).
        Program.CalendarSyncSettings.ICloud.Username = "alice";
        Program.CalendarSyncSettings.ICloud.PasswordHash = "hash";
        MainForm.Set(main, "_calendarProviderLoginSuccessful", true);
        MainForm.Set(main, "_stillRunningInfoNeeded", false);
        var closing = new FormClosingEventArgs(CloseReason.ApplicationExitCall, false);
        // The explicit (object, FormClosingEventArgs) signature picks Main's event handler over
        // the Form override, which takes only the arguments.
        typeof(Main).GetMethod("OnFormClosing", BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { typeof(object), typeof(FormClosingEventArgs) }, null)!.Invoke(main, new object[] { main, closing });
        // The exit call must pass through uncancelled.
        Assert.False(closing.Cancel);
    }
}
