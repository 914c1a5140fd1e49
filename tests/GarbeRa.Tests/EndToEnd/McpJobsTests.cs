/*
 * Sends MCP jobs through McpSession, a class fixture that goes through the broker to the running
 * listener and returns the response JSON with its result and data. The tests cover reading and
 * listing global scripts written under PythonScriptsRoot and searching workspace scripts. They
 * also cover executing Python code with a result, a raise and a syntax error, running workspace
 * scripts by name or by id, an unknown action, and adding a tool entry depending on a console yes
 * or no.
 */
extern alias core;
using Newtonsoft.Json.Linq;
using Xunit;
using CorePaths = core::GarbeRa.PluginPaths;

namespace GarbeRa.Tests.EndToEnd;

/// <summary>The assistant's jobs, each sent through the broker to the started listener and run on
/// the API thread. (set_python_code, delete_script, select_workspace, save_code_window and the
/// code-window actions reach WPF here: see the README.)</summary>
[Collection("ProcessState")]
public class McpJobsTests : IClassFixture<McpSession>
{
    /// <summary>
    /// xUnit builds the fixture once and shares it across every test in this class.
    /// </summary>
    private readonly McpSession _mcp;

    public McpJobsTests(McpSession mcp) => _mcp = mcp;

    private static void WriteGlobalScript(string name, string code)
    {
        Directory.CreateDirectory(CorePaths.PythonScriptsRoot);
        File.WriteAllText(Path.Combine(CorePaths.PythonScriptsRoot, name + ".py"), code);
    }

    [Fact]
    public void GetPythonCode_ReturnsTheScriptWithLineNumbers()
    {
        WriteGlobalScript("hello", "a = 1\nb = 2");
        // target_document_id matches the session document's hash code, so the model check lets the
        // job through.
        var r = _mcp.Run("get_python_code", new { script_name = "hello" }, new { target_document_id = _mcp.Doc.GetHashCode() });
        Assert.Equal(("Python code retrieved successfully.", "Line 1: a = 1\nLine 2: b = 2"), ((string)r["result"], (string)r["data"]["code"]));
    }

    [Fact]
    public void ListPythonScripts_ListsTheGlobalScripts()
    {
        WriteGlobalScript("listed", "x = 1");
        var data = _mcp.Run("list_python_scripts")["data"];
        // A size of 5 is the length of "x = 1".
        Assert.Equal(("Root", 5), ((string)data["scripts"]["listed"]["path"], (int)data["scripts"]["listed"]["size"]));
    }

    [Fact]
    public void SearchWorkspaceScripts_FindsTheNameInEveryAccessibleWorkspace()
    {
        var data = _mcp.Run("search_workspace_scripts", new { query = "wall report" })["data"];
        // The same script name is found in two workspaces, and the ids are sorted because match
        // order is not asserted.
        Assert.Equal(new[] { "uid-alice", "ws-team" }, data["matches"].Select(m => (string)m["workspace_id"]).OrderBy(id => id));
        Assert.True((bool)data["requires_disambiguation"]);
    }

    /// <summary>
    /// Row one doubles the n of 21 to 42 and reads the document title "Tower". Row two sets null
    /// data and expects success True. Row three raises and expects "boom" in both the message and
    /// the error. Row four has a syntax error and checks only the message prefix and
    /// "scope_execution_failed".
    /// </summary>
    [Theory]
    [InlineData("import json\np = json.loads(params)\nresult_json = json.dumps({'result': 'Ran on ' + doc.Title, 'data': {'n': p['n'] * 2}})", "Ran on Tower", "n", "42")]
    [InlineData("result_json = '{\"result\": \"No data.\", \"data\": null}'", "No data.", "success", "True")]
    [InlineData("raise ValueError('boom')", "Python execution error: boom", "error", "boom")]
    [InlineData("def broken(:\n    pass", "Python scope execution error: ", "error", "scope_execution_failed")]
    public void ExecutePythonCode_ReportsTheResultTheRaiseOrTheSyntaxError(string code, string result, string key, string value)
    {
        // n travels in the parameters next to code, and the first row's script reads it from
        // params.
        var r = _mcp.Run("execute_python_code", new { code, n = 21 });
        Assert.StartsWith(result, (string)r["result"]);
        Assert.Equal(value, (string)r["data"][key]);
    }

    [Fact]
    public void WorkspaceScripts_RunByNameOrIdAfterASync_AnUnknownActionIsNotSupported()
    {
        // An action of the form "workspace/name" runs that workspace script, and its data echoes
        // the parameter passed in.
        var byName = _mcp.Run("uid-alice/Hello", new { name = "Ann" });
        Assert.Equal(("Hello from the workspace.", "Ann"), ((string)byName["result"], (string)byName["data"]["name"]));
        // Only in the cloud until the sync before execution brings it down.
        McpSession.PutDocument("workspaces/uid-alice/scripts/scr-e2e-probe", new { name = "E2E Probe", code = "import json\nresult_json = json.dumps({'result': 'Probe ran.'})\n" });
        // The "__script_id__" form addresses the script by document id instead of by name.
        Assert.Equal("Probe ran.", (string)_mcp.Run("uid-alice/__script_id__/scr-e2e-probe")["result"]);
        Assert.Equal("Function 'no_such_action' not supported.", (string)_mcp.Run("no_such_action")["result"]);
    }

    [Theory]
    [InlineData("yes", "Tool 'e2e_tool' added successfully to tools.js (confirmed by user)", 2)]
    [InlineData("no", "Operation cancelled. Tool 'e2e_tool' was not added to tools.js", 1)]
    public void AddToolEntry_AddsTheToolOnlyWhenTheUserSaysYes(string answer, string result, int tools)
    {
        const string toolsJs = @"C:\GarbeRa\tools.js"; // the handler's own literal (a plain file name on Linux)
        // tools.js starts with one tool, so a yes gives two entries and a no leaves one.
        File.WriteAllText(toolsJs, "export const tools = [\n  { \"name\": \"first\" }\n];\n");
        var stdin = Console.In;
        Console.SetIn(new StringReader(answer + "\n"));
        try
        {
            var r = _mcp.Run("add_tool_entry", new { name = "e2e_tool", description = "Does nothing.", inputSchema = new { type = "object" } });
            Assert.Equal(result, (string)r["result"]);
        }
        finally { Console.SetIn(stdin); }
        string text = File.ReadAllText(toolsJs);
        // Takes the text from the first "[" to the last "]" and parses it as a JSON array to count
        // the tools.
        var array = JArray.Parse(text.Substring(text.IndexOf('['), text.LastIndexOf(']') - text.IndexOf('[') + 1));
        Assert.Equal(tools, array.Count);
    }
}
