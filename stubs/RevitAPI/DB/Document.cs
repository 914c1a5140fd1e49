// Stand-in for the Revit API (RevitAPI.dll), written from GarbeRa's own calls only; not Autodesk's code.
// A document is plain settable state; Save() clears IsModified, Close() removes it from its
// Application's Documents.
using System;
using System.IO;

namespace Autodesk.Revit.DB;

public class Document
{
    /// <summary>A document for a model file; Title is the file name without extension.</summary>
    public Document(string pathName)
    {
        PathName = pathName;
        Title = string.IsNullOrEmpty(pathName) ? "Project1" : Path.GetFileNameWithoutExtension(pathName);
    }

    /// <summary>A document opened in (added to the Documents of) the given application.</summary>
    public Document(ApplicationServices.Application application, string pathName) : this(pathName)
    {
        application?.Documents.Insert(this);
    }

    /// <summary>The application whose Documents hold this document (null once closed).</summary>
    public ApplicationServices.Application Application { get; internal set; }

    public string Title { get; set; }
    public string PathName { get; set; }
    public bool IsFamilyDocument { get; set; }
    public bool IsWorkshared { get; set; }
    public bool IsReadOnly { get; set; }
    public bool IsModified { get; set; }

    /// <summary>Stand-in state: the central model path of a workshared document.</summary>
    public string CentralModelPath { get; set; }

    public ModelPath GetWorksharingCentralModelPath()
    {
        if (!IsWorkshared) throw new InvalidOperationException("The document is not workshared.");
        return CentralModelPath == null ? null : new ModelPath(CentralModelPath);
    }

    public void Save()
    {
        if (IsReadOnly) throw new InvalidOperationException("The document is read-only.");
        if (string.IsNullOrEmpty(PathName)) throw new InvalidOperationException("The document has never been saved (no path).");
        IsModified = false;
    }

    public bool Close(bool saveModified)
    {
        if (saveModified && IsModified) Save();
        Application?.Documents.Remove(this);
        Application = null;
        return true;
    }
}
