/*
 * Bundles Revit handles, dynamic request parameters and script texts keyed by name for each
 * command handler.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System.Collections.Generic;

public class CommandContext
{
    public UIApplication App { get; set; }
    public UIDocument UIDoc { get; set; }
    public Document Doc { get; set; }
    public dynamic Parameters { get; set; }
    public Dictionary<string, string> PythonScripts { get; set; }
}
