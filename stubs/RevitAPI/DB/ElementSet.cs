// Stand-in for the Revit API (RevitAPI.dll), written from GarbeRa's own calls only; not Autodesk's code.
namespace Autodesk.Revit.DB;

/// <summary>The element set handed to external commands; GarbeRa never reads it.</summary>
public class ElementSet
{
}
