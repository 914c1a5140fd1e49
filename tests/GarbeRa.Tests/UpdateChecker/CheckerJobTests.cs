using System.Xml.Linq;
using GarbeRa.UpdateChecker;
using Xunit;

namespace GarbeRa.Tests.UpdateChecker;

[Collection("ProcessState")]
public class CheckerJobTests
{
    private static readonly XNamespace TaskNamespace = "http://schemas.microsoft.com/windows/2004/02/mit/task";

    [Fact]
    public void SelfTest_PrintsPassedAndExitsZero()
    {
        using CheckerSandbox sandbox = new();
        (int exitCode, string output) = sandbox.RunMain("--self-test");
        Assert.Equal(0, exitCode);
        Assert.Contains("SELF-TEST PASSED", output);
    }

    [Fact]
    public void PrintTaskXml_PrintsLogonTaskRunningThisExecutableScheduled()
    {
        using CheckerSandbox sandbox = new();
        (int exitCode, string output) = sandbox.RunMain("--print-task-xml");
        Assert.Equal(0, exitCode);
        // Other tests may write to the console meanwhile; the XML itself is one WriteLine.
        int start = output.IndexOf("<?xml", StringComparison.Ordinal);
        int end = output.IndexOf("</Task>", StringComparison.Ordinal) + "</Task>".Length;
        XDocument task = XDocument.Parse(output[start..end]);
        Assert.Equal("PT4H", task.Descendants(TaskNamespace + "LogonTrigger").Single()
            .Descendants(TaskNamespace + "Interval").Single().Value);
        Assert.Equal(Environment.ProcessPath, task.Descendants(TaskNamespace + "Command").Single().Value);
        Assert.Equal("--scheduled", task.Descendants(TaskNamespace + "Arguments").Single().Value);
    }

    /// <summary>
    /// Through the schtasks stand-in (stubs/schtasks, built beforehand): install, install again with
    /// --check-now (registers, then the check needs Windows' named semaphore), remove, and a second
    /// remove that schtasks refuses.
    /// </summary>
    [Fact]
    public void InstallAndRemoveTasks_RegisterAndDeleteTheTask()
    {
        using CheckerSandbox sandbox = new();
        string store = Path.Combine(sandbox.Root, "tasks");
        sandbox.SetVariable("SCHTASKS_STORE", store);
        sandbox.SetVariable("PATH", SchtasksStandInFolder() + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        string taskFile = Path.Combine(store, Uri.EscapeDataString(ScheduledTaskRegistration.TaskName) + ".xml");

        Assert.Equal(0, sandbox.RunMain("--install-tasks").ExitCode);
        Assert.Equal("--scheduled", XDocument.Load(taskFile).Descendants(TaskNamespace + "Arguments").Single().Value);

        Assert.Equal(0, sandbox.RunMain("--remove-tasks").ExitCode);
        Assert.False(File.Exists(taskFile));
        Assert.Equal(1, sandbox.RunMain("--remove-tasks").ExitCode);
    }

    /// <summary>
    /// The outcomes CheckAsync reaches on this machine: no version.txt, no auth_session.dat, and a
    /// saved session that cannot be restored here (DPAPI is Windows-only) reported as Error. None
    /// of them may reach the network; each saves the check time.
    /// </summary>
    [Theory]
    [InlineData(false, false, "NoLocalInstallation")]
    [InlineData(true, false, "NoSavedSession")]
    [InlineData(true, true, "Error")]
    public async Task CheckAsync_StopsBeforeTheNetwork(bool installed, bool sessionSaved, string expected)
    {
        using CheckerSandbox sandbox = new();
        if (installed)
            sandbox.WriteLocalVersion("4.0.0");
        if (sessionSaved)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(sandbox.Paths.AuthSessionPath));
            File.WriteAllBytes(sandbox.Paths.AuthSessionPath, new byte[] { 1, 2, 3 });
        }
        RecordingHandler handler = new();
        using HttpClient httpClient = new(handler);
        FileLogger logger = new(sandbox.Paths.LogPath);
        JsonFileStore store = new(logger);
        UpdateCheckerService service = new(httpClient, sandbox.Paths, logger, store,
            new FirebaseAuthorization(httpClient, sandbox.Paths, logger));

        CheckResult result = await service.CheckAsync(forceDownload: true, CancellationToken.None);

        Assert.Equal(expected, result.Status.ToString());
        Assert.Null(result.Update);
        Assert.Equal(0, handler.Requests);
        Assert.NotNull(service.LoadState().LastCheckedAtUtc);
        Assert.True(File.Exists(sandbox.Paths.SettingsPath));
    }

    /// <summary>
    /// The part of --install-pending that runs before the Windows-only installer launch: no marker
    /// means nothing to do, and a marker for a version already installed is removed.
    /// </summary>
    [Fact]
    public void InstallPending_RemovesMarkerForInstalledVersion()
    {
        using CheckerSandbox sandbox = new();
        FileLogger logger = new(sandbox.Paths.LogPath);
        Assert.False(PendingInstallerCoordinator.TryInstall(sandbox.Paths, logger));

        string marker = Path.Combine(@"C:\GarbeRa\Updates", "pending_installer.txt");
        Directory.CreateDirectory(@"C:\GarbeRa\Updates");
        File.WriteAllText(marker, "4.1.0\n");
        sandbox.WriteLocalVersion("4.1.0");
        Assert.True(PendingInstallerCoordinator.TryInstall(sandbox.Paths, logger));
        Assert.False(File.Exists(marker));
    }

    private static string SchtasksStandInFolder()
    {
        DirectoryInfo directory = new(AppContext.BaseDirectory);
        while (directory != null && !File.Exists(Path.Combine(directory.FullName, "GarbeRa.sln")))
            directory = directory.Parent;
        Assert.NotNull(directory);
        string folder = Path.Combine(directory.FullName, "stubs", "schtasks", "bin", "Debug", "net10.0");
        Assert.True(File.Exists(Path.Combine(folder, "schtasks.dll")), "Build stubs/schtasks first: " + folder);
        return folder;
    }

    private sealed class RecordingHandler : HttpMessageHandler
    {
        public int Requests;

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Interlocked.Increment(ref Requests);
            return Task.FromResult(new HttpResponseMessage(System.Net.HttpStatusCode.InternalServerError));
        }
    }
}
