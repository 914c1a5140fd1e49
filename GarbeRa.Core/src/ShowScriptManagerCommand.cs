/*
 * Toggles a dockable pane identified by a fixed GUID. It looks the pane up through the command's
 * UIApplication, hides it if shown and shows it otherwise. It returns Failed with a message when
 * the lookup yields null or anything throws.
 */
using System;
using Autodesk.Revit.UI;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using GarbeRa;

/// <summary>
/// Toggles the Script Manager dockable pane.
/// </summary>
[Transaction(TransactionMode.Manual)]
public class ShowScriptManagerCommand : IExternalCommand
{
    /// <summary>
    /// Lookup key for GetDockablePane. The pane is only found if it was registered under this same
    /// id.
    /// </summary>
    private static DockablePaneId _paneId = new DockablePaneId(new Guid("8C5A0960-0B7A-407A-B275-EEF5489869FA"));

    public Result Execute(ExternalCommandData cData, ref string message, ElementSet elements)
    {
        DebugLogger.Info("[ShowScriptManagerCommand] Execute called");
        
        try
        {
            DebugLogger.Info($"[ShowScriptManagerCommand] Looking for pane with GUID: {_paneId.Guid}");
            DebugLogger.Info($"[ShowScriptManagerCommand] cData null? {cData == null}");
            // If cData is null, the next line throws, and the catch turns that into Failed with
            // the exception message.
            DebugLogger.Info($"[ShowScriptManagerCommand] cData.Application null? {cData?.Application == null}");
            
            var pane = cData.Application.GetDockablePane(_paneId);
            DebugLogger.Info($"[ShowScriptManagerCommand] Pane found? {pane != null}");
            
            if (pane != null)
            {
                // Toggle the pane - show if hidden, hide if shown
                var isShown = pane.IsShown();
                DebugLogger.Info($"[ShowScriptManagerCommand] Pane currently shown? {isShown}");
                
                if (isShown)
                {
                    DebugLogger.Info("[ShowScriptManagerCommand] Hiding pane...");
                    pane.Hide();
                }
                else
                {
                    DebugLogger.Info("[ShowScriptManagerCommand] Showing pane...");
                    pane.Show();
                }
                
                DebugLogger.Info("[ShowScriptManagerCommand] Toggle complete");
            }
            else
            {
                DebugLogger.Error("[ShowScriptManagerCommand] Pane is NULL - not registered?");
                // Revit shows this message to the user when Failed is returned.
                message = "DockablePane not found. It may not have been registered correctly.";
                return Result.Failed;
            }
            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            DebugLogger.Error($"[ShowScriptManagerCommand] Error: {ex.Message}");
            DebugLogger.Error($"[ShowScriptManagerCommand] StackTrace: {ex.StackTrace}");
            message = ex.Message;
            return Result.Failed;
        }
    }
}
