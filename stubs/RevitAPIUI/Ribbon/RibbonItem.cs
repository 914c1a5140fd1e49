// Stand-in for the Revit API (RevitAPIUI.dll), written from GarbeRa's own calls only; not Autodesk's code.
namespace Autodesk.Revit.UI;

public abstract class RibbonItem
{
    protected RibbonItem(string name)
    {
        Name = name;
    }

    public string Name { get; }
    public string ItemText { get; set; }
    public string ToolTip { get; set; }
}
