using System.Reflection;
using System.Runtime.InteropServices;

namespace OutlookCalendarSync.Services.Implementations.MicrosoftOutlook;

/// <summary>
/// Delivers the ItemAdd, ItemChange and ItemRemove events of an Outlook Items collection as one
/// <see cref="Event"/> with the event's dispatch identifier. For a COM source it connects to the
/// source interface's connection point; for a managed source (the Outlook stand-in where the
/// runtime has no COM) it subscribes to the .NET events of the same names. Raised on the source's
/// event thread.
/// </summary>
public sealed class ComEventDispatcher : IDisposable
{
    /// <summary>The methods of Outlook's ItemsEvents interface and their dispatch identifiers.</summary>
    private static readonly (string Name, int DispId)[] ItemsEvents = { ("ItemAdd", 61441), ("ItemChange", 61442), ("ItemRemove", 61443) };

    private readonly object _source;
    private readonly Guid _sourceInterfaceId;
    private readonly List<(string Name, int DispId, Delegate Handler)> _handlers = new();

    public ComEventDispatcher(Guid sourceInterfaceId, object source)
    {
        _source = source ?? throw new ArgumentNullException(nameof(source));
        _sourceInterfaceId = sourceInterfaceId;
        foreach (var (name, dispId) in ItemsEvents)
        {
            Delegate handler = name == "ItemRemove"
                ? new Action(() => Event?.Invoke(this, new DispatcherEventArgs(dispId)))
                : new Action<object>(item => Event?.Invoke(this, new DispatcherEventArgs(dispId, item)));
            if (Marshal.IsComObject(source))
            {
                ComEventsHelper.Combine(source, sourceInterfaceId, dispId, handler);
            }
            else
            {
                var eventInfo = source.GetType().GetEvent(name) ?? throw new MissingMemberException(source.GetType().FullName, name);
                handler = Delegate.CreateDelegate(eventInfo.EventHandlerType, handler.Target, handler.Method);
                eventInfo.AddEventHandler(source, handler);
            }
            _handlers.Add((name, dispId, handler));
        }
    }

    public event EventHandler<DispatcherEventArgs>? Event;

    public void Dispose()
    {
        foreach (var (name, dispId, handler) in _handlers)
        {
            if (Marshal.IsComObject(_source))
            {
                ComEventsHelper.Remove(_source, _sourceInterfaceId, dispId, handler);
            }
            else
            {
                _source.GetType().GetEvent(name)?.RemoveEventHandler(_source, handler);
            }
        }
        _handlers.Clear();
    }
}
