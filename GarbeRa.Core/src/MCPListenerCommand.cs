/*
 * Toggles the MCP listener from a ribbon command: when the listener is running it asks for
 * confirmation and stops it, otherwise it starts it. Static fields hold one ExternalEvent and its
 * CommandExecutor. TriggerExecution raises that event and PersistentListener.Start receives it.
 * SetCurrentUIApplication caches the UIApplication for session-metadata refreshes, both right away
 * and from a throttled Idling handler. EnsureExternalEventCreated is meant to run on the Revit API
 * thread before StartMCP, because StartMCP's lazy fallback may fail off that thread. StartMCP runs
 * in this order: ensure the event, refresh metadata, start the broker, start the listener, then
 * mark the button active. StopMCP undoes this and clears the authentication state.
 */
using System;
using System.Threading;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using GarbeRa;

[Transaction(TransactionMode.Manual)]
public class MCPListenerCommand : IExternalCommand
{
    /// <summary>
    /// Null until EnsureExternalEventCreated or StartMCP creates it. While it is null,
    /// TriggerExecution returns false and StartMCP aborts.
    /// </summary>
    private static ExternalEvent _externalEvent;
    /// <summary>
    /// Handler bound to _externalEvent. It is created once and reused, so a retry after a failed
    /// ExternalEvent.Create does not build a second executor.
    /// </summary>
    private static CommandExecutor _executor;

    // Cached Revit UIApplication captured on the Revit API thread. Used to
    // refresh session metadata.
    private static UIApplication _currentUiApplication;
    /// <summary>
    /// Keeps OnApplicationIdling attached only once. Without it, each Execute call would add
    /// another handler, and the metadata would refresh several times per idle cycle.
    /// </summary>
    private static bool _idlingSubscribed = false;

    /// <summary>
    /// Called from the Revit API thread. Caches the UIApplication and seeds session metadata.
    /// Subscribes to the Idling event once so session metadata stays fresh.
    /// </summary>
    public static void SetCurrentUIApplication(UIApplication app)
    {
        // A null app leaves the earlier cached UIApplication and subscription untouched.
        if (app == null) return;

        _currentUiApplication = app;
        // Seeds the metadata immediately instead of waiting for the first throttled Idling
        // refresh.
        PersistentListener.UpdateSessionMetadata(app);

        if (!_idlingSubscribed)
        {
            app.Idling += OnApplicationIdling;
            _idlingSubscribed = true;
            DebugLogger.Info("[MCP][MCPListenerCommand] Subscribed to UIApplication.Idling for session metadata refresh");
        }
    }

    /// <summary>
    /// Starts at MinValue so the first Idling call always passes the 3-second check.
    /// </summary>
    private static DateTime _lastMetadataRefreshUtc = DateTime.MinValue;

    /// <summary>
    /// Idling-event handler. Refreshes session metadata at most once per 3 seconds.
    /// </summary>
    private static void OnApplicationIdling(object sender, Autodesk.Revit.UI.Events.IdlingEventArgs e)
    {
        // Throttle example: if the last refresh ran at 10.0 s, an idle at 12.5 s is skipped (2.5 <
        // 3), and an idle at 13.0 s refreshes.
        if ((DateTime.UtcNow - _lastMetadataRefreshUtc).TotalSeconds < 3.0) return;

        // The timestamp is set before the update, so an update that throws still waits another 3
        // seconds before retrying.
        _lastMetadataRefreshUtc = DateTime.UtcNow;
        PersistentListener.UpdateSessionMetadata(_currentUiApplication);
    }

    /// <summary>
    /// Raises the ExternalEvent so the command executor runs on the Revit API thread.
    /// Returns true if the request was accepted or is pending.
    /// </summary>
    public static bool TriggerExecution()
    {
        if (_externalEvent == null)
        {
            DebugLogger.Error("[MCP][MCPListenerCommand] Cannot execute: ExternalEvent is not initialized");
            return false;
        }

        try
        {
            var result = _externalEvent.Raise();
            // Pending means an earlier raise is still queued, and the executor will run when it is
            // processed, so it counts as success. Any other result is logged and reported as
            // false.
            if (result == ExternalEventRequest.Accepted || result == ExternalEventRequest.Pending)
                return true;

            DebugLogger.Error($"[MCP][MCPListenerCommand] ExternalEvent.Raise returned {result}");
            return false;
        }
        catch (Exception ex)
        {
            DebugLogger.Error($"[MCP][MCPListenerCommand] ExternalEvent.Raise failed: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Idempotent: it only creates the parts that are missing. A failure is logged and swallowed,
    /// leaving the fields null so callers see the event as unavailable.
    /// </summary>
    public static void EnsureExternalEventCreated()
    {
        if (_executor != null && _externalEvent != null)
        {
            DebugLogger.Info("[MCP][MCPListenerCommand] EnsureExternalEventCreated: already created");
            return;
        }

        DebugLogger.Info($"[MCP][MCPListenerCommand] EnsureExternalEventCreated called (threadId={System.Threading.Thread.CurrentThread.ManagedThreadId})");
        try
        {
            if (_executor == null) _executor = new CommandExecutor();
            if (_externalEvent == null) _externalEvent = ExternalEvent.Create(_executor);
            DebugLogger.Info("[MCP][MCPListenerCommand] EnsureExternalEventCreated: OK");
        }
        catch (Exception ex)
        {
            DebugLogger.Error($"[MCP][MCPListenerCommand] EnsureExternalEventCreated FAILED: {ex.GetType().Name}: {ex.Message}");
            DebugLogger.Error($"[MCP][MCPListenerCommand] StackTrace: {ex.StackTrace}");
        }
    }

    public static void StartMCP(string userEmail)
    {
        try
        {
            DebugLogger.Info($"[MCP][MCPListenerCommand] StartMCP called (user='{userEmail}', currentlyRunning={PersistentListener.IsRunning}, threadId={System.Threading.Thread.CurrentThread.ManagedThreadId})");

            // Fallback when the event was not pre-created. On failure it returns before anything
            // starts and before the button changes.
            if (_executor == null || _externalEvent == null)
            {
                // Lazy creation; this may fail when not on the Revit API thread.
                DebugLogger.Warn("[MCP][MCPListenerCommand] _externalEvent not pre-created; attempting create (may fail if not on API thread)");
                try
                {
                    if (_executor == null) _executor = new CommandExecutor();
                    if (_externalEvent == null) _externalEvent = ExternalEvent.Create(_executor);
                    DebugLogger.Info("[MCP][MCPListenerCommand] Lazy ExternalEvent.Create() OK");
                }
                catch (Exception evtEx)
                {
                    DebugLogger.Error($"[MCP][MCPListenerCommand] Lazy ExternalEvent.Create FAILED: {evtEx.GetType().Name}: {evtEx.Message}");
                    DebugLogger.Error($"[MCP][MCPListenerCommand] StackTrace: {evtEx.StackTrace}");
                    DebugLogger.Error("[MCP][MCPListenerCommand] Cannot start PersistentListener without a valid ExternalEvent. Aborting StartMCP.");
                    return;
                }
            }

            if (string.IsNullOrWhiteSpace(userEmail))
            {
                DebugLogger.Warn("[MCP][MCPListenerCommand] StartMCP called with empty userEmail; normalizing to 'Unknown'");
                // Only affects the user shown in the button tooltip below.
                userEmail = "Unknown";
            }

            // Refresh session metadata using the last captured UIApplication
            // before the listener starts.
            PersistentListener.UpdateSessionMetadata(_currentUiApplication);

            DebugLogger.Info("[MCP][MCPListenerCommand] Starting shared session broker...");
            // The shared broker is started before the listener that relies on it.
            CoreInitializer.StartServerIfNotRunning();

            // Start MCP listener
            PersistentListener.Start(_externalEvent);
            DebugLogger.Info($"[MCP][MCPListenerCommand] After PersistentListener.Start → IsRunning={PersistentListener.IsRunning}");

            // The button turns active once Start returns without throwing. IsRunning is only
            // logged, not checked.
            UpdateButtonState(true, userEmail);
        }
        catch (Exception ex)
        {
            // Exceptions are logged and swallowed. If one occurs before the button update, the
            // button keeps its previous state.
            DebugLogger.Error($"[MCP][MCPListenerCommand] StartMCP FAILED: {ex.GetType().Name}: {ex.Message}");
            DebugLogger.Error($"[MCP][MCPListenerCommand] StackTrace: {ex.StackTrace}");
        }
    }

    /// <summary>
    /// Stop the MCP listener, clear the authentication state and reset the ribbon button.
    /// </summary>
    public static void StopMCP()
    {
        try
        {
            DebugLogger.Info("[MCPListenerCommand] Stopping MCP...");

            // Each shutdown step has its own try, so a failing listener stop does not skip
            // clearing authentication or resetting the button.
            try { PersistentListener.Stop(); }
            catch (Exception stopEx)
            {
                DebugLogger.Warn($"[MCPListenerCommand] PersistentListener.Stop failed: {stopEx.GetType().Name}: {stopEx.Message}");
            }

            try { GarbeRa.Services.WorkspaceNotificationListener.Stop(); }
            catch (Exception wsEx)
            {
                DebugLogger.Warn($"[MCPListenerCommand] WorkspaceNotificationListener.Stop failed: {wsEx.GetType().Name}: {wsEx.Message}");
            }

            // Clears the login state so the next start needs a new login, matching the warning in
            // the stop dialog.
            SharedState.IsAuthenticated = false;
            SharedState.CurrentUserEmail = null;

            try { UpdateButtonState(false, null); }
            catch (Exception btnEx)
            {
                DebugLogger.Warn($"[MCPListenerCommand] UpdateButtonState(false) failed: {btnEx.GetType().Name}: {btnEx.Message}");
            }
        }
        catch (Exception ex)
        {
            DebugLogger.Error($"[MCPListenerCommand] StopMCP FAILED: {ex.GetType().Name}: {ex.Message}");
            DebugLogger.Error($"[MCPListenerCommand] StackTrace: {ex.StackTrace}");
        }
    }

    public Result Execute(ExternalCommandData cData, ref string message, ElementSet elements)
    {
        try
        {
            // Capture UIApplication while on a valid Revit API thread.
            SetCurrentUIApplication(cData?.Application);

            // IsRunning alone decides whether this click stops or starts the listener.
            if (PersistentListener.IsRunning)
            {
                // Show dialog to confirm stopping
                var result = TaskDialog.Show(
                    "Stop MCP Server",
                    "Are you sure you want to stop the MCP server?\n\nThis will close the connection and you will need to log in again.",
                    TaskDialogCommonButtons.Yes | TaskDialogCommonButtons.No,
                    TaskDialogResult.No);

                // The default button is No, so only an explicit Yes stops the server.
                if (result == TaskDialogResult.Yes)
                {
                    StopMCP();
                }
            }
            else
            {
                // A null stored email becomes "Unknown". StartMCP applies the same default to
                // blank values.
                StartMCP(SharedState.CurrentUserEmail ?? "Unknown");
            }
            // Returns Succeeded even when StartMCP failed, because StartMCP catches and logs its
            // own exceptions.
            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            DebugLogger.Error($"[MCP][MCPListenerCommand] Execute FAILED: {ex.GetType().Name}: {ex.Message}");
            DebugLogger.Error($"[MCP][MCPListenerCommand] StackTrace: {ex.StackTrace}");
            message = ex.Message;
            return Result.Failed;
        }
    }

    // MARK: - UI Helpers

    private static void UpdateButtonState(bool isActive, string userEmail)
    {
        // Does nothing when no PushButton has been stored, for example if the ribbon was not
        // built.
        if (SharedState.McpButton is not PushButton btn)
            return;

        if (isActive)
        {
            btn.ItemText = "Activated";
            btn.ToolTip = $"MCP Listener ACTIVE\nUser: {userEmail}\nClick to stop";
            // The on and off icon pairs are loaded by resource file name each time the state
            // changes.
            btn.Image = ImageHelper.LoadResource("ribbon-symbol-16x16-on.png");
            btn.LargeImage = ImageHelper.LoadResource("ribbon-symbol-32x32-on.png");
        }
        else
        {
            btn.ItemText = "Activate";
            btn.ToolTip = "Start MCP Listener\nClick to activate";
            btn.Image = ImageHelper.LoadResource("ribbon-symbol-16x16-off.png");
            btn.LargeImage = ImageHelper.LoadResource("ribbon-symbol-32x32-off.png");
        }
    }
}
