// Stand-in for the Revit API (RevitAPIUI.dll), written from GarbeRa's own calls only; not Autodesk's code.
using System;

namespace Autodesk.Revit.UI;

public class DockablePaneId
{
    public DockablePaneId(Guid guid)
    {
        Guid = guid;
    }

    public Guid Guid { get; }
}
