/*
 * Checks how ConfigReader reads and writes the version and user type kept in version.txt and
 * version.py, each test inside a fresh temporary current directory. ConfigReader caches what it
 * reads, so every test calls InvalidateCache after laying out files and before the first read.
 */
using GarbeRa;
using Xunit;

namespace GarbeRa.Tests.Loader;

[Collection("ProcessState")]
public class ConfigReaderTests
{
    private static void Write(string path, string content)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, content);
    }

    [Fact]
    public void DefaultVersionPyThenSetVersion_WritesBothFilesAndKeepsOtherKeys()
    {
        using var dir = new TempCurrentDirectory();
        ConfigReader.InvalidateCache();

        Assert.True(ConfigReader.CreateDefaultVersionPy("4.1.0", "admin"));
        Assert.Equal("4.1.0", ConfigReader.GetVersion());
        Assert.Equal("admin", ConfigReader.GetUserType());

        Assert.True(ConfigReader.SetVersion("4.2.0"));
        Assert.Equal("4.2.0", ConfigReader.GetVersion());
        // version.txt is rewritten whole as a [Version] section with a single Current line, ending
        // in the platform newline.
        Assert.Equal("[Version]" + Environment.NewLine + "Current=4.2.0" + Environment.NewLine, File.ReadAllText(PluginPaths.VersionTxtPath));
        string py = File.ReadAllText(PluginPaths.VersionPyPath);
        Assert.Contains("__version__ = \"4.2.0\"", py);
        Assert.Contains("__user_type__ = \"admin\"", py);
        Assert.Equal("https://portal.backend.example/signup", ConfigReader.GetSignUpUrl());
    }

    /// <summary>
    /// Rows trace the fallback order: a Current key in version.txt wins, matched whatever its case
    /// and with spaces trimmed ("CURRENT = 4.3.0 " gives 4.3.0). A section without Current falls
    /// through to __version__ in version.py. A version.py without __version__, or no files at all,
    /// yields "1.0.0".
    /// </summary>
    [Theory]
    [InlineData("[Version]\nCURRENT = 4.3.0 \n", "__version__ = '4.0.0'", "4.3.0")]
    [InlineData("[Version]\nPrevious=4.3.0\n", "__version__ = \"4.0.0\"", "4.0.0")]
    [InlineData(null, "__version__ = \"4.0.5\"", "4.0.5")]
    [InlineData(null, "__user_type__ = \"x\"", "1.0.0")]
    [InlineData(null, null, "1.0.0")]
    public void GetVersion_PrefersVersionTxtThenVersionPyThenDefault(string txt, string py, string expected)
    {
        using var dir = new TempCurrentDirectory();
        if (txt != null) Write(PluginPaths.VersionTxtPath, txt);
        if (py != null) Write(PluginPaths.VersionPyPath, py);
        ConfigReader.InvalidateCache();
        Assert.Equal(expected, ConfigReader.GetVersion());
    }

    /// <summary>
    /// Existing assignments keep their own quotes and only their value changes ('user' becomes
    /// 'pro'). Other lines stay as they were. With no assignment, a double-quoted line is appended
    /// after a newline, and the file is created when missing.
    /// </summary>
    [Theory]
    [InlineData(null, "__user_type__ = \"pro\"\n")]
    [InlineData("a = 1", "a = 1\n__user_type__ = \"pro\"\n")]
    [InlineData("__user_type__ = 'user'\nx = 2\n__user_type__ = \"old\"\n", "__user_type__ = 'pro'\nx = 2\n__user_type__ = \"pro\"\n")]
    public void SetUserType_ReplacesEveryOccurrenceOrAppends(string before, string after)
    {
        using var dir = new TempCurrentDirectory();
        if (before != null) Write(PluginPaths.VersionPyPath, before);
        ConfigReader.InvalidateCache();
        Assert.True(ConfigReader.SetUserType("pro"));
        Assert.Equal(after, File.ReadAllText(PluginPaths.VersionPyPath));
        Assert.Equal("pro", ConfigReader.GetUserType());
    }

    [Fact]
    public void GetVersion_ServesTheCacheUntilInvalidated()
    {
        using var dir = new TempCurrentDirectory();
        Write(PluginPaths.VersionPyPath, "__version__ = \"4.0.0\"");
        ConfigReader.InvalidateCache();
        Assert.Equal("4.0.0", ConfigReader.GetVersion());

        Write(PluginPaths.VersionPyPath, "__version__ = \"4.9.0\"");
        // The file now says 4.9.0, yet the cached 4.0.0 is still served until InvalidateCache.
        Assert.Equal("4.0.0", ConfigReader.GetVersion());
        ConfigReader.InvalidateCache();
        Assert.Equal("4.9.0", ConfigReader.GetVersion());
    }
}
