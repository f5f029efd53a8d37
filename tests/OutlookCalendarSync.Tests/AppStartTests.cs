/*
 * Most tests start the built program as a separate mono process, each with its own temporary HOME,
 * and check what it does with the /help, /resetConfig with /readKey and /warmup switches, with an
 * application data folder that cannot be created, and with a settings file changed while it runs.
 * StartApp and AppStartInfo build that process, RunApp waits for it or stops it, and NewHome
 * prepares the home folder. PressKeyInConsoleUntilExit uses xdotool to find the program's console
 * window and press a key in it. The last test calls Program.Main in this process with /lang=de and
 * then restores the culture and environment it changed.
 */
using System.Diagnostics;
using System.Reflection;
using System.Windows.Forms;
using TorteTix.VendorCommon;
using Xunit;

namespace OutlookCalendarSync.Tests;

public class AppStartTests
{
    /// <summary>Starts the program the way a user does (mono, under the test run's X display) with its own home folder.</summary>
    internal static Process StartApp(string home, params string[] arguments)
    {
        // Both redirected streams are read in the background, with the read tasks discarded, so
        // that the child never blocks on a full output pipe while a test waits for it.
        var process = Process.Start(AppStartInfo(home, arguments))!;
        process.StandardOutput.ReadToEndAsync();
        process.StandardError.ReadToEndAsync();
        return process;
    }

    private static ProcessStartInfo AppStartInfo(string home, params string[] arguments)
    {
        // Arguments are joined with single spaces and not quoted, so an argument that contains a
        // space reaches the program as several arguments.
        var info = new ProcessStartInfo("mono", $"\"{Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "OutlookCalendarSync.exe")}\" {string.Join(" ", arguments)}")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        // Setting HOME and removing both XDG variables makes the program's data and configuration
        // fall back to folders inside this home, which is where AppDataFolder looks.
        info.EnvironmentVariables["HOME"] = home;
        info.EnvironmentVariables.Remove("XDG_DATA_HOME");
        info.EnvironmentVariables.Remove("XDG_CONFIG_HOME");
        // Lets Mono match Windows-style paths regardless of case and backslashes.
        info.EnvironmentVariables["MONO_IOMAP"] = "all";
        // Points the variable at a file inside the home, so that every run gets its own file.
        info.EnvironmentVariables["TASKSCHEDULER_STANDIN_FILE"] = Path.Combine(home, "tasks.json");
        return info;
    }

    /// <summary>Runs the program to its end, as above; with a condition, it is stopped once the condition holds.</summary>
    internal static int RunApp(string home, Func<bool>? stopWhen, params string[] arguments)
    {
        using var process = StartApp(home, arguments);
        // SpinUntil returns true only if the condition held within 60 s; the program is then
        // killed and 0 is returned whatever it would have exited with. If there is no condition,
        // or it never held, the program gets another 60 s, so the worst case is 120 s before
        // TimeoutException.
        if (stopWhen != null && SpinWait.SpinUntil(stopWhen, 60000))
        {
            process.Kill();
            process.WaitForExit();
            return 0;
        }
        if (!process.WaitForExit(60000))
        {
            process.Kill();
            throw new TimeoutException("The program did not exit.");
        }
        return process.ExitCode;
    }

    /// <summary>
    /// The tests expect this default data location because AppStartInfo removes XDG_DATA_HOME.
    /// </summary>
    private static string AppDataFolder(string home) => Path.Combine(home, ".local", "share", "OutlookCalendarSync");

    private static string SettingsFile(string home) => Path.Combine(AppDataFolder(home), "SyncSettings.json");

    /// <summary>A new home folder, with a settings file of that content if one is given.</summary>
    private static string NewHome(string? settingsJson = null)
    {
        // Without settings, the home folder itself is not created here; the tests rely on the
        // program to create its data folder.
        var home = Path.Combine(Path.GetTempPath(), "ocs-home-" + Guid.NewGuid().ToString("N"));
        if (settingsJson != null)
        {
            Directory.CreateDirectory(AppDataFolder(home));
            File.WriteAllText(SettingsFile(home), settingsJson);
        }
        return home;
    }

    private static string Xdotool(string arguments)
    {
        // The output is trimmed, so a search that finds no window gives an empty string.
        using var process = Process.Start(new ProcessStartInfo("xdotool", arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true })!;
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return output.Trim();
    }

    /// <summary>Waits for the program's console window, then presses a key in it (as a user does) until the program exits.</summary>
    private static bool PressKeyInConsoleUntilExit(Process app)
    {
        var window = string.Empty;
        // The assignment inside the lambda keeps the last search result; the name is anchored at
        // both ends, so only a window titled exactly this matches. If none appears within 60 s,
        // false is returned.
        if (!SpinWait.SpinUntil(() => (window = Xdotool("search --onlyvisible --name \"^Outlook Calendar Sync Console$\"")) != string.Empty, 60000))
        {
            return false;
        }
        for (var i = 0; i < 20 && !app.HasExited; i++)
        {
            // A search can print several window ids, one per line, and only the first gets the
            // key. There are at most 20 presses, each followed by up to 1 s of waiting.
            Xdotool($"key --window {window.Split('\n')[0]} x");
            app.WaitForExit(1000);
        }
        return app.HasExited;
    }

    [Fact]
    public void Help_ShowsTheConsoleAndWaitsForAKeyWithoutStartingTheApp()
    {
        var home = NewHome();
        using var app = StartApp(home, "/help");

        // Still running after 5 s shows that the program is waiting for a key instead of exiting.
        Assert.False(app.WaitForExit(5000));
        // Directory.GetFiles throws if the folder is missing, so this also requires that the
        // program created its data folder.
        Assert.Empty(Directory.GetFiles(AppDataFolder(home), "*ErrorLog*"));
        Assert.True(PressKeyInConsoleUntilExit(app));
        Directory.Delete(home, true);
    }

    [Fact]
    public void ResetConfig_DeletesTheSettingsFileAndWithReadKeyWaitsForAKeyBeforeExiting()
    {
        var home = NewHome("{ \"CalendarSync\": { \"CalendarName\": \"Work\" } }");
        var settingsFile = SettingsFile(home);

        using var app = StartApp(home, "/resetConfig", "/readKey");

        Assert.True(SpinWait.SpinUntil(() => !File.Exists(settingsFile), 60000));
        // The settings file is already gone at this point, so a program that is still running must
        // be waiting because of /readKey.
        Assert.False(app.WaitForExit(2000));
        Assert.True(PressKeyInConsoleUntilExit(app));
        Directory.Delete(home, true);
    }

    [Fact]
    public void Warmup_ExitsBeforeTheAppStarts()
    {
        var home = NewHome();

        Assert.Equal(0, RunApp(home, null, "/warmup"));
        Assert.Empty(Directory.GetFiles(AppDataFolder(home), "*ErrorLog*"));
        Directory.Delete(home, true);
    }

    [Fact]
    public void AppDataFolderThatCannotBeCreated_IsTheErrorReported()
    {
        var home = NewHome();
        Directory.CreateDirectory(Path.Combine(home, ".local"));
        // A plain file named share stands where a directory is needed, so creating the data folder
        // below it fails.
        File.WriteAllText(Path.Combine(home, ".local", "share"), string.Empty);

        using var app = Process.Start(AppStartInfo(home))!;
        app.StandardOutput.ReadToEndAsync();
        // The error stream is read directly here; ReadToEnd returns once the program closes that
        // stream.
        var errors = app.StandardError.ReadToEnd();

        Assert.True(app.WaitForExit(60000));
        Assert.Contains("IOException", errors);
        Directory.Delete(home, true);
    }

    [Fact]
    public void SettingsFileChangedOnDisk_IsReloadedByTheRunningApp()
    {
        var home = NewHome("{ \"CalendarSync\": { \"SyncIntervalInMinutes\": 20 } }");
        var settingsFile = SettingsFile(home);
        string ErrorLog()
        {
            // FileShare.ReadWrite lets the log be read while the running program still has it open
            // for writing.
            var file = Directory.GetFiles(AppDataFolder(home), "*ErrorLog*").FirstOrDefault();
            if (file == null)
            {
                return string.Empty;
            }
            using var reader = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
            return reader.ReadToEnd();
        }

        using var app = StartApp(home);
        try
        {
            // Any content in the error log is taken as the sign that the program has started and
            // loaded the first, valid settings.
            Assert.True(SpinWait.SpinUntil(() => ErrorLog() != string.Empty, 60000));
            Assert.DoesNotContain("Error loading settings", ErrorLog());

            // Written again until the running app has registered for changes and reloads it.
            Assert.True(SpinWait.SpinUntil(() =>
            {
                // "often" is not a number for SyncIntervalInMinutes, so a reload of this file
                // fails. Each attempt rewrites the file and then watches the log for 2 s.
                File.WriteAllText(settingsFile, "{ \"CalendarSync\": { \"SyncIntervalInMinutes\": \"often\" } }");
                return SpinWait.SpinUntil(() => ErrorLog().Contains("Error loading settings"), 2000);
            }, 60000));
        }
        finally
        {
            // Killing the program in finally makes sure it never outlives the test, even when an
            // assertion fails.
            app.Kill();
        }
        Directory.Delete(home, true);
    }

    [Fact]
    public void Lang_SetsTheUiCultureThatTheAboutBoxLinksTo()
    {
        var uiCulture = System.Globalization.CultureInfo.DefaultThreadCurrentUICulture;
        var dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        // Main runs in this process, so the data location is redirected by changing this process's
        // own environment; the previous value is saved first and restored at the end.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", ProgramState.Folder);
        try
        {
            // /warmup makes Main return before the program starts, as
            // Warmup_ExitsBeforeTheAppStarts checks for the separate process.
            Program.Main(["/lang=de", "/warmup"]);
            ((ConsoleWindow)typeof(Program).GetField("_consoleWindow", BindingFlags.Static | BindingFlags.NonPublic)!.GetValue(null)).RestoreOriginalConsole();
            ProgramState.Init();
            // No licence file: other tests leave theirs in the shared folder.
            Program.AppDataFolder = Directory.CreateDirectory(Path.Combine(ProgramState.Folder, "lang")).FullName;
            Program.LocalLicenseStore = new LocalLicenseStore(ProgramState.Logger);

            var about = AboutBox.GetInstance();
            Assert.Equal("de", Program.UICulture.Name);
            Assert.Contains("?lang=de", MainForm.Field<RichTextBox>(about, "_rtbInfos").Text);
            about.Dispose();
        }
        finally
        {
            // The culture state set by /lang=de is undone so that later tests in this process see
            // the previous culture; if no default UI culture was set, the current one is used
            // instead.
            Program.UICulture = uiCulture ?? System.Globalization.CultureInfo.CurrentUICulture;
            Program.IsUiCultureOverridden = false;
            System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = uiCulture;
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);
        }
    }
}
