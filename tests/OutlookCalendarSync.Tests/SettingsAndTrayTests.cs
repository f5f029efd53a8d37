using System.ComponentModel;
using System.Windows.Forms;
using OutlookCalendarSync.Resources;
using Xunit;

namespace OutlookCalendarSync.Tests;

/// <summary>Jobs of the settings window and the tray menu, through the form's own handlers.</summary>
public class SettingsAndTrayTests
{
    [Fact]
    public void TrayPause_TakesTheHoursFromTheItemAndContinueEndsIt()
    {
        using var main = MainForm.Create();
        var pauseItem = new ToolStripMenuItem(UserInterfaceStrings.PauseSyncFor2Hours);

        MainForm.Call(main, "OnTrayMenuPauseSyncClick", pauseItem, EventArgs.Empty);

        var pausedUntil = MainForm.Field<DateTime>(main, "_pauseSyncUntil");
        Assert.InRange(pausedUntil, DateTime.Now.AddHours(2).AddMinutes(-1), DateTime.Now.AddHours(2));
        Assert.True(MainForm.PumpUntil(() => MainForm.Field<TextBox>(main, "_txtStatusText").Text.StartsWith(UserInterfaceStrings.SyncPausedUntil), TimeSpan.FromSeconds(10)));

        MainForm.Call(main, "OnTrayMenuEndPauseClick", main, EventArgs.Empty);
        Assert.Equal(DateTime.MinValue, MainForm.Field<DateTime>(main, "_pauseSyncUntil"));
    }

    [Fact]
    public void Save_IsBlockedByAnInvalidIgnorePatternAndWritesTheSettingsOtherwise()
    {
        using var main = MainForm.Create();
        File.Delete(Program.SyncSettingsFilePath);
        var subjects = MainForm.Field<TextBox>(main, "_txtSubjectIgnore");
        var errors = MainForm.Field<ErrorProvider>(main, "_errorProvider");
        var interval = MainForm.Field<NumericUpDown>(main, "_numSyncInterval");

        subjects.Text = "^Private" + Environment.NewLine + "([";
        MainForm.Call(main, "OnTxtSubjectIgnoreValidating", subjects, new CancelEventArgs());
        Assert.Equal(UserInterfaceStrings.InvalidRegularExpressionPatternErrorProvider, errors.GetError(subjects));
        MainForm.Call(main, "OnButtonSaveClick", main, EventArgs.Empty);
        Assert.False(File.Exists(Program.SyncSettingsFilePath));

        subjects.Text = "^Private";
        interval.Value = 30;
        MainForm.Call(main, "OnTxtSubjectIgnoreValidating", subjects, new CancelEventArgs());
        MainForm.Call(main, "OnButtonSaveClick", main, EventArgs.Empty);
        Assert.True(MainForm.PumpUntil(() => File.Exists(Program.SyncSettingsFilePath), TimeSpan.FromSeconds(10)));
        var saved = File.ReadAllText(Program.SyncSettingsFilePath);
        Assert.Contains("\"SyncIntervalInMinutes\": 30", saved);
        Assert.Contains("^Private", saved);
    }
}
