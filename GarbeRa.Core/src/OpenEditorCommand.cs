/*
 * Revit external command that opens the editor window through the shared EditorWindowManager
 * instance, passing an empty string and null, and reports success.
 */
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Events;
using Autodesk.Revit.Attributes;
using System.Runtime.CompilerServices;
using GarbeRa;

[Transaction(TransactionMode.Manual)]
public class OpenEditorCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        EditorWindowManager.Instance.OpenWindow("", null);
        return Result.Succeeded;
    }
}
