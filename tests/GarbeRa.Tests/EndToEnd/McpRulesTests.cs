/*
 * Checks the guards on the MCP path. A command addressed to another session is skipped by the
 * listener and refused by the executor. A command queued after the running one was cancelled still
 * gets a response. A command for a different document is refused and names both titles.
 * McpStopTests creates and disposes its own McpSession instead of the shared fixture, because
 * StopMCP stops the listener and signs out.
 */
extern alias core;
using Newtonsoft.Json.Linq;
using Xunit;
using CoreSharedState = core::GarbeRa.SharedState;

namespace GarbeRa.Tests.EndToEnd;

/// <summary>The rules the MCP path rests on: the right session, the right model, a clean stop.</summary>
[Collection("ProcessState")]
public class McpRulesTests : IClassFixture<McpSession>
{
    private readonly McpSession _mcp;

    public McpRulesTests(McpSession mcp) => _mcp = mcp;

    /// <summary>
    /// A fresh Guid per task id keeps the executor from refusing a reused id.
    /// </summary>
    private static string NewTaskId() => "e2e-" + Guid.NewGuid().ToString("N");

    [Fact]
    public void ACommandForAnotherSession_IsIgnoredByTheListener_AndRefusedByTheExecutor()
    {
        // With a four-second timeout the submit is still pending, and the session's queued count
        // of 0 shows that the listener never took the command.
        var ignored = _mcp.Submit("list_python_scripts", envelope: new { target_session_id = "other-session" }, timeout: 4);
        Assert.Equal("pending", (string)ignored["status"]);
        Assert.Equal(0, (int)McpSession.Get("/sessions/" + Uri.EscapeDataString(_mcp.SessionId))["queued"]);

        Autodesk.Revit.UI.ApiThread.WaitForIdle(TimeSpan.FromSeconds(10)); // the last command's slot is freed after its response
        string taskId = NewTaskId();
        // Queuing directly skips the listener's filter, so the session mismatch is caught by the
        // executor when it runs.
        var command = JObject.FromObject(new { action = "list_python_scripts", task_id = taskId, target_session_id = "other-session", parameters = new { } });
        Assert.True(core::CommandExecutor.TryQueueCommand(command, out _));
        Assert.True(core::MCPListenerCommand.TriggerExecution());
        var refused = McpSession.Get("/assistant/responses/" + taskId + "?timeout=30")["response"];
        // The refusal names the expected session from the command as well as the error code.
        Assert.Equal(("target_session_mismatch", "other-session"), ((string)refused["data"]["error"], (string)refused["data"]["expected_session_id"]));
    }

    [Fact]
    public void ACommandQueuedAfterTheRunningOneWasCancelled_StillRuns()
    {
        Autodesk.Revit.UI.ApiThread.WaitForIdle(TimeSpan.FromSeconds(10));
        string running = NewTaskId(), next = NewTaskId();
        JObject Command(string taskId, string action, object parameters) =>
            JObject.FromObject(new { action, task_id = taskId, target_session_id = _mcp.SessionId, parameters });
        // The script sleeps three seconds, so it is still running when it is cancelled a second
        // later.
        Assert.True(core::CommandExecutor.TryQueueCommand(Command(running, "execute_python_code", new { code = "import time\ntime.sleep(3)" }), out _));
        Assert.True(core::MCPListenerCommand.TriggerExecution());
        Thread.Sleep(1000); // the script is running

        core::CommandExecutor.CancelQueuedCommand(running);
        // The queue accepts the next command even though the cancelled script may still be
        // running.
        Assert.True(core::CommandExecutor.TryQueueCommand(Command(next, "list_python_scripts", new { }), out _));
        Assert.True(core::MCPListenerCommand.TriggerExecution());

        // The next command's response carries the script listing, which shows that it actually
        // ran.
        Assert.NotNull(McpSession.Get("/assistant/responses/" + next + "?timeout=30")["response"]?["data"]?["scripts"]);
    }

    [Fact]
    public void ACommandForAnotherModelIsRefused()
    {
        // The document id is off by one and the title is "Old", so the job is refused with the
        // expected and the current title.
        var r = _mcp.Run("list_python_scripts", envelope: new { target_document_id = _mcp.Doc.GetHashCode() + 1, target_document_title = "Old" });
        Assert.Equal(("target_document_changed", "Old", "Tower"),
            ((string)r["data"]["error"], (string)r["data"]["expected_document"], (string)r["data"]["current_document"]));
    }
}

[Collection("ProcessState")]
public class McpStopTests
{
    [Fact]
    public void StopMcp_UnregistersTheSessionAndSignsOut()
    {
        using var mcp = new McpSession();
        core::MCPListenerCommand.StopMCP();
        Assert.False(mcp.IsRegistered());
        // Both conditions must be false: the listener has stopped and the session is signed out.
        Assert.False(core::GarbeRa.PersistentListener.IsRunning || CoreSharedState.IsAuthenticated);
    }
}
