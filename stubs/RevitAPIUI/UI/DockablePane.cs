// Stand-in for the Revit API (RevitAPIUI.dll), written from GarbeRa's own calls only; not Autodesk's code.
namespace Autodesk.Revit.UI;

/// <summary>A dockable pane; keeps whether it is shown.</summary>
public class DockablePane
{
    private bool _shown;

    public bool IsShown() => _shown;

    public void Show() => _shown = true;

    public void Hide() => _shown = false;
}
