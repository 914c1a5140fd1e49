// Stand-in for the Revit API (RevitAPIUI.dll), written from GarbeRa's own calls only; not Autodesk's code.
using System;

namespace Autodesk.Revit.UI;

/// <summary>Lets other threads ask for a handler to run on the API thread (see ApiThread).</summary>
public class ExternalEvent
{
    private ExternalEvent(IExternalEventHandler handler)
    {
        Handler = handler;
    }

    internal IExternalEventHandler Handler { get; }

    /// <summary>True while the event waits in the API thread's queue.</summary>
    internal bool IsQueued { get; set; }

    public static ExternalEvent Create(IExternalEventHandler handler)
    {
        if (handler == null) throw new ArgumentNullException(nameof(handler));
        return new ExternalEvent(handler);
    }

    /// <summary>Accepted when queued now; Pending when it is already waiting to run.</summary>
    public ExternalEventRequest Raise()
    {
        return ApiThread.Enqueue(this);
    }
}
