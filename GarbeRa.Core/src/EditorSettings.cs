/*
 * Keeps one editor preference, whether to skip the execution confirmation, in a JSON file and
 * caches it in memory after the first read. Load reads the file once, or writes a default file if
 * none exists, and each set writes the whole cache back. Read failures fall back to defaults and
 * write failures are dropped.
 */
using System.IO;
using Newtonsoft.Json;

/// <summary>
/// Stores user preferences persisted to disk.
/// </summary>
public static class EditorSettings
{
    /// <summary>
    /// Fixed path under the same C:\GarbeRa root that PluginPaths.RuntimeRoot uses.
    /// </summary>
    private static string SettingsPath = @"C:\GarbeRa\editor_settings.json";

    private class SettingsData
    {
        public bool skip_execution_confirmation { get; set; } = false;
    }

    private static SettingsData _data;

    private static SettingsData Load()
    {
        // Once the cache is filled, later reads never touch the file, so edits made to it while
        // the process runs are not seen.
        if (_data != null) return _data;

        try
        {
            if (File.Exists(SettingsPath))
            {
                string json = File.ReadAllText(SettingsPath);
                _data = JsonConvert.DeserializeObject<SettingsData>(json) ?? new SettingsData();
            }
            else
            {
                _data = new SettingsData();
                Save();
            }
        }
        catch
        {
            _data = new SettingsData();
        }
        return _data;
    }

    private static void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath));
            string json = JsonConvert.SerializeObject(_data, Formatting.Indented);
            File.WriteAllText(SettingsPath, json);
        }
        catch
        {
            // ignore
        }
    }

    public static bool SkipExecutionConfirmation
    {
        get => Load().skip_execution_confirmation;
        set
        {
            Load().skip_execution_confirmation = value;
            Save();
        }
    }
}
