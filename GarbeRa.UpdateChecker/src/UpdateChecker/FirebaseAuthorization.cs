using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using GarbeRa.Generated;

namespace GarbeRa.UpdateChecker;

/// <summary>
/// Restores the Loader's saved sign-in without user interaction and asks the backend which update
/// this account may install.
/// </summary>
internal sealed class FirebaseAuthorization
{
    private readonly HttpClient _httpClient;
    private readonly AppPaths _paths;
    private readonly FileLogger _logger;

    public FirebaseAuthorization(HttpClient httpClient, AppPaths paths, FileLogger logger)
    {
        _httpClient = httpClient;
        _paths = paths;
        _logger = logger;
    }

    /// <summary>
    /// Null when there is no usable saved session: no file, a file this user cannot decrypt or
    /// parse, a refresh the token service refuses, or a refreshed user that is not the saved one.
    /// Network failures are thrown, so the check reports an error instead.
    /// </summary>
    public async Task<RestoredSession?> RestoreSessionAsync(CancellationToken cancellationToken)
    {
        PersistentAuthSession? saved = LoadSavedSession();
        if (saved is null)
            return null;

        using FormUrlEncodedContent content = new(new Dictionary<string, string>
        {
            ["grant_type"] = "refresh_token",
            ["refresh_token"] = saved.RefreshToken!
        });
        using HttpResponseMessage response = await _httpClient.PostAsync(
            EnvironmentConfig.SecureTokenBaseUrl + "/token?key=" + EnvironmentConfig.FirebaseApiKey,
            content,
            cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            _logger.Warn($"Saved session could not be refreshed: HTTP {(int)response.StatusCode}.");
            return null;
        }

        using JsonDocument document = JsonDocument.Parse(
            await response.Content.ReadAsStringAsync(cancellationToken));
        string? idToken = ReadString(document.RootElement, "id_token");
        string? userId = ReadString(document.RootElement, "user_id");
        if (string.IsNullOrEmpty(idToken))
        {
            _logger.Warn("Saved session refresh returned no ID token.");
            return null;
        }

        if (!string.IsNullOrEmpty(userId) && userId != saved.Uid)
        {
            _logger.Warn("Refreshed user does not match the saved session.");
            return null;
        }

        return new RestoredSession(saved.Uid!, idToken);
    }

    /// <summary>
    /// GET {ApiBaseUrl}/me/update-access, judged like the Loader's UpdateAccessPolicy.Allows and
    /// InstallerAutoUpdater.AllowedVersion: product "garbera", this profile, the session's uid,
    /// status "active", allowed a JSON true, and a string targetVersion that is empty (any version,
    /// returned as "*") or parses with major version 4 or higher. HTTP errors are thrown.
    /// </summary>
    public async Task<UpdateAccess> GetUpdateAccessAsync(RestoredSession session, CancellationToken cancellationToken)
    {
        using HttpRequestMessage request = new(
            HttpMethod.Get,
            EnvironmentConfig.ApiBaseUrl.TrimEnd('/') + "/me/update-access");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.IdToken);
        using HttpResponseMessage response = await _httpClient.SendAsync(request, cancellationToken);
        response.EnsureSuccessStatusCode();

        using JsonDocument document = JsonDocument.Parse(
            await response.Content.ReadAsStringAsync(cancellationToken));
        JsonElement body = document.RootElement;
        string? targetVersion = ReadString(body, "targetVersion");
        bool allowed = body.TryGetProperty("allowed", out JsonElement allowedElement) &&
                       allowedElement.ValueKind == JsonValueKind.True;

        if (ReadString(body, "product") != "garbera" ||
            ReadString(body, "profile") != EnvironmentConfig.ActiveProfileId ||
            ReadString(body, "uid") != session.Uid ||
            ReadString(body, "status") != "active" ||
            !allowed ||
            targetVersion is null ||
            (targetVersion.Length > 0 &&
             !(Version.TryParse(targetVersion, out Version? version) && version.Major >= 4)))
        {
            _logger.Info("Update access denied for this account.");
            return new UpdateAccess(false, null);
        }

        return new UpdateAccess(true, targetVersion.Length == 0 ? "*" : targetVersion);
    }

    /// <summary>
    /// Reads auth_session.dat in the format described on PersistentAuthSession. DPAPI is
    /// Windows-only; elsewhere Unprotect throws PlatformNotSupportedException to the caller.
    /// </summary>
    private PersistentAuthSession? LoadSavedSession()
    {
        if (!File.Exists(_paths.AuthSessionPath))
        {
            _logger.Info("No saved GarbeRa session.");
            return null;
        }

        byte[] protectedBytes = File.ReadAllBytes(_paths.AuthSessionPath);
        byte[]? entropy = File.Exists(_paths.EntropyPath) ? File.ReadAllBytes(_paths.EntropyPath) : null;
        if (entropy is { Length: 0 })
            entropy = null;

        PersistentAuthSession? session;
        try
        {
            byte[] json = ProtectedData.Unprotect(protectedBytes, entropy, DataProtectionScope.CurrentUser);
            session = JsonSerializer.Deserialize(json, CheckerJsonContext.Default.PersistentAuthSession);
        }
        catch (Exception exception) when (exception is CryptographicException or JsonException)
        {
            _logger.Warn($"Saved session is unreadable: {exception.GetType().Name}: {exception.Message}");
            return null;
        }

        if (session is null ||
            string.IsNullOrWhiteSpace(session.Uid) ||
            string.IsNullOrWhiteSpace(session.RefreshToken))
        {
            _logger.Warn("Saved session is incomplete.");
            return null;
        }

        return session;
    }

    /// <summary>Null unless the property is a JSON string.</summary>
    private static string? ReadString(JsonElement body, string name) =>
        body.ValueKind == JsonValueKind.Object &&
        body.TryGetProperty(name, out JsonElement value) &&
        value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;
}
