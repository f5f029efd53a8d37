/*
 * Checks that the program registers itself for auto-start as a scheduled task and removes it
 * again. The task is read back through the Schedule.Service COM interface to see its path,
 * arguments and trigger. One test works in-process, with an environment variable naming a tasks
 * file in ProgramState's folder. The other starts the app in a temporary home whose settings ask
 * for registration, then waits for the tasks file to name the executable.
 */
using Xunit;

namespace OutlookCalendarSync.Tests;

/// <summary>Auto-start through the Task Scheduler (its stand-in keeps the tasks in a file).</summary>
public class TaskSchedulerTests
{
    /// <summary>
    /// Late-bound through dynamic and connected to the local machine with no credentials, it
    /// returns the root task folder.
    /// </summary>
    private static dynamic Scheduler()
    {
        dynamic scheduler = Microsoft.VisualBasic.Interaction.CreateObject("Schedule.Service");
        scheduler.Connect(null, null, null, null);
        return scheduler.GetFolder(@"\");
    }

    [Fact]
    public void RegisterTask_SchedulesTheProgramEvery15MinutesUntilUnregistered()
    {
        ProgramState.Init();
        // The variable points the scheduler at a tasks file in the program folder and is cleared
        // again at the end of the test.
        Environment.SetEnvironmentVariable("TASKSCHEDULER_STANDIN_FILE", Path.Combine(ProgramState.Folder, "tasks.json"));
        var enabled = false;

        // Registering with showConsole true is what puts /showConsole, with a trailing space, into
        // the action's arguments.
        Assert.True(TaskSchedulerHelpers.RegisterTask(showConsole: true));

        Assert.True(TaskSchedulerHelpers.IsRegisteredAsTask(ref enabled));
        Assert.True(enabled);
        dynamic definition = Scheduler().GetTask("OutlookCalendarSync").Definition;
        Assert.Equal(Program.GetExecutableFilepath(), (string)definition.Actions.Items[0].Path);
        Assert.Equal("/showConsole ", (string)definition.Actions.Items[0].Arguments);
        // PT15M is the ISO 8601 duration for 15 minutes, used as the trigger's repetition
        // interval.
        Assert.Equal("PT15M", (string)definition.Triggers.Items[0].Repetition.Interval);

        Assert.True(TaskSchedulerHelpers.UnregisterTask());
        Assert.False(TaskSchedulerHelpers.IsRegisteredAsTask(ref enabled));
        Environment.SetEnvironmentVariable("TASKSCHEDULER_STANDIN_FILE", null);
    }

    [Fact]
    public void Start_WithTheAutoStartSettingOn_RegistersTheTask()
    {
        var home = Path.Combine(Path.GetTempPath(), "ocs-home-" + Guid.NewGuid().ToString("N"));
        var settingsFile = Path.Combine(home, ".local", "share", "OutlookCalendarSync", "SyncSettings.json");
        Directory.CreateDirectory(Path.GetDirectoryName(settingsFile)!);
        File.WriteAllText(settingsFile, "{ \"CalendarSync\": { \"RegisterAsTask\": true } }");
        var tasks = Path.Combine(home, "tasks.json");

        // The app runs in its own home folder until the tasks file exists and names the
        // executable.
        AppStartTests.RunApp(home, () => File.Exists(tasks) && File.ReadAllText(tasks).Contains("OutlookCalendarSync.exe"));

        Assert.Contains("\"Interval\": \"PT15M\"", File.ReadAllText(tasks));
        Directory.Delete(home, true);
    }
}
