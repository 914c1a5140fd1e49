/*
 * Calls CoreInitializer.Initialize once with a new UIControlledApplication, after resetting its
 * private _initialized flag. It then checks that the hotkey event and the events behind
 * MCPListenerCommand and PostLoginInitializer exist and can be raised. Once the API thread goes
 * idle, it checks that version.py and version.txt in the scripts folder have been rewritten.
 */
extern alias core;
using Autodesk.Revit.UI;
using System.Reflection;
using Xunit;

namespace GarbeRa.Tests.Core;

[Collection("ProcessState")]
public class CoreInitializerTests
{
    [Fact]
    public void Initialize_CreatesTheExternalEvents_AndNormalizesVersionFiles()
    {
        using var dir = new TempCurrentDirectory();
        string scripts = Directory.CreateDirectory(@"C:\GarbeRa\PythonScripts").FullName;
        File.WriteAllText(Path.Combine(scripts, "version.py"), "__version__ = \"2.3.1\"\nstale = 1\n");
        File.WriteAllText(Path.Combine(scripts, "links.py"), "__docs__ = \"https://docs.example\"\n");
        File.WriteAllText(Path.Combine(scripts, "manage_memory.py"), "");
        // Initialize runs once per process; this test needs the first run.
        typeof(core::CoreInitializer).GetField("_initialized", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, false);

        core::CoreInitializer.Initialize(new UIControlledApplication(), null, null, null, null);

        Assert.NotNull(core::HotKeyManager.GetEvent());
        Assert.True(core::MCPListenerCommand.TriggerExecution());
        Assert.True(core::PostLoginInitializer.RequestInitialize());
        // WaitForIdle must return true within ten seconds. The file checks below read what the
        // queued work wrote, so they depend on it having finished.
        Assert.True(ApiThread.WaitForIdle(TimeSpan.FromSeconds(10)));
        // version.py keeps its __version__ line, loses the stale line, gains a __user_type__ line
        // and takes the __docs__ line from links.py. Replacing CRLF lets the compare pass on
        // either line ending.
        Assert.Equal("__version__ = \"2.3.1\"\n__user_type__ = \"developer\"\n__docs__ = \"https://docs.example\"\n",
            File.ReadAllText(Path.Combine(scripts, "version.py")).Replace("\r\n", "\n"));
        // version.txt is written in an INI form carrying the version read from version.py.
        Assert.Equal("[Version]\nCurrent=2.3.1\n", File.ReadAllText(Path.Combine(scripts, "version.txt")).Replace("\r\n", "\n"));
    }
}
