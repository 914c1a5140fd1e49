// Stand-in for the Revit API (RevitAPIUI.dll), written from GarbeRa's own calls only; not Autodesk's code.
using System;

namespace Autodesk.Revit.UI.Events;

public class IdlingEventArgs : EventArgs
{
}
