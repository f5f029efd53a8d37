/*
 * Runs GoogleCalendarServer.exe under mono on a free port for the lifetime of a test class, and
 * points the Google provider at it through GOOGLE_CALENDAR_BASE_URI. Dispose clears that variable,
 * then kills the process.
 */
using System.Diagnostics;

namespace OutlookCalendarSync.Tests;

/// <summary>The Google Calendar stand-in server (stubs/GoogleCalendarServer) on a free port, for the tests' lifetime.</summary>
public sealed class GoogleCalendarServer : IDisposable
{
    private readonly Process _process;

    public GoogleCalendarServer()
    {
        var port = MainForm.FreePort();
        var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GoogleCalendarServer.exe");
        _process = Process.Start(new ProcessStartInfo("mono", $"\"{exe}\" {port}") { UseShellExecute = false, RedirectStandardOutput = true })!;
        // Blocks until the server prints its first line, so no request is sent before it has
        // started.
        _process.StandardOutput.ReadLine();
        Environment.SetEnvironmentVariable("GOOGLE_CALENDAR_BASE_URI", $"http://127.0.0.1:{port}/calendar/v3/");
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("GOOGLE_CALENDAR_BASE_URI", null);
        _process.Kill();
        _process.WaitForExit(5000);
    }
}
