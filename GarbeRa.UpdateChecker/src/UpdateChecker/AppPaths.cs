using GarbeRa.Generated;

namespace GarbeRa.UpdateChecker;

/// <summary>
/// Where the checker keeps its own files (per user, under LocalApplicationData) and where it finds
/// the add-in's installed version and the Loader's saved sign-in.
/// </summary>
internal sealed class AppPaths
{
    public AppPaths()
    {
        DataRoot = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "GarbeRa",
            "UpdateChecker");
        LogPath = Path.Combine(DataRoot, "update-checker.log");
        SettingsPath = Path.Combine(DataRoot, "settings.json");
        StatePath = Path.Combine(DataRoot, "state.json");
        DownloadsFolder = Path.Combine(DataRoot, "Downloads");
        // The same version.txt ([Version] Current=x.y.z) that the add-in's ConfigReader and
        // ResourceUpdater read and write.
        LocalVersionPath = Path.Combine(EnvironmentConfig.RuntimeRoot, "PythonScripts", "version.txt");

        // The Loader's PluginPaths.AuthSessionFilePath / EntropyFilePath.
        string profileRoot = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "GarbeRa",
            EnvironmentConfig.ActiveProfileId);
        AuthSessionPath = Path.Combine(profileRoot, "auth_session.dat");
        EntropyPath = Path.Combine(profileRoot, ".entropy");
    }

    public string DataRoot { get; }
    public string LogPath { get; }
    public string SettingsPath { get; }
    public string StatePath { get; }
    public string DownloadsFolder { get; }
    public string LocalVersionPath { get; }
    public string AuthSessionPath { get; }
    public string EntropyPath { get; }
}
