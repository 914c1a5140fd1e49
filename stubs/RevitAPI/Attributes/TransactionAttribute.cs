// Stand-in for the Revit API (RevitAPI.dll), written from GarbeRa's own calls only; not Autodesk's code.
using System;

namespace Autodesk.Revit.Attributes;

[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public class TransactionAttribute : Attribute
{
    public TransactionAttribute(TransactionMode mode)
    {
        Mode = mode;
    }

    public TransactionMode Mode { get; }
}
