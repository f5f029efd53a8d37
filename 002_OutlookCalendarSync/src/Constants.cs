namespace OutlookCalendarSync;

internal static class Constants
{
    /// <summary>The sync interval the settings window starts with, as in CalendarSyncSettings.</summary>
    public const int DefaultSyncIntervalMinutes = 15;

    /// <summary>Syncing more future days than this (one month) shows the long-period warning.</summary>
    public const int FutureSyncDaysWarningThreshold = 30;
}

/// <summary>A calendar provider as the settings window offers it.</summary>
public class CalendarProviderTypeInfo
{
    public CalendarProviderTypeInfo(CalendarProviderType type, string name)
    {
        Type = type;
        Name = name;
    }

    public CalendarProviderType Type { get; }

    public string Name { get; }

    public override string ToString() => Name;
}

/// <summary>The steps of the payment form's e-mail verification, in order.</summary>
public enum WorkflowStates
{
    DetectEmailAddress,
    MaybeValidEmailAddress,
    VerificationCodeEmailSent,
    VerificationCodeReady,
    EmailAddressVerified,
}

internal static class Win32Helpers
{
    public static readonly IntPtr HWND_TOP = IntPtr.Zero;

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    public static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);
}
