using System.Diagnostics;
using Xunit;

namespace OutlookCalendarSync.Tests;

public class AppStartTests
{
    /// <summary>Runs the program the way a user does (mono, under the test run's X display) with its own home folder.</summary>
    internal static (int ExitCode, string Errors) RunApp(string home, params string[] arguments) => RunApp(home, null, arguments);

    /// <summary>As above; with a condition, the program is stopped once the condition holds.</summary>
    internal static (int ExitCode, string Errors) RunApp(string home, Func<bool>? stopWhen, params string[] arguments)
    {
        var info = new ProcessStartInfo("mono", $"\"{Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "OutlookCalendarSync.exe")}\" {string.Join(" ", arguments)}")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        info.EnvironmentVariables["HOME"] = home;
        info.EnvironmentVariables.Remove("XDG_DATA_HOME");
        info.EnvironmentVariables.Remove("XDG_CONFIG_HOME");
        info.EnvironmentVariables["MONO_IOMAP"] = "all";
        info.EnvironmentVariables["TASKSCHEDULER_STANDIN_FILE"] = Path.Combine(home, "tasks.json");
        using var process = Process.Start(info)!;
        process.StandardOutput.ReadToEndAsync();
        var errors = process.StandardError.ReadToEndAsync();
        if (stopWhen != null && SpinWait.SpinUntil(stopWhen, 60000))
        {
            process.Kill();
            process.WaitForExit();
            return (0, string.Empty);
        }
        if (!process.WaitForExit(60000))
        {
            process.Kill();
            throw new TimeoutException("The program did not exit.");
        }
        return (process.ExitCode, errors.Result);
    }

    [Fact]
    public void ResetConfig_DeletesTheSettingsFileAndExits()
    {
        var home = Path.Combine(Path.GetTempPath(), "ocs-home-" + Guid.NewGuid().ToString("N"));
        var settingsFile = Path.Combine(home, ".local", "share", "OutlookCalendarSync", "SyncSettings.json");
        Directory.CreateDirectory(Path.GetDirectoryName(settingsFile)!);
        File.WriteAllText(settingsFile, "{ \"CalendarSync\": { \"CalendarName\": \"Work\" } }");

        var (exitCode, errors) = RunApp(home, "/resetConfig");

        Assert.True(exitCode == 0, errors);
        Assert.False(File.Exists(settingsFile));
        Directory.Delete(home, true);
    }
}
