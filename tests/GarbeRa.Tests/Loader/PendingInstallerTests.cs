/*
 * Checks the pending_installer.txt marker in the Updates folder against the installed version: a
 * strictly newer version is kept and returned, while an equal or older one is deleted.
 */
using GarbeRa;
using Xunit;

namespace GarbeRa.Tests.Loader;

[Collection("ProcessState")]
public class PendingInstallerTests
{
    private const string Updates = @"C:\GarbeRa\Updates";
    private static readonly string Marker = Path.Combine(Updates, "pending_installer.txt");

    [Theory]
    [InlineData(" 4.2.0\n", "4.2.0", true)]
    [InlineData("4.1.0", "", false)]
    public void PendingVersionIfNewer_ReturnsNewerAndDeletesStaleMarkers(string marker, string expected, bool markerKept)
    {
        using var dir = new TempCurrentDirectory();
        // With no marker file the answer is an empty string.
        Assert.Equal("", InstallerAutoUpdater.GetPendingInstallerVersionIfNewer("4.1.0"));
        Directory.CreateDirectory(Updates);
        File.WriteAllText(Marker, marker);
        // " 4.2.0\n" is trimmed to 4.2.0; "4.1.0" equals the current version, so it gives "" and
        // the marker is removed.
        Assert.Equal(expected, InstallerAutoUpdater.GetPendingInstallerVersionIfNewer("4.1.0"));
        Assert.Equal(markerKept, File.Exists(Marker));
    }

    /// <summary>
    /// With no version files ConfigReader reports 1.0.0, so a 1.0.0 marker is deleted while 4.2.0
    /// is kept. TryLaunch returns false in both rows.
    /// </summary>
    [Theory]
    [InlineData("1.0.0", false)]
    [InlineData("4.2.0", true)]
    public void PendingInstallerLauncher_SkipsStaleMarkersAndMissingInstallers(string marker, bool markerKept)
    {
        using var dir = new TempCurrentDirectory();
        ConfigReader.InvalidateCache();
        Directory.CreateDirectory(Updates);
        File.WriteAllText(Marker, marker);
        Assert.False(PendingInstallerLauncher.TryLaunch("test"));
        Assert.Equal(markerKept, File.Exists(Marker));
    }
}
