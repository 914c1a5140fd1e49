using System;
using Autodesk.Revit.UI;
using GarbeRa;

/// <summary>
/// Runs the script bound to the pressed hotkey on the Revit API thread. KeyboardListener hands
/// over the script name and raises the HotKeyManager event; the script then goes through
/// CommandExecutor like any other local run. A name that the active workspace's cache resolves
/// runs as its workspace/__script_id__/id action, any other name as the script key itself.
/// </summary>
public class HotKeyExecutor : IExternalEventHandler
{
    public void Execute(UIApplication app)
    {
        string scriptName = KeyboardListener.TakePendingScript();
        if (string.IsNullOrWhiteSpace(scriptName))
        {
            DebugLogger.Warn("[HotKeyExecutor] Raised with no pending hotkey script");
            return;
        }

        try
        {
            string action = scriptName;
            string workspaceId = GarbeRa.Services.WorkspaceManager.ActiveWorkspaceId;
            if (GarbeRa.Services.WorkspaceSyncService.TryResolveCachedScript(
                    workspaceId, null, scriptName, out string scriptId, out string _, out string _))
            {
                action = GarbeRa.Services.WorkspaceSyncService.BuildScriptIdAction(workspaceId, scriptId);
            }

            var command = new CommandExecutor.ScriptExecutionCommand(
                action, new CommandExecutor.MCPListenerScript(scriptName), Guid.NewGuid().ToString());
            if (!CommandExecutor.TryQueueCommand(command, out string reason))
            {
                DebugLogger.Warn($"[HotKeyExecutor] '{scriptName}' not run: {reason}");
                return;
            }

            DebugLogger.Info($"[HotKeyExecutor] Running '{scriptName}' as '{action}'");
            // Already on the API thread: run the queued command here rather than raising the
            // MCP event again.
            new CommandExecutor().Execute(app);
        }
        catch (Exception ex)
        {
            DebugLogger.Error($"[HotKeyExecutor] Failed to run '{scriptName}': {ex.GetType().Name}: {ex.Message}");
        }
    }

    public string GetName() => "GarbeRa HotKey Executor";
}
