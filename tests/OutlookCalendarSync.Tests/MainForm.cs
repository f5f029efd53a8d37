using System.Reflection;
using System.Windows.Forms;

namespace OutlookCalendarSync.Tests;

/// <summary>
/// The program's main form, set up as Program.Main sets it up (logger factory, settings), for
/// tests of its private paths. Syncing all day long, so change notifications are never outside
/// the sync time window.
/// </summary>
internal static class MainForm
{
    public static Main Create(CalendarProviderType providerType = CalendarProviderType.Apple_iCloud)
    {
        ProgramState.Init(new CalendarSyncSettings { ProviderType = providerType, SyncStartTime = new TimeOnly(0, 0), SyncEndTime = new TimeOnly(0, 0) });
        var main = new Main();
        _ = main.Handle;
        return main;
    }

    public static T Field<T>(object target, string name) =>
        (T)target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(target);

    public static void Set(object target, string name, object? value) =>
        target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(target, value);

    /// <summary>A TCP port of 127.0.0.1 that nothing listens on.</summary>
    public static int FreePort()
    {
        var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public static object? Call(object target, string name, params object[] arguments) =>
        target.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(target, arguments);

    /// <summary>
    /// Answers the next modal box that opens on this thread, as a user clicking a button would;
    /// the returned condition holds once it has been answered.
    /// </summary>
    public static Func<bool> AnswerNextMessageBox(DialogResult answer)
    {
        var answered = false;
        var timer = new System.Windows.Forms.Timer { Interval = 200 };
        timer.Tick += (_, _) =>
        {
            var box = Application.OpenForms.Cast<Form>().FirstOrDefault(form => form.Modal);
            if (box == null)
            {
                return;
            }
            timer.Dispose();
            box.DialogResult = answer;
            answered = true;
        };
        timer.Start();
        return () => answered;
    }

    /// <summary>Runs the UI message loop until the condition holds or the time is up.</summary>
    public static bool PumpUntil(Func<bool> condition, TimeSpan timeout)
    {
        var end = DateTime.Now + timeout;
        while (!condition() && DateTime.Now < end)
        {
            Application.DoEvents();
            Thread.Sleep(50);
        }
        return condition();
    }
}
