// Stand-in for the Revit API (RevitAPIUI.dll), written from GarbeRa's own calls only; not Autodesk's code.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI;

public class UIDocument
{
    public UIDocument(Document document)
    {
        Document = document;
    }

    public Document Document { get; }
}
