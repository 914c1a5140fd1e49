// Stand-in for the Revit API (RevitAPI.dll), written from GarbeRa's own calls only; not Autodesk's code.
// Enumerates a snapshot, so documents may be opened or closed while it is walked.
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.Revit.DB;

public class DocumentSet : IEnumerable
{
    private readonly List<Document> _documents = new List<Document>();
    private readonly ApplicationServices.Application _owner;

    internal DocumentSet(ApplicationServices.Application owner)
    {
        _owner = owner;
    }

    public int Size { get { lock (_documents) return _documents.Count; } }

    /// <summary>Adds the document, which then belongs to the set's application.</summary>
    public bool Insert(Document document)
    {
        lock (_documents)
        {
            if (document == null || _documents.Contains(document)) return false;
            _documents.Add(document);
        }
        document.Application = _owner;
        return true;
    }

    internal void Remove(Document document)
    {
        lock (_documents) _documents.Remove(document);
    }

    public IEnumerator GetEnumerator()
    {
        lock (_documents) return _documents.ToArray().GetEnumerator();
    }
}
