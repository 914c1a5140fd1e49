/*
 * Decides whether a newer GarbeRa installer is assigned to the signed-in user and, on request,
 * downloads and verifies it. CheckAsync loads settings and the persisted state, reads the local
 * version, restores the saved session, asks the backend which version is allowed, fetches the
 * manifest and validates it with ResolveAvailableUpdate, then optionally downloads through
 * DownloadAsync with size and SHA-256 checks. Each result, including errors, goes through
 * Complete, which stamps the check time and writes the state file. Caller-requested cancellation
 * is rethrown rather than turned into an Error result.
 */
using System.Net.Http.Headers;
using System.Text.Json;

namespace GarbeRa.UpdateChecker;

internal sealed class UpdateCheckerService
{
    /// <summary>
    /// Compile-time copy of the configured bucket base, used as the default allowed prefix for
    /// installer URLs.
    /// </summary>
    private const string InstallerBaseUrl = GarbeRa.Generated.EnvironmentConfig.InstallerBucketBaseUrl;

    private readonly HttpClient _httpClient;
    private readonly AppPaths _paths;
    private readonly FileLogger _logger;
    private readonly JsonFileStore _store;
    private readonly FirebaseAuthorization _authorization;

    public UpdateCheckerService(HttpClient httpClient, AppPaths paths, FileLogger logger, JsonFileStore store, FirebaseAuthorization authorization)
    {
        _httpClient = httpClient;
        _paths = paths;
        _logger = logger;
        _store = store;
        _authorization = authorization;
    }

    /// <summary>
    /// forceDownload makes the check download even when settings.AutoDownload is off. Any exception
    /// other than caller-requested cancellation becomes a CheckStatus.Error result.
    /// </summary>
    public async Task<CheckResult> CheckAsync(bool forceDownload, CancellationToken cancellationToken)
    {
        // Loaded before the try block so the catch handler can still save state. Settings are
        // written with defaults when missing; state is only written later by Complete.
        var settings = _store.LoadOrDefault(_paths.SettingsPath, () => new CheckerSettings(), createWhenMissing: true);
        var state = _store.LoadOrDefault<CheckerState>(_paths.StatePath, () => new CheckerState(), createWhenMissing: false);
        try
        {
            var currentVersion = Versioning.ReadLocalVersion(_paths.LocalVersionPath);
            if (string.IsNullOrWhiteSpace(currentVersion))
            {
                // Even early exits go through Complete, so LastCheckedAtUtc and the state file are
                // updated on every outcome.
                return Complete(state, new CheckResult(CheckStatus.NoLocalInstallation, "No se encontró una instalación local de GarbeRa.", null, null));
            }

            var session = await _authorization.RestoreSessionAsync(cancellationToken);
            if (session is null)
            {
                return Complete(state, new CheckResult(CheckStatus.NoSavedSession, "Abre GarbeRa e inicia sesión al menos una vez para activar las comprobaciones.", null, null));
            }
            var access = await _authorization.GetUpdateAccessAsync(session, cancellationToken);
            // An allowed response with a blank target is treated as not allowed. A target of "*"
            // accepts whatever the manifest offers; any other value pins one exact version.
            if (!access.Allowed || string.IsNullOrWhiteSpace(access.TargetVersion))
            {
                return Complete(state, new CheckResult(CheckStatus.NotAllowed, "Tu cuenta no tiene una actualización asignada.", null, null));
            }

            // The signed backend assignment is authoritative. The manifest only supplies the
            // latest version and its matching artifact; an unavailable broad manifest must
            // not override an authorized fixed test release.
            UpdateManifest? latestManifest = null;
            // The filter swallows manifest errors only for a pinned target; with "*" the exception
            // reaches the outer catch and the check ends as Error. With a pinned target and no
            // manifest, ResolveAvailableUpdate receives null and returns null, so the check
            // reports UpToDate.
            try
            {
                latestManifest = await LoadManifestAsync(settings.ManifestUrl, cancellationToken);
            }
            catch (Exception exception) when (access.TargetVersion != "*")
            {
                _logger.Warn($"Latest manifest could not be loaded for fixed target {access.TargetVersion}: {exception.GetType().Name}: {exception.Message}");
            }
            var available = ResolveAvailableUpdate(access.TargetVersion, latestManifest);

            // When nothing valid and newer is offered, all cached offer fields are cleared so a
            // stale version is not shown later.
            if (available is null || !Versioning.IsNewer(currentVersion, available.Version))
            {
                state.AvailableVersion = null;
                state.InstallerUrl = null;
                state.Sha256 = null;
                state.DownloadedInstallerPath = null;
                state.DownloadStatus = null;
                return Complete(state, new CheckResult(CheckStatus.UpToDate, $"GarbeRa {currentVersion} está actualizado.", null, null));
            }

            // A verified installer for another preview must never make a later version look
            // as if it were already available.
            if (!string.Equals(state.AvailableVersion, available.Version, StringComparison.Ordinal))
            {
                state.DownloadedInstallerPath = null;
                state.DownloadStatus = null;
            }
            // Written before any download attempt, so if the download throws, the outer catch
            // still saves these fields along with the Error result.
            state.AvailableVersion = available.Version;
            state.InstallerUrl = available.InstallerUrl;
            state.Sha256 = available.Sha256;

            string? downloadedPath = null;
            if (forceDownload || settings.AutoDownload)
            {
                if (string.IsNullOrWhiteSpace(available.Sha256))
                {
                    state.DownloadStatus = "sha256_missing";
                    _logger.Warn($"Installer v{available.Version} was not downloaded because its manifest has no SHA-256.");
                }
                else
                {
                // DownloadAsync throws on any size or hash mismatch, in which case "verified" is
                // never recorded.
                downloadedPath = await DownloadAsync(available, cancellationToken);
                state.DownloadedInstallerPath = downloadedPath;
                state.DownloadStatus = "verified";
                }
            }

            // Three outcomes: downloaded; a download was wanted but skipped for lack of a hash; or
            // merely available.
            var message = downloadedPath is not null
                ? $"GarbeRa {available.Version} se ha descargado y está listo para instalar manualmente."
                : ((forceDownload || settings.AutoDownload) && state.DownloadStatus == "sha256_missing"
                    ? $"GarbeRa {available.Version} está disponible, pero no se descargó porque el manifiesto no incluye su huella SHA-256."
                    : $"GarbeRa {available.Version} está disponible.");
            return Complete(state, new CheckResult(CheckStatus.UpdateAvailable, message, available, downloadedPath));
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { throw; }
        catch (Exception exception)
        {
            // A timeout or other OperationCanceledException that the caller did not request also
            // lands here and becomes Error.
            _logger.Error($"Update check failed: {exception.GetType().Name}: {exception.Message}");
            return Complete(state, new CheckResult(CheckStatus.Error, "No se pudo comprobar si hay actualizaciones.", null, null));
        }
    }

    /// <summary>
    /// These helpers use the same paths and default factories as CheckAsync, so callers see the
    /// same files.
    /// </summary>
    public CheckerSettings LoadSettings() => _store.LoadOrDefault(_paths.SettingsPath, () => new CheckerSettings(), createWhenMissing: true);

    public CheckerState LoadState() => _store.LoadOrDefault<CheckerState>(_paths.StatePath, () => new CheckerState(), createWhenMissing: false);

    public void SaveState(CheckerState state) => _store.Save(_paths.StatePath, state);

    internal static AvailableUpdate? ResolveAvailableUpdate(string targetVersion, UpdateManifest? manifest, string? bucketBase = null)
    {
        // Only a null argument takes the default; an empty or blank string is kept and then
        // rejected below.
        bucketBase ??= InstallerBaseUrl;
        if (manifest?.Product != "garbera" || manifest.Profile != "test"
            || !Versioning.IsSafeVersion(manifest.Version) || !Version.TryParse(manifest.Version, out var latestVersion)
            || latestVersion.Major < 4 || (targetVersion != "*" && targetVersion != manifest.Version)
            || manifest.Size <= 0 || manifest.Size > 1024L * 1024 * 1024
            || manifest.Sha256 is null || !System.Text.RegularExpressions.Regex.IsMatch(manifest.Sha256, "^[a-fA-F0-9]{64}$")
            || string.IsNullOrWhiteSpace(bucketBase)
            || !Uri.TryCreate(manifest.InstallerUrl, UriKind.Absolute, out var uri)
            || uri.Scheme != Uri.UriSchemeHttps || !string.IsNullOrEmpty(uri.UserInfo) || !string.IsNullOrEmpty(uri.Fragment)
            || !uri.AbsoluteUri.StartsWith(bucketBase.TrimEnd('/') + "/o/", StringComparison.Ordinal)
            || !Uri.UnescapeDataString(uri.AbsolutePath).EndsWith($"/GarbeRa-installer-v{manifest.Version}.exe", StringComparison.Ordinal))
        {
            return null;
        }
        // The hash is normalised to lowercase before it is stored and compared.
        return new AvailableUpdate(manifest.Version, manifest.InstallerUrl, manifest.Sha256.ToLowerInvariant(), manifest.PublishedAt, manifest.Size);
    }

    /// <summary>
    /// A relative or non-HTTPS URL throws InvalidOperationException, which for a "*" target ends
    /// the check as Error.
    /// </summary>
    private async Task<UpdateManifest?> LoadManifestAsync(string manifestUrl, CancellationToken cancellationToken)
    {
        if (!Uri.TryCreate(manifestUrl, UriKind.Absolute, out var manifestUri) || manifestUri.Scheme != Uri.UriSchemeHttps)
        {
            throw new InvalidOperationException("The update manifest URL must use HTTPS.");
        }

        var uri = new UriBuilder(manifestUri);
        // A timestamp query parameter plus no-cache and no-store headers keep caches from serving
        // an older manifest.
        var cacheBust = $"pmm_check={DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}";
        // Example: an existing query "?alt=media" becomes "alt=media&pmm_check=1700000000000"; an
        // empty query becomes just the pmm_check pair.
        uri.Query = string.IsNullOrWhiteSpace(uri.Query) ? cacheBust : uri.Query.TrimStart('?') + "&" + cacheBust;
        using var request = new HttpRequestMessage(HttpMethod.Get, uri.Uri);
        request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true, NoStore = true };
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        response.EnsureSuccessStatusCode();
        // A non-success status throws at EnsureSuccessStatusCode; a JSON body of null deserializes
        // to null, which ResolveAvailableUpdate treats as no update.
        return JsonSerializer.Deserialize<UpdateManifest>(await response.Content.ReadAsStringAsync(cancellationToken), CheckerJsonContext.Default.UpdateManifest);
    }

    /// <summary>
    /// Reuses an already verified installer if there is one; otherwise it streams to a ".download"
    /// file while enforcing the declared size, hashes it, and only then moves it to the final name.
    /// Returns the final path or throws.
    /// </summary>
    private async Task<string> DownloadAsync(AvailableUpdate update, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(_paths.DownloadsFolder);
        var fileName = "GarbeRa-installer-v" + update.Version + ".exe";
        var finalPath = Path.Combine(_paths.DownloadsFolder, fileName);
        if (File.Exists(finalPath))
        {
            var existingHash = await Hashing.ComputeSha256Async(finalPath, cancellationToken);
            // Size and hash must both match; a partial or tampered file is deleted and downloaded
            // again.
            if (new FileInfo(finalPath).Length == update.Size && Hashing.ConstantTimeEquals(update.Sha256, existingHash))
            {
                _logger.Info("Installer v" + update.Version + " already exists and is verified.");
                return finalPath;
            }
            File.Delete(finalPath);
        }

        var tempPath = finalPath + ".download";
        // A leftover from an interrupted run is removed first, because FileMode.CreateNew below
        // would throw if the file existed.
        if (File.Exists(tempPath)) File.Delete(tempPath);
        try
        {
            using var response = await _httpClient.GetAsync(update.InstallerUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            response.EnsureSuccessStatusCode();
            // A missing Content-Length skips this early rejection; the streaming checks below
            // still apply.
            if (response.Content.Headers.ContentLength is { } contentLength && contentLength != update.Size)
            {
                throw new InvalidDataException("Installer size mismatch.");
            }

            await using (var source = await response.Content.ReadAsStreamAsync(cancellationToken))
            await using (var destination = new FileStream(tempPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, true))
            {
                var buffer = new byte[81920];
                long total = 0;
                int read;
                while ((read = await source.ReadAsync(buffer, 0, buffer.Length, cancellationToken)) > 0)
                {
                    total += read;
                    // Checked before writing, so an oversized chunk is never written. For example,
                    // with Size 1000, a chunk that brings the total to 1200 throws immediately.
                    if (total > update.Size) throw new InvalidDataException("Installer exceeds declared size.");
                    await destination.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                }
                if (total != update.Size) throw new InvalidDataException("Installer is incomplete.");
            }

            // Hashing runs after the using block has closed the file, so all written bytes are
            // flushed.
            var actualHash = await Hashing.ComputeSha256Async(tempPath, cancellationToken);
            if (!Hashing.ConstantTimeEquals(update.Sha256, actualHash))
            {
                throw new InvalidDataException("SHA-256 mismatch for GarbeRa installer v" + update.Version + ".");
            }

            File.Move(tempPath, finalPath, overwrite: true);
            _logger.Info("Installer v" + update.Version + " downloaded and verified.");
            return finalPath;
        }
        finally
        {
            // After a successful move the temp path no longer exists, so this only removes files
            // left by failed attempts.
            if (File.Exists(tempPath)) File.Delete(tempPath);
        }
    }

    /// <summary>
    /// Every result path in CheckAsync funnels through here, so the state file always records the
    /// last check time alongside the result.
    /// </summary>
    private CheckResult Complete(CheckerState state, CheckResult result)
    {
        state.LastCheckedAtUtc = DateTime.UtcNow;
        _store.Save(_paths.StatePath, state);
        _logger.Info($"Check completed: {result.Status}. {result.Message}");
        return result;
    }
}
