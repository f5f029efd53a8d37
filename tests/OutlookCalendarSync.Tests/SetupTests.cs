using System.Diagnostics;
using Xunit;

namespace OutlookCalendarSync.Tests;

/// <summary>The installer run as a user runs it (mono, an X display), into a home folder of its own.</summary>
public class SetupTests
{
    private static int RunSetup(string home, string arguments)
    {
        var info = new ProcessStartInfo("mono", $"\"{Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Setup.exe")}\" {arguments}")
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            WorkingDirectory = home,
        };
        info.EnvironmentVariables["HOME"] = home;
        info.EnvironmentVariables["MONO_IOMAP"] = "all";
        using var process = Process.Start(info)!;
        process.StandardOutput.ReadToEndAsync();
        process.StandardInput.WriteLine();
        Assert.True(process.WaitForExit(120000), "Setup did not finish.");
        return process.ExitCode;
    }

    [Fact]
    public void InstallThenUninstall_KeepsOnlyTheSettingsAndTheLicence()
    {
        var home = Path.Combine(Path.GetTempPath(), "ocs-setup-" + Guid.NewGuid().ToString("N"));
        var appFolder = Path.Combine(home, ".local", "share", "OutlookCalendarSync");
        // On Windows the per-user Uninstall key always exists; in Mono's registry it is a folder.
        var uninstallKey = Path.Combine(home, ".mono", "registry", "CurrentUser", "software", "microsoft", "windows", "currentversion", "uninstall");
        Directory.CreateDirectory(uninstallKey);

        Assert.Equal(0, RunSetup(home, "/doNotRun"));

        Assert.True(File.Exists(Path.Combine(appFolder, "OutlookCalendarSync.exe")));
        Assert.True(File.Exists(Path.Combine(appFolder, "images", "logo.ico")));
        Assert.Contains("OutlookCalendarSync", File.ReadAllText(Path.Combine(appFolder, "uninstall.cmd")));
        Assert.Contains("uninstall.cmd", File.ReadAllText(Path.Combine(uninstallKey, "outlookcalendarsync", "values.xml")));

        File.WriteAllText(Path.Combine(appFolder, "SyncSettings.json"), "{}");
        File.WriteAllText(Path.Combine(appFolder, "license.dat"), "licence");
        Assert.Equal(0, RunSetup(home, "/uninstall"));

        Assert.Equal(new[] { "SyncSettings.json", "license.dat" }, Directory.GetFileSystemEntries(appFolder).Select(Path.GetFileName).OrderBy(name => name, StringComparer.Ordinal));
        Assert.False(Directory.Exists(Path.Combine(uninstallKey, "outlookcalendarsync")));

        // A program file that cannot be written (here a folder in its place) fails the install before anything is registered.
        Directory.CreateDirectory(Path.Combine(appFolder, "OutlookCalendarSync.exe"));
        Assert.Equal(1, RunSetup(home, "/doNotRun"));
        Assert.False(Directory.Exists(Path.Combine(uninstallKey, "outlookcalendarsync")));
        Directory.Delete(home, true);
    }
}
