// Stand-in for the Revit API (RevitAPIUI.dll), written from GarbeRa's own calls only; not Autodesk's code.
namespace Autodesk.Revit.UI;

public abstract class RibbonItemData
{
    protected RibbonItemData(string name)
    {
        Name = name;
    }

    public string Name { get; }
}
