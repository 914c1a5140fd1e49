/*
 * Calls core command handlers and the CommandExecutor queue directly, with no listener running.
 * Handlers get a CommandContext whose PythonScripts is a fixed map of four names to code, where
 * "/" separates a folder or workspace prefix from the rest of the name. The queue test shows that
 * the executor holds one pending command, refuses a second one, rejects a reused task id even from
 * the local run envelope, and cancels only on a matching task id.
 */
extern alias core;
using Newtonsoft.Json.Linq;
using Xunit;
using CoreExecutor = core::CommandExecutor;
using CoreSharedState = core::GarbeRa.SharedState;
using CoreWorkspaceManager = core::GarbeRa.Services.WorkspaceManager;

namespace GarbeRa.Tests.Core;

[Collection("ProcessState")]
public class CommandTests
{
    /// <summary>
    /// The map has one top-level name, one under "Human" and two under "ws1", one of them nested a
    /// level deeper, which is what the path and folder-filter checks rely on.
    /// </summary>
    private static readonly Dictionary<string, string> Scripts = new()
    {
        ["Walls"] = "a\nb",
        ["Human/tool"] = "x",
        ["ws1/Doors"] = "yy",
        ["ws1/Sub/Deep"] = "zzz",
    };

    private static core::CommandResult Run(core::ICommandHandler handler, string parametersJson) =>
        handler.Handle(new core::CommandContext { Parameters = JObject.Parse(parametersJson), PythonScripts = Scripts });

    private static JObject Command(string taskId) =>
        JObject.FromObject(new { action = "list_python_scripts", task_id = taskId, parameters = new { } });

    [Fact]
    public void Queue_OnePendingSlot_DuplicateTaskIdsRefused_CancelOnlyForItsOwnTask()
    {
        // The finally block frees the pending slot even when an assertion fails, since
        // PendingCommand is static and would block later tests.
        try
        {
            Assert.True(CoreExecutor.TryQueueCommand(Command("t1"), out string reason));
            Assert.Null(reason);
            // While t1 is pending, t2 is refused for the occupied slot.
            Assert.False(CoreExecutor.TryQueueCommand(Command("t2"), out reason));
            Assert.Contains("another command is pending", reason);
            // The local run envelope (script list, hotkeys) carries its task id the same way.
            Assert.False(CoreExecutor.TryQueueCommand(new CoreExecutor.ScriptExecutionCommand("Walls", null, "t1"), out reason));
            Assert.Contains("duplicate task_id", reason);

            // Cancelling a task id that is not pending leaves t1 in place.
            CoreExecutor.CancelQueuedCommand("t2");
            Assert.NotNull(CoreExecutor.PendingCommand);
            CoreExecutor.CancelQueuedCommand("t1");
            Assert.Null(CoreExecutor.PendingCommand);
            // A cancelled task id is forgotten, so it may be queued again.
            Assert.True(CoreExecutor.TryQueueCommand(Command("t1"), out _));
        }
        finally
        {
            // t1 was queued again on the line before the finally, so it is cancelled here to leave
            // the queue empty.
            CoreExecutor.CancelQueuedCommand("t1");
        }
    }

    /// <summary>
    /// In the expected code "|" stands for Environment.NewLine. The second row asks with a
    /// backslash and resolves to the script stored under "Human/tool".
    /// </summary>
    [Theory]
    [InlineData("Walls", "Walls", "Line 1: a|Line 2: b")]
    [InlineData("Human\\tool", "Human/tool", "Line 1: x")]
    public void GetPythonCode_ReturnsNumberedLines(string requested, string expectedName, string expectedCode)
    {
        var result = Run(new core::GetPythonCodeHandler(), new JObject { ["script_name"] = requested }.ToString());
        Assert.Equal(expectedName, result.ResponseData["script_name"]);
        Assert.Equal(expectedCode.Replace("|", Environment.NewLine), result.ResponseData["code"]);
    }

    [Fact]
    public void GetPythonCode_RefusesOtherWorkspaces_FailsClosedWhenAccessCannotBeChecked_ListsMisses()
    {
        using var dir = new TempCurrentDirectory();
        CoreSharedState.IsAuthenticated = false;
        CoreWorkspaceManager.SetActiveWorkspace("ws1");

        // "ws2" is not the active workspace "ws1", so the read is refused before any access check.
        Assert.Equal("workspace_not_selected", Run(new core::GetPythonCodeHandler(), "{'script_name':'ws2/Doors'}").ResponseData["error"]);
        // "ws1" is active, but signed out its access cannot be checked, so the read is refused
        // rather than allowed.
        Assert.Equal("workspace_access_check_failed", Run(new core::GetPythonCodeHandler(), "{'script_name':'ws1/Doors'}").ResponseData["error"]);
        var missing = Run(new core::GetPythonCodeHandler(), "{'script_name':'Nope'}");
        Assert.Equal("Python script 'Nope' not found.", missing.ResultMessage);
        // The miss lists the known names as one string in available_scripts.
        Assert.Contains("ws1/Doors", (string)missing.ResponseData["available_scripts"]);
    }

    [Fact]
    public void ListPythonScripts_AllWithTopFolder_OrOneFolderWithNamesInsideIt()
    {
        var all = (Dictionary<string, object>)Run(new core::ListPythonScriptsHandler(), "{}").ResponseData["scripts"];
        Assert.Equal(4, all.Count);
        // A top-level script reports its path as "Root", and a nested one reports only its top
        // folder with a trailing slash, as in "ws1/".
        Assert.Equal("Root", ((Dictionary<string, object>)all["Walls"])["path"]);
        Assert.Equal("ws1/", ((Dictionary<string, object>)all["ws1/Sub/Deep"])["path"]);

        var result = Run(new core::ListPythonScriptsHandler(), "{'folder':'ws1'}");
        var inFolder = (Dictionary<string, object>)result.ResponseData["scripts"];
        // Filtering on "ws1" strips the folder prefix from the keys, while full_name keeps it.
        // total_count counts only the two scripts in that folder.
        Assert.Equal(new[] { "Doors", "Sub/Deep" }, inFolder.Keys.OrderBy(k => k));
        Assert.Equal("ws1/Sub/Deep", ((Dictionary<string, object>)inFolder["Sub/Deep"])["full_name"]);
        Assert.Equal(2, result.ResponseData["total_count"]);
    }
}
