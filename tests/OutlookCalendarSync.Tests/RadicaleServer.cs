/*
 * Runs a radicale process with its own config, user file and storage under a temp folder. It waits
 * until the port accepts connections and publishes the server's URL in ICLOUD_CALDAV_URL. Dispose
 * stops the process, clears the variable and deletes the folder. As an xUnit class fixture, one
 * instance serves every test of the class.
 */
using System.Diagnostics;
using System.Net.Sockets;

namespace OutlookCalendarSync.Tests;

/// <summary>
/// A Radicale CalDAV server (the iCloud stand-in) on a free port of 127.0.0.1, with its own
/// storage folder and one user, started for the tests and stopped after them.
/// </summary>
public sealed class RadicaleServer : IDisposable
{
    public const string User = "alice";
    public const string Password = "app-specific-password";

    private readonly string _folder = Path.Combine(Path.GetTempPath(), "ocs-radicale-" + Guid.NewGuid().ToString("N"));
    private readonly Process _process;

    public RadicaleServer()
    {
        Directory.CreateDirectory(_folder);
        var port = MainForm.FreePort();
        // htpasswd_encryption is plain, so this file holds the password as written, and Password
        // is what clients send.
        File.WriteAllText(Path.Combine(_folder, "users"), $"{User}:{Password}\n");
        File.WriteAllText(Path.Combine(_folder, "config"),
            $"[server]\nhosts = 127.0.0.1:{port}\n[auth]\ntype = htpasswd\nhtpasswd_filename = {_folder}/users\nhtpasswd_encryption = plain\n" +
            $"[storage]\nfilesystem_folder = {_folder}/collections\n[logging]\nlevel = warning\n");
        _process = Process.Start(new ProcessStartInfo("radicale", $"--config {_folder}/config") { UseShellExecute = false })!;
        Url = $"http://127.0.0.1:{port}/";
        // Up to 100 connection attempts, 100 ms apart, about ten seconds in all; if none succeeds,
        // the constructor carries on regardless.
        for (var attempt = 0; attempt < 100; attempt++)
        {
            try
            {
                using var client = new TcpClient("127.0.0.1", port);
                break;
            }
            catch (SocketException)
            {
                Thread.Sleep(100);
            }
        }
        Environment.SetEnvironmentVariable("ICLOUD_CALDAV_URL", Url);
    }

    public string Url { get; }

    /// <summary>The iCalendar files Radicale keeps for the user's calendars.</summary>
    public IEnumerable<string> StoredEvents() =>
        Directory.Exists(Path.Combine(_folder, "collections")) ? Directory.GetFiles(Path.Combine(_folder, "collections"), "*.ics", SearchOption.AllDirectories) : Enumerable.Empty<string>();

    public void Dispose()
    {
        // Kills the process only if it is still running; the wait lets it release its files before
        // the folder is deleted.
        if (!_process.HasExited)
        {
            _process.Kill();
        }
        _process.WaitForExit(5000);
        Environment.SetEnvironmentVariable("ICLOUD_CALDAV_URL", null);
        Directory.Delete(_folder, true);
    }
}
