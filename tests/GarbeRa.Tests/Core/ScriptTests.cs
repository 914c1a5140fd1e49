/*
 * Checks PythonScriptLoader.LoadRuntimeScripts and ToolMetaParser from the core assembly. The
 * loader test builds a global folder and a cache folder holding one workspace subfolder with its
 * manifest. It expects top-level global scripts under their bare names and workspace scripts under
 * "folder/name", named from the manifest when the entry's file exists and from the file name
 * otherwise. The parser rows cover a well-formed commented JSON block, tags given as a string,
 * broken JSON, a missing end marker and no block at all.
 */
extern alias core;
using Xunit;
using CoreManifestEntry = core::GarbeRa.Services.WorkspaceScriptManifestEntry;
using CoreManifestStore = core::GarbeRa.Services.WorkspaceScriptManifestStore;
using ToolMetaParser = core::GarbeRa.FlowEditor.ToolMetaParser;

namespace GarbeRa.Tests.Core;

[Collection("ProcessState")]
public class ScriptTests
{
    [Fact]
    public void LoadRuntimeScripts_GlobalTopLevelFirst_WorkspaceKeysUseManifestNames()
    {
        using var dir = new TempCurrentDirectory();
        Directory.CreateDirectory("global/sub");
        File.WriteAllText("global/Walls.py", "global walls");
        File.WriteAllText("global/sub/Nested.py", "nested");
        string ws = Directory.CreateDirectory("cache/ws1").FullName;
        CoreManifestStore.Save(ws, new Dictionary<string, CoreManifestEntry>
        {
            ["id1"] = new CoreManifestEntry { Name = "Doors", File = "id1.py" },
            ["id2"] = new CoreManifestEntry { Name = "Lost", File = "id2.py" },
        });
        File.WriteAllText(Path.Combine(ws, "id1.py"), "doors");
        File.WriteAllText(Path.Combine(ws, "Loose.py"), "loose");
        File.WriteAllText("cache/Walls.py", "not in a workspace folder");

        // A folder given with a trailing separator gives the same names.
        var scripts = core::PythonScriptLoader.LoadRuntimeScripts(Path.GetFullPath("global") + Path.DirectorySeparatorChar, Path.GetFullPath("cache"));

        // Nested.py sits in a global subfolder and is not loaded. "Lost" has a manifest entry but
        // no file, so it is absent. Loose.py has no entry and keeps its file name. cache/Walls.py
        // lies in the cache root rather than a workspace folder, so it neither appears nor
        // replaces the global "Walls".
        Assert.Equal(new Dictionary<string, string>
        {
            ["Walls"] = "global walls",
            ["ws1/Doors"] = "doors",
            ["ws1/Loose"] = "loose",
        }, scripts);
    }

    /// <summary>
    /// Uses CRLF line endings, with every JSON line prefixed by "#" between the start and end
    /// markers.
    /// </summary>
    private const string Template = "# TOOL_META_START\r\n#   {\r\n#     \"name\": \"my_tool\",\r\n" +
        "#     \"tags\": [\"structural\", \"hvac\"]\r\n#   }\r\n# TOOL_META_END\r\nimport json\r\n";

    /// <summary>
    /// Tags given as a string still yield metadata but no tags. Broken JSON, a missing end marker
    /// or no block at all yield null metadata.
    /// </summary>
    [Theory]
    [InlineData(Template, "structural,hvac")]
    [InlineData("# TOOL_META_START\n# {\"tags\": \"hvac\"}\n# TOOL_META_END", "")]
    [InlineData("# TOOL_META_START\n# { broken\n# TOOL_META_END", null)]
    [InlineData("# TOOL_META_START\n# {\"tags\": [\"hvac\"]}", null)]
    [InlineData("import json", null)]
    public void ToolMeta_ParsesTheCommentedJsonBlock_AndItsTags(string code, string expectedTags)
    {
        var meta = ToolMetaParser.ExtractToolMeta(code);
        Assert.Equal(expectedTags == null, meta == null);
        // GetTags must return an empty sequence for null metadata, so the join gives "".
        Assert.Equal(expectedTags ?? "", string.Join(",", ToolMetaParser.GetTags(meta)));
    }
}
