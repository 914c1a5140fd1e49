// Stand-in for the Revit API (RevitAPIUI.dll), written from GarbeRa's own calls only; not Autodesk's code.
using System;

namespace Autodesk.Revit.UI;

public enum Result
{
    Failed = -1,
    Succeeded = 0,
    Cancelled = 1
}

public enum ExternalEventRequest
{
    Accepted,
    Pending
}

public enum TaskDialogResult
{
    None = 0,
    Ok = 1,
    Cancel = 2,
    Retry = 4,
    Yes = 6,
    No = 7,
    Close = 8
}

[Flags]
public enum TaskDialogCommonButtons
{
    None = 0,
    Ok = 1,
    Yes = 2,
    No = 4,
    Cancel = 8,
    Retry = 16,
    Close = 32
}
