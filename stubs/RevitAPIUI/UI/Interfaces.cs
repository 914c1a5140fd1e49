// Stand-in for the Revit API (RevitAPIUI.dll), written from GarbeRa's own calls only; not Autodesk's code.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI;

/// <summary>An add-in application Revit creates from an .addin manifest.</summary>
public interface IExternalApplication
{
    Result OnStartup(UIControlledApplication application);
    Result OnShutdown(UIControlledApplication application);
}

/// <summary>A command a ribbon button runs.</summary>
public interface IExternalCommand
{
    Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
}

/// <summary>Work run on the API thread when its ExternalEvent is raised.</summary>
public interface IExternalEventHandler
{
    void Execute(UIApplication app);
    string GetName();
}
