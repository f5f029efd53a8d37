using System;

namespace OutlookCalendarSync.Services.Implementations.MicrosoftOutlook;

/// <summary>
/// COM IDispatch callback invocation data.
/// </summary>
public class DispatcherEventArgs : EventArgs
{
    /// <summary>
    /// COM object's method dispatch identifier.
    /// </summary>
    public int DispId
    {
        get;
    }

    /// <summary>
    /// Method invocation arguments.
    /// </summary>
    public object[] Arguments
    {
        get;
    }

    /// <summary>
    /// Method invocation result.
    /// </summary>
    public object Result
    {
        get;
        set;
    }

    /// <summary>
    /// Arguments is never null, because a null array becomes empty. Result is for a handler to set.
    /// </summary>
    public DispatcherEventArgs(int dispId, params object[] arguments)
    {
        DispId = dispId;
        Arguments = arguments ?? [];
    }
}
