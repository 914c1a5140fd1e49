// Stand-in for the Revit API (RevitAPI.dll), written from GarbeRa's own calls only; not Autodesk's code.
using System;

namespace Autodesk.Revit.DB;

public static class ModelPathUtils
{
    public static string ConvertModelPathToUserVisiblePath(ModelPath path)
    {
        if (path == null) throw new ArgumentNullException(nameof(path));
        return path.UserVisiblePath;
    }
}
