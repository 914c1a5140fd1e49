using System.Text.Json.Serialization;

namespace GarbeRa.UpdateChecker;

/// <summary>
/// The sign-in the Loader persists (its PersistentAuthSessionStore writes it; the checker only
/// reads it). The file format, shared by both sides:
/// <list type="bullet">
/// <item>File: %APPDATA%\GarbeRa\test\auth_session.dat, i.e.
/// Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + \GarbeRa\ + profile id
/// ("test") + \auth_session.dat (the Loader's PluginPaths.AuthSessionFilePath).</item>
/// <item>Content: the raw bytes (no Base64, no header) returned by
/// ProtectedData.Protect(json, entropy, DataProtectionScope.CurrentUser).</item>
/// <item>json: the UTF-8 bytes (no BOM) of one JSON object with the camelCase string properties
/// "email", "uid" and "refreshToken", e.g. {"email":"a@b.c","uid":"U1","refreshToken":"R1"};
/// readers ignore other properties and match names case-insensitively.</item>
/// <item>entropy: the raw bytes of the file .entropy in the same folder (PluginPaths.EntropyFilePath)
/// when it exists and is not empty; otherwise null (no entropy).</item>
/// </list>
/// A session without uid or refreshToken counts as no saved session.
/// </summary>
internal sealed class PersistentAuthSession
{
    [JsonPropertyName("uid")]
    public string? Uid { get; set; }

    [JsonPropertyName("refreshToken")]
    public string? RefreshToken { get; set; }
}
