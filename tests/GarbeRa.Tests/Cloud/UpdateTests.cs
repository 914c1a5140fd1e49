/*
 * Tests both update paths against files served by the cloud backend. InstallerAutoUpdater stages
 * an installer only when the user has update access, the manifest passes validation and the
 * download matches its SHA-256; FirebaseUpdateService finds newer Core DLLs per installed Revit
 * year and stages them with a batch file and a pending marker. Both write to the same Updates
 * folder, which each test inspects.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Xunit;

namespace GarbeRa.Tests.Cloud;

[Collection("ProcessState")]
public class UpdateTests
{
    /// <summary>
    /// Bucket and object together form the manifest URL below, its slash encoded as %2F; writing
    /// them through the admin port changes what the product downloads.
    /// </summary>
    private const string Bucket = "YOUR_STORAGE_BUCKET";
    private const string ManifestObject = "distribution/latest-version.json";
    private const string ManifestUrl = "https://firebasestorage.googleapis.com/v0/b/YOUR_STORAGE_BUCKET/o/distribution%2Flatest-version.json?alt=media";
    private static readonly string Updates = @"C:\GarbeRa\Updates";

    [Fact]
    public async Task InstallerAutoUpdater_StagesAVerifiedInstaller()
    {
        using var dir = new TempCurrentDirectory();
        // Clearing the config cache makes the updater read configuration anew for this test.
        ConfigReader.InvalidateCache();
        await CloudStandIn.GrantAliceUpdateAccessAsync();
        CloudStandIn.Use(await CloudStandIn.SignInAsync("alice@example.com", "alice-pass-1"));
        // The manifest is read straight from storage so its sha256 can be compared with the staged
        // file.
        var manifest = JsonNode.Parse(await CloudStandIn.DownloadAsync(ManifestUrl))!;

        Assert.Equal("4.2.0", await InstallerAutoUpdater.GetAvailableInstallerVersionAsync());
        await InstallerAutoUpdater.CheckAndDownloadInstallerUpdateAsync();

        byte[] staged = File.ReadAllBytes(Path.Combine(Updates, "GarbeRa-installer-v4.2.0.exe"));
        Assert.Equal((string)manifest["sha256"], Convert.ToHexStringLower(SHA256.HashData(staged)));
        // A staged 4.2.0 counts as pending against an installed 4.0.0.
        Assert.Equal("4.2.0", InstallerAutoUpdater.GetPendingInstallerVersionIfNewer("4.0.0"));
        Assert.Equal(new[] { "GarbeRa-installer-v4.2.0.exe", "pending_installer.txt" },
            Directory.GetFiles(Updates).Select(Path.GetFileName).Order());
    }

    [Theory]
    [InlineData("bob@example.com", "bob-pass-1", null, null)] // /me/update-access refuses
    [InlineData("alice@example.com", "alice-pass-1", "product", "other")] // a manifest that fails validation
    [InlineData("alice@example.com", "alice-pass-1", "sha256", "0000000000000000000000000000000000000000000000000000000000000000")]
    public async Task InstallerAutoUpdater_StagesNothingWithoutAVerifiedInstaller(string email, string password, string field, string value)
    {
        using var dir = new TempCurrentDirectory();
        ConfigReader.InvalidateCache();
        await CloudStandIn.GrantAliceUpdateAccessAsync();
        CloudStandIn.Use(await CloudStandIn.SignInAsync(email, password));
        byte[] original = await CloudStandIn.DownloadAsync(ManifestUrl);
        var manifest = JsonNode.Parse(original)!;
        // A null field leaves the manifest unchanged, so the first row tests only the access
        // refusal; the others overwrite one field so validation or the hash check must fail.
        if (field != null) manifest[field] = value;
        await CloudStandIn.PutObjectAsync(Bucket, ManifestObject, Encoding.UTF8.GetBytes(manifest.ToJsonString()));
        // The original manifest is restored in finally so a failing run can't leave the altered
        // one for later tests.
        try { await InstallerAutoUpdater.CheckAndDownloadInstallerUpdateAsync(); }
        finally { await CloudStandIn.PutObjectAsync(Bucket, ManifestObject, original); }

        Assert.Empty(Directory.Exists(Updates) ? Directory.GetFiles(Updates) : Array.Empty<string>());
    }

    [Fact]
    public async Task FirebaseUpdateService_FindsCoreUpdatesPerInstalledYearAndStagesThem()
    {
        using var dir = new TempCurrentDirectory();
        // Pinning the installed version at 4.0.0 makes 4.2.0 newer and 3.9.0 older, so only two
        // years qualify.
        ConfigReader.SetVersion("4.0.0");
        CloudStandIn.Use(await CloudStandIn.SignInAsync("alice@example.com", "alice-pass-1"));
        // 2021 and 2022 have 4.2.0, 2023 only 3.9.0, 2024 no document; 2025 is not installed.
        foreach (string year in new[] { "2021", "2022", "2023", "2024" })
            Directory.CreateDirectory(Path.Combine("C:\\ProgramData\\Autodesk\\Revit\\Addins", year, "GarbeRa_" + year));
        var service = new FirebaseUpdateService();

        var updates = await service.GetAvailableUpdatesAsync();

        Assert.Equal(new[] { ("2021", "4.2.0", "4.0.0"), ("2022", "4.2.0", "4.0.0") },
            updates.Select(u => (u.RevitVersion, u.Version, u.CurrentVersion)));
        Assert.True(await service.InstallAllCoreDllsAsync(updates));
        foreach (var update in updates)
        {
            var fields = update.FirebaseDocument["fields"];
            byte[] dll = File.ReadAllBytes(Path.Combine(Updates, "Core_" + update.RevitVersion + ".dll"));
            // The hash each staged DLL must match comes from its Firestore document's
            // fields.sha256.stringValue.
            Assert.Equal((string)fields["sha256"]["stringValue"], Convert.ToHexStringLower(SHA256.HashData(dll)));
        }
        string bat = File.ReadAllText(Path.Combine(Updates, "update_core.bat"));
        Assert.Contains("GarbeRa_2021", bat);
        Assert.Contains("GarbeRa_2022", bat);
        Assert.True(File.Exists(Path.Combine(Updates, "pending_core.txt")));
    }

    [Fact]
    public async Task FirebaseUpdateService_TamperedDownloadStagesNoBatch()
    {
        using var dir = new TempCurrentDirectory();
        ConfigReader.SetVersion("4.0.0");
        CloudStandIn.Use(await CloudStandIn.SignInAsync("alice@example.com", "alice-pass-1"));
        Directory.CreateDirectory(Path.Combine("C:\\ProgramData\\Autodesk\\Revit\\Addins", "2021", "GarbeRa_2021"));
        var service = new FirebaseUpdateService();
        var update = Assert.Single(await service.GetAvailableUpdatesAsync());
        // Replacing the expected hash on the single 2021 update makes the downloaded DLL fail
        // verification.
        update.FirebaseDocument["fields"]["sha256"]["stringValue"] = new string('0', 64);

        Assert.False(await service.InstallAllCoreDllsAsync(new() { update }));
        // An empty update list also reports false, so true means something was actually staged.
        Assert.False(await service.InstallAllCoreDllsAsync(new()));
        // Neither the batch file nor the pending marker may be written when verification fails.
        Assert.False(File.Exists(Path.Combine(Updates, "update_core.bat")));
        Assert.False(File.Exists(Path.Combine(Updates, "pending_core.txt")));
    }
}
