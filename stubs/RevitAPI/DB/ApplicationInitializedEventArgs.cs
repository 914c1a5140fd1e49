// Stand-in for the Revit API (RevitAPI.dll), written from GarbeRa's own calls only; not Autodesk's code.
using System;

namespace Autodesk.Revit.DB.Events;

public class ApplicationInitializedEventArgs : EventArgs
{
}
