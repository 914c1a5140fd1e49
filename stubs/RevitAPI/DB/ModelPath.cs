// Stand-in for the Revit API (RevitAPI.dll), written from GarbeRa's own calls only; not Autodesk's code.
namespace Autodesk.Revit.DB;

/// <summary>A model location (e.g. a workshared document's central model).</summary>
public class ModelPath
{
    public ModelPath(string userVisiblePath)
    {
        UserVisiblePath = userVisiblePath;
    }

    /// <summary>Stand-in state: the path as shown to the user.</summary>
    public string UserVisiblePath { get; }
}
