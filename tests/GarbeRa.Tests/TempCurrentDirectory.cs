using Xunit;

namespace GarbeRa.Tests;

/// <summary>
/// The product's C:\GarbeRa\... paths are relative file names on Linux: each test that touches
/// them runs in a fresh temporary current directory. Tests that change process-wide state
/// (current directory, SharedState) share this collection so they don't run in parallel.
/// </summary>
public sealed class TempCurrentDirectory : IDisposable
{
    private readonly string _previous;
    public string Path { get; }

    public TempCurrentDirectory()
    {
        _previous = Directory.GetCurrentDirectory();
        Path = Directory.CreateTempSubdirectory("garbera-test-").FullName;
        Directory.SetCurrentDirectory(Path);
    }

    public void Dispose()
    {
        Directory.SetCurrentDirectory(_previous);
        try { Directory.Delete(Path, true); } catch { }
    }
}

[CollectionDefinition("ProcessState", DisableParallelization = true)]
public sealed class ProcessStateCollection
{
}
