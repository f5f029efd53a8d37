/*
 * Points Program's static settings, paths and logger at one temp folder per test process; each
 * test's setup calls Init first.
 */
using System.Reflection;
using Microsoft.Extensions.Logging;

namespace OutlookCalendarSync.Tests;

/// <summary>The static state Program.Main sets up before the providers and forms run.</summary>
internal static class ProgramState
{
    public static readonly string Folder = Path.Combine(Path.GetTempPath(), "ocs-program-" + Guid.NewGuid().ToString("N"));

    public static CalendarSyncSettings Init(CalendarSyncSettings? settings = null)
    {
        Directory.CreateDirectory(Folder);
        // ??= keeps the first factory, and with no providers added, log output is discarded.
        Program.TheLoggerFactory ??= LoggerFactory.Create(_ => { });
        typeof(Program).GetField("_logger", BindingFlags.Static | BindingFlags.NonPublic)!.SetValue(null, Program.TheLoggerFactory.CreateLogger<Program>());
        Program.AppDataFolder = Folder;
        Program.SyncSettingsFilePath = Path.Combine(Folder, "SyncSettings.json");
        // Returns the installed settings so callers can fill in fields afterwards.
        return Program.CalendarSyncSettings = settings ?? new CalendarSyncSettings();
    }

    public static ILogger Logger => Program.TheLoggerFactory.CreateLogger("Tests");
}
