// Stand-in for the Revit API (RevitAPI.dll), written from GarbeRa's own calls only; not Autodesk's code.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.ApplicationServices;

/// <summary>The running Revit application: its open documents and version.</summary>
public class Application
{
    public Application()
    {
        Documents = new DocumentSet(this);
    }

    public DocumentSet Documents { get; }

    public string VersionNumber { get; set; } = "2021";

    public string VersionName { get; set; } = "Autodesk Revit 2021";

    /// <summary>Opens the model at the path: the open document with that path, else a new one added to Documents.</summary>
    public Document OpenDocumentFile(string pathName)
    {
        foreach (Document document in Documents)
        {
            if (string.Equals(document.PathName, pathName, System.StringComparison.OrdinalIgnoreCase)) return document;
        }
        return new Document(this, pathName);
    }
}
