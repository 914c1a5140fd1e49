/*
 * Checks the update checker's rules: command-line parsing, numeric version comparison and the
 * plain-version filter, and reading Current from version.txt. ResolveAvailableUpdate's checks of a
 * release manifest against a target and bucket are covered too, as is JsonFileStore's fallback to
 * defaults. Only the store and version-file tests touch disk, each in its own temporary folder.
 */
using GarbeRa.UpdateChecker;
using Xunit;

namespace GarbeRa.Tests.UpdateChecker;

public class CheckerRuleTests
{
    private const string Bucket = "https://example.test/v0/b/pmm-test";

    [Theory]
    [InlineData(new string[0], "CheckNow,Interactive")]
    [InlineData(new[] { "--bogus" }, "")]
    [InlineData(new[] { "  --Check-Now ", "--DOWNLOAD", "--scheduled", "--scheduled" }, "CheckNow,ForceDownload,Scheduled")]
    public void Parse_DefaultsOnlyForEmptyListAndIgnoresCaseAndSpaces(string[] args, string expected)
    {
        CommandLineOptions options = CommandLineOptions.Parse(args);
        // Reflection casts every public property to bool and keeps the names of those set, sorted
        // ordinally so the joined string is stable. An empty list defaults to CheckNow and
        // Interactive, while an unknown flag sets nothing. Flags are trimmed and matched whatever
        // their case, and repeating one changes nothing.
        IEnumerable<string> set = typeof(CommandLineOptions).GetProperties()
            .Where(property => (bool)property.GetValue(options))
            .Select(property => property.Name)
            .Order(StringComparer.Ordinal);
        Assert.Equal(expected, string.Join(",", set));
    }

    /// <summary>
    /// Parts compare as numbers, so 3.10.0 is newer than 3.9.9. A two-part current version, a null
    /// current and a suffixed candidate all give false.
    /// </summary>
    [Theory]
    [InlineData("3.4.2", "3.5.0", true)]
    [InlineData("3.9.9", "3.10.0", true)]
    [InlineData("3.5.0", "3.4.2", false)]
    [InlineData("3.5", "3.5.0", false)]
    [InlineData(null, "4.0.0", false)]
    [InlineData("4.0.0", "4.1.0-beta", false)]
    public void IsNewer_ComparesNumerically(string current, string candidate, bool expected)
    {
        Assert.Equal(expected, Versioning.IsNewer(current, candidate));
    }

    /// <summary>
    /// Digit-and-dot versions pass, four parts included; the path-like value and null fail.
    /// </summary>
    [Theory]
    [InlineData("3.5.0", true)]
    [InlineData("4.0.0.12", true)]
    [InlineData("4.0.0\\..\\x", false)]
    [InlineData(null, false)]
    public void IsSafeVersion_AcceptsPlainDottedDigitsOnly(string version, bool expected)
    {
        Assert.Equal(expected, Versioning.IsSafeVersion(version));
    }

    /// <summary>
    /// The Current key is matched whatever its case and trimmed. A file never written, or a section
    /// without Current, gives null.
    /// </summary>
    [Theory]
    [InlineData(null, null)]
    [InlineData("[Version]\r\n  current = 4.2.0  \r\nOther=1\r\n", "4.2.0")]
    [InlineData("[Version]\r\nPrevious=4.2.0\r\n", null)]
    public void ReadLocalVersion_ReadsTheCurrentLine(string content, string expected)
    {
        string path = Path.Combine(Directory.CreateTempSubdirectory("garbera-version-").FullName, "version.txt");
        if (content != null)
            File.WriteAllText(path, content);
        Assert.Equal(expected, Versioning.ReadLocalVersion(path));
    }

    [Fact]
    public void ResolveAvailableUpdate_AcceptsAValidManifestWithLowercaseHash()
    {
        // The upper-case manifest hash comes back in lower case and the URL unchanged.
        AvailableUpdate update = UpdateCheckerService.ResolveAvailableUpdate("4.2.0", Manifest("4.2.0"), Bucket);
        Assert.Equal(new AvailableUpdate("4.2.0", Manifest("4.2.0").InstallerUrl, new string('a', 64), "2026-07-27T12:00:00Z", 1234), update);
    }

    /// <summary>
    /// Each row breaks one field of an otherwise valid manifest: another product or profile,
    /// version 3.9.0 or a suffixed one, and a target differing from the version. Also rejected are
    /// a size of 0 or 1073741825 (one byte past 1 GiB), a short hash, and a URL that is http, in
    /// another bucket, carries user info or a fragment, or names another version's installer.
    /// </summary>
    [Theory]
    [InlineData("product", "other")]
    [InlineData("profile", "emulator")]
    [InlineData("version", "3.9.0")]
    [InlineData("version", "4.2.0-beta")]
    [InlineData("target", "4.2.1")]
    [InlineData("size", "0")]
    [InlineData("size", "1073741825")]
    [InlineData("sha256", "abc")]
    [InlineData("url", "http://example.test/v0/b/pmm-test/o/GarbeRa-installer-v4.2.0.exe")]
    [InlineData("url", "https://example.test/v0/b/other/o/GarbeRa-installer-v4.2.0.exe")]
    [InlineData("url", "https://user@example.test/v0/b/pmm-test/o/GarbeRa-installer-v4.2.0.exe")]
    [InlineData("url", "https://example.test/v0/b/pmm-test/o/GarbeRa-installer-v4.2.0.exe#x")]
    [InlineData("url", "https://example.test/v0/b/pmm-test/o/GarbeRa-installer-v4.2.1.exe")]
    public void ResolveAvailableUpdate_RejectsAnyBadField(string field, string value)
    {
        // Manifest derives the URL from the version, so the version rows change both and still
        // fail.
        UpdateManifest manifest = Manifest(field == "version" ? value : "4.2.0");
        string target = field == "target" ? value : "*";
        switch (field)
        {
            case "product": manifest.Product = value; break;
            case "profile": manifest.Profile = value; break;
            case "size": manifest.Size = long.Parse(value); break;
            case "sha256": manifest.Sha256 = value; break;
            case "url": manifest.InstallerUrl = value; break;
        }
        Assert.Null(UpdateCheckerService.ResolveAvailableUpdate(target, manifest, Bucket));
    }

    [Fact]
    public void JsonFileStore_MissingFileGivesDefaultsAndIsCreatedOnlyWhenAsked()
    {
        string folder = Directory.CreateTempSubdirectory("garbera-store-").FullName;
        JsonFileStore store = new(new FileLogger(Path.Combine(folder, "log.txt")));
        string settingsPath = Path.Combine(folder, "sub", "settings.json");
        string statePath = Path.Combine(folder, "state.json");

        // The missing settings file is written with the factory's values, so the later load with
        // an empty factory still reads 7. The missing state file is not created, and its factory
        // value is returned.
        CheckerSettings settings = store.LoadOrDefault(settingsPath, () => new CheckerSettings { ReminderHours = 7 }, createWhenMissing: true);
        CheckerState state = store.LoadOrDefault(statePath, () => new CheckerState { AvailableVersion = "x" }, createWhenMissing: false);

        Assert.Equal(7, settings.ReminderHours);
        Assert.Equal(7, store.LoadOrDefault(settingsPath, () => new CheckerSettings(), createWhenMissing: false).ReminderHours);
        Assert.Equal("x", state.AvailableVersion);
        Assert.False(File.Exists(statePath));
    }

    /// <summary>
    /// Truncated JSON, a literal null and a wrongly typed value each give the factory's defaults
    /// and a [WARN] log line, and the file is left untouched.
    /// </summary>
    [Theory]
    [InlineData("{ \"ReminderHours\": ")]
    [InlineData("null")]
    [InlineData("{ \"ReminderHours\": \"many\" }")]
    public void JsonFileStore_CorruptFileGivesDefaultsIsLoggedAndKept(string content)
    {
        string folder = Directory.CreateTempSubdirectory("garbera-store-").FullName;
        string logPath = Path.Combine(folder, "log.txt");
        string path = Path.Combine(folder, "settings.json");
        File.WriteAllText(path, content);

        CheckerSettings settings = new JsonFileStore(new FileLogger(logPath))
            .LoadOrDefault(path, () => new CheckerSettings { ReminderHours = 3 }, createWhenMissing: true);

        Assert.Equal(3, settings.ReminderHours);
        Assert.Equal(content, File.ReadAllText(path));
        Assert.Contains("[WARN]", File.ReadAllText(logPath));
    }

    /// <summary>
    /// A valid manifest for the given version: a 64-character upper-case hash and an installer URL
    /// inside Bucket whose encoded path names that version.
    /// </summary>
    private static UpdateManifest Manifest(string version) => new()
    {
        Product = "garbera",
        Profile = "test",
        Size = 1234,
        Version = version,
        InstallerUrl = $"{Bucket}/o/releases%2FGarbeRa-installer-v{version}.exe",
        PublishedAt = "2026-07-27T12:00:00Z",
        Sha256 = new string('A', 64)
    };
}
