/*
 * Serves a version string from a local HttpListener. The check must report an update only when the
 * served version is newer than the product version, and must return false once the server has
 * stopped. A background loop answers every request with the current value of served, so changing
 * it between calls changes the next answer.
 */
using System.Net;
using System.Text;
using Xunit;

namespace OutlookCalendarSync.Tests;

public class UpdateCheckTests
{
    [Fact]
    public async Task IsUpdateAvailable_ComparesTheServedVersionAndFailsQuietlyWhenUnreachable()
    {
        ProgramState.Init();
        var port = MainForm.FreePort();
        using var server = new HttpListener();
        server.Prefixes.Add($"http://127.0.0.1:{port}/");
        server.Start();
        var served = "1.2.0";
        _ = Task.Run(async () =>
        {
            while (server.IsListening)
            {
                var context = await server.GetContextAsync();
                var body = Encoding.UTF8.GetBytes(served);
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        });
        Program.ProductVersion = "1.0.0";
        Program.UpdateVersionFileUrl = $"http://127.0.0.1:{port}/LatestVersion.txt";

        // 1.2.0 is newer than 1.0.0, and the served text is kept as the available version.
        Assert.True(await Program.IsUpdateAvailable());
        Assert.Equal("1.2.0", Program.ProductVersionUpdateAvailable);
        served = "1.0.0";
        Assert.False(await Program.IsUpdateAvailable());

        // With the listener stopped the request fails, and the check returns false instead of
        // throwing.
        server.Stop();
        Assert.False(await Program.IsUpdateAvailable());
    }
}
