using Microsoft.Win32;

namespace OutlookCalendarSync;

/// <summary>
/// Finds classic (COM) Outlook. Where the runtime has no COM activation (Mono), the type is the
/// managed class registered under Outlook's ProgID.
/// </summary>
internal static class OutlookHelpers
{
    private const string OutlookProgId = "Outlook.Application";

    public static Type? GetOutlookType()
    {
        try
        {
            return Type.GetTypeFromProgID(OutlookProgId);
        }
        catch (NotImplementedException)
        {
            return Microsoft.VisualBasic.Interaction.CreateObject(OutlookProgId)?.GetType();
        }
    }

    public static bool IsOutlookInstalled()
    {
        try
        {
            return GetOutlookType() != null;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>The new Outlook app (olk.exe), which has no COM interface.</summary>
    public static bool IsOutlookNewInstalled() =>
        File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "WindowsApps", "olk.exe"));

    /// <summary>The registered version of Outlook's COM server, e.g. "Outlook.Application.16".</summary>
    public static string GetInstalledOutlookVersion() =>
        Registry.ClassesRoot.OpenSubKey($@"{OutlookProgId}\CurVer")?.GetValue(null) as string ?? "unknown";

    /// <summary>"x64" or "x86" as Office records it.</summary>
    public static string GetOutlookBitness() =>
        Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Office\16.0\Outlook")?.GetValue("Bitness") as string ?? "unknown";
}
