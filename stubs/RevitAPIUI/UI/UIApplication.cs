// Stand-in for the Revit API (RevitAPIUI.dll), written from GarbeRa's own calls only; not Autodesk's code.
using System;
using System.Collections.Generic;
using Autodesk.Revit.UI.Events;

namespace Autodesk.Revit.UI;

/// <summary>The running Revit UI: active document, documents, Idling, dockable panes.</summary>
public class UIApplication
{
    private readonly Dictionary<Guid, DockablePane> _panes = new Dictionary<Guid, DockablePane>();

    public UIApplication(ApplicationServices.Application application)
    {
        Application = application;
    }

    public ApplicationServices.Application Application { get; }

    public UIDocument ActiveUIDocument { get; set; }

    /// <summary>Raised by the stand-in API thread about every 100 ms while nothing is queued.</summary>
    public event EventHandler<IdlingEventArgs> Idling;

    /// <summary>Opens the model at the path (or finds it among the open documents) and makes it active.</summary>
    public UIDocument OpenAndActivateDocument(string pathName)
    {
        var uidoc = new UIDocument(Application.OpenDocumentFile(pathName));
        ActiveUIDocument = uidoc;
        return uidoc;
    }

    public DockablePane GetDockablePane(DockablePaneId id)
    {
        lock (_panes)
        {
            if (!_panes.TryGetValue(id.Guid, out var pane))
            {
                pane = new DockablePane();
                _panes[id.Guid] = pane;
            }
            return pane;
        }
    }

    internal void RaiseIdling()
    {
        Idling?.Invoke(this, new IdlingEventArgs());
    }
}
