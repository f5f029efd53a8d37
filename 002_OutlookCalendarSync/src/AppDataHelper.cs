/*
 * Resolves a per-program folder under local app data and creates it if it is missing. When the
 * process runs with a package identity it uses the package's local folder; otherwise it uses the
 * user's LocalApplicationData folder.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace OutlookCalendarSync;

public static class AppDataHelper
{
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern uint GetCurrentPackagePath(ref int pathLength, StringBuilder? path);
    
    public static string GetLocalAppDataFolder(string programName)
    {
        string? appDataLocalPath = null;  
        if (IsRunningAsUwp())
        {
            appDataLocalPath = Windows.Storage.ApplicationData.Current.LocalFolder.Path;
        }
        else
        {
            appDataLocalPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        }
        
        var folder = Path.Combine(appDataLocalPath, programName);
        if (!Directory.Exists(folder))
        {
            Directory.CreateDirectory(folder);
        }
        
        return folder;
    }
    
    private static bool IsRunningAsUwp()
    {
        // Non-NT platforms are never treated as packaged.
        if (Environment.OSVersion.Platform != PlatformID.Win32NT) return false;
        int length = 0;
        // Called with zero length and a null buffer only to read the return code; any code other
        // than 15700 counts as packaged.
        uint rc = GetCurrentPackagePath(ref length, null);
        return rc != 15700L;
    }
}
