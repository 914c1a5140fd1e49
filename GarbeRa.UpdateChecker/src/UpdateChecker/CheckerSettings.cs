using GarbeRa.Generated;

namespace GarbeRa.UpdateChecker;

/// <summary>
/// settings.json, created with these defaults on the first check and editable by the user;
/// ManifestUrl lets a run point at another manifest server.
/// </summary>
internal sealed class CheckerSettings
{
    public string ManifestUrl { get; set; } = EnvironmentConfig.UpdateManifestUrl;

    /// <summary>Download a found installer without asking (it is never run automatically).</summary>
    public bool AutoDownload { get; set; }

    public bool ShowNotifications { get; set; } = true;

    /// <summary>Hours before a scheduled run reminds again about the same version.</summary>
    public int ReminderHours { get; set; } = 24;
}
