using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace GarbeRa.Services
{
    /// <summary>
    /// Per-folder manifest of a workspace's cached scripts: _script_manifest.json beside the
    /// cache files, {scriptId: {"name": display name, "file": cache file name}}. Cache files are
    /// named after the script id, so a rename never moves a file; the name is metadata only.
    /// </summary>
    public static class WorkspaceScriptManifestStore
    {
        private const string ManifestFileName = "_script_manifest.json";

        private static string GetManifestPath(string folder)
        {
            return Path.Combine(folder, ManifestFileName);
        }

        /// <summary>The ID-backed cache file name, e.g. "AbC123.py" for script id "AbC123".</summary>
        public static string GetPhysicalFileName(string scriptId)
        {
            return scriptId + ".py";
        }

        /// <summary>
        /// Never null: a missing, unreadable or malformed manifest reads as empty (logged).
        /// </summary>
        public static Dictionary<string, WorkspaceScriptManifestEntry> Load(string folder)
        {
            var manifest = new Dictionary<string, WorkspaceScriptManifestEntry>(StringComparer.Ordinal);
            try
            {
                string path = GetManifestPath(folder);
                if (!File.Exists(path)) return manifest;

                string json = File.ReadAllText(path, System.Text.Encoding.UTF8);
                var loaded = JsonConvert.DeserializeObject<Dictionary<string, WorkspaceScriptManifestEntry>>(json);
                if (loaded != null)
                {
                    foreach (var item in loaded)
                    {
                        // Entries without a file name can't be resolved and are dropped.
                        if (item.Value != null && !string.IsNullOrWhiteSpace(item.Value.File))
                            manifest[item.Key] = item.Value;
                    }
                }
            }
            catch (Exception ex)
            {
                DebugLogger.Warn("[WorkspaceScriptManifestStore] Error loading manifest in " + folder + ": " + ex.Message);
            }
            return manifest;
        }

        public static void Save(string folder, Dictionary<string, WorkspaceScriptManifestEntry> manifest)
        {
            Directory.CreateDirectory(folder);
            string json = JsonConvert.SerializeObject(manifest, Formatting.Indented);
            File.WriteAllText(GetManifestPath(folder), json, System.Text.Encoding.UTF8);
        }

        /// <summary>True only when the id is in the manifest and its cache file exists.</summary>
        public static bool TryResolveById(string folder, string scriptId,
            out WorkspaceScriptManifestEntry entry, out string filePath)
        {
            entry = null;
            filePath = null;
            if (string.IsNullOrWhiteSpace(scriptId)) return false;

            if (!Load(folder).TryGetValue(scriptId, out WorkspaceScriptManifestEntry found)) return false;
            string path = Path.Combine(folder, found.File);
            if (!File.Exists(path)) return false;

            entry = found;
            filePath = path;
            return true;
        }

        /// <summary>
        /// Ordinal, case-sensitive match on the display name; the first entry whose cache file
        /// exists wins.
        /// </summary>
        public static bool TryResolveByName(string folder, string name,
            out string scriptId, out WorkspaceScriptManifestEntry entry, out string filePath)
        {
            scriptId = null;
            entry = null;
            filePath = null;
            if (string.IsNullOrWhiteSpace(name)) return false;

            foreach (var item in Load(folder))
            {
                if (!string.Equals(item.Value.Name, name, StringComparison.Ordinal)) continue;
                string path = Path.Combine(folder, item.Value.File);
                if (!File.Exists(path)) continue;

                scriptId = item.Key;
                entry = item.Value;
                filePath = path;
                return true;
            }
            return false;
        }
    }
}
