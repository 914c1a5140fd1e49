// Stand-in for the Revit API (RevitAPI.dll), written from GarbeRa's own calls only; not Autodesk's code.
using System;
using Autodesk.Revit.DB.Events;

namespace Autodesk.Revit.ApplicationServices;

/// <summary>The application as seen during OnStartup (before Revit is fully up).</summary>
public class ControlledApplication
{
    public event EventHandler<ApplicationInitializedEventArgs> ApplicationInitialized;

    /// <summary>Stand-in only: what Revit does once its start-up is complete.</summary>
    public void RaiseApplicationInitialized()
    {
        ApplicationInitialized?.Invoke(this, new ApplicationInitializedEventArgs());
    }
}
