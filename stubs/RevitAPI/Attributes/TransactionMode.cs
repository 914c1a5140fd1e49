// Stand-in for the Revit API (RevitAPI.dll), written from GarbeRa's own calls only; not Autodesk's code.
namespace Autodesk.Revit.Attributes;

/// <summary>How a command's transactions are handled; GarbeRa only uses Manual.</summary>
public enum TransactionMode
{
    Manual
}
