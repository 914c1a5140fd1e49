/*
 * Feeds editor reports to WebViewBridge.HandleEditorResponse as serialized JSON and checks what
 * the code-window handlers then return. Report sends an anonymous object carrying windowId with
 * code, title, scriptId or closed. Read calls ReadCodeWindowHandler from a start line and turns an
 * error response into null. ListedWindows converts the list handler's windows entry to JSON so it
 * can be compared as a whole.
 */
extern alias core;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;
using Bridge = core::GarbeRa.WebViewBridge;
using CoreContext = core::CommandContext;

namespace GarbeRa.Tests.Core;

/// <summary>
/// The code editors the WebView page reports (editorResponse) are what the MCP code-window
/// handlers read, list and close. Everything that posts to the page needs WPF and is followed
/// through the code instead.
/// </summary>
[Collection("ProcessState")]
public class WebViewBridgeTests
{
    private static CoreContext Ctx(object parameters) => new CoreContext { Parameters = JObject.FromObject(parameters) };

    private static void Report(object editor) => new Bridge().HandleEditorResponse(JsonConvert.SerializeObject(editor));

    // The read's code, or null when the handler reports an error.
    private static string Read(string windowId, int startLine = 1)
    {
        var result = new core::GarbeRa.ReadCodeWindowHandler().Handle(Ctx(new { window_id = windowId, start_line = startLine }));
        // An "error" key marks a failed read, and only a successful one carries "code".
        return result.ResponseData.ContainsKey("error") ? null : (string)result.ResponseData["code"];
    }

    private static JToken ListedWindows() =>
        JToken.FromObject(new core::ListCodeWindowsHandler().Handle(Ctx(new { })).ResponseData["windows"]);

    [Fact]
    public void EditorReportedByThePage_IsListedAndReadByTheHandlers()
    {
        using var dir = new TempCurrentDirectory();
        Report(new { windowId = "aaaaaaaa-0001", title = "Walls", code = "import a\nprint(a)", scriptId = "s1" });

        // The listing shows short_id as the part of window_id before the dash ("aaaaaaaa-0001"
        // gives "aaaaaaaa") and reports scriptId as script_id. Code is not part of the listing.
        var window = Assert.Single(ListedWindows());
        Assert.Equal(
            JObject.Parse("{window_id:'aaaaaaaa-0001',short_id:'aaaaaaaa',title:'Walls',script_id:'s1'}"),
            window, JToken.EqualityComparer);
        Assert.Equal("Line 2: print(a)", Read("aaaaaaaa-0001", 2));
    }

    [Fact]
    public void AnAssistantRunAsksFirst_EvenWithAnEmptySettingsFile()
    {
        using var dir = new TempCurrentDirectory();
        File.WriteAllText(@"C:\GarbeRa\editor_settings.json", ""); // EditorSettings' own literal (a plain file name here)
        Report(new { windowId = "dddddddd-0001", code = "x = 1" });
        var stdin = Console.In;
        // The "no" on standard input answers the confirmation that a from_llm run asks for.
        Console.SetIn(new StringReader("no\n"));
        try
        {
            var result = new core::GarbeRa.ExecuteCodeWindowHandler().Handle(Ctx(new { window_id = "dddddddd-0001", from_llm = true }));
            Assert.Equal("Execution cancelled by user.", result.ResultMessage);
        }
        finally { Console.SetIn(stdin); }
    }

    [Fact]
    public void EditorClosedByThePage_IsGoneAndThePreviousOneBecomesActive()
    {
        using var dir = new TempCurrentDirectory();
        Report(new { windowId = "bbbbbbbb-0001", code = "x = 1" });
        Report(new { windowId = "bbbbbbbb-0002", code = "y = 2" });
        // A closed report for the later window removes it, and the earlier window remains.
        Report(new { windowId = "bbbbbbbb-0002", closed = true });

        Assert.Null(Read("bbbbbbbb-0002"));
        Assert.Equal("bbbbbbbb-0001", (string)Assert.Single(ListedWindows())["window_id"]);
    }

    [Fact]
    public void EditorWithUnsavedEdits_IsNotClosedUnlessDiscarded()
    {
        using var dir = new TempCurrentDirectory();
        Report(new { windowId = "cccccccc-0001", code = "saved" });
        // A second report for the same window with different code is what the close handler sees
        // as unsaved edits.
        Report(new { windowId = "cccccccc-0001", code = "edited" });

        // discard_unsaved is sent as the string "false", and the handler still declines to close.
        var result = new core::CloseCodeWindowHandler().Handle(Ctx(new { window_id = "cccccccc-0001", discard_unsaved = "false" }));

        Assert.False((bool)result.ResponseData["closed"]);
        Assert.Contains("unsaved changes", result.ResultMessage);
        // The window is still there and holds the edited code.
        Assert.Equal("Line 1: edited", Read("cccccccc-0001"));
    }
}
