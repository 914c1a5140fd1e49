/*
 * Collects Python sources into dictionaries keyed by script name, from global script folders and
 * per-workspace cache folders. LoadScripts and LoadTopLevelScripts share one private walker that
 * keys each file by its path relative to the root without extension. LoadWorkspaceScripts treats
 * each subfolder of the cache as a prefix and names scripts from its manifest first, then from
 * loose .py files. LoadRuntimeScripts merges the top-level global set with the workspace set, and
 * unreadable files are skipped rather than failing the load.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using GarbeRa.Services;

public static class PythonScriptLoader
{
    /// <summary>
    /// Reads all .py files from the specified folder and returns a dictionary (filename, source).
    /// </summary>
    public static Dictionary<string, string> LoadScripts(string scriptsFolderPath)
    {
        return LoadScripts(scriptsFolderPath, SearchOption.AllDirectories);
    }

    public static Dictionary<string, string> LoadTopLevelScripts(string scriptsFolderPath)
    {
        return LoadScripts(scriptsFolderPath, SearchOption.TopDirectoryOnly);
    }

    public static Dictionary<string, string> LoadRuntimeScripts(string globalScriptsFolderPath, string workspaceCacheFolderPath)
    {
        var scripts = LoadTopLevelScripts(globalScriptsFolderPath);
        var workspaceScripts = LoadWorkspaceScripts(workspaceCacheFolderPath);
        foreach (var script in workspaceScripts)
        {
            // Global entries win when a key exists in both sets; workspace entries only fill gaps.
            if (!scripts.ContainsKey(script.Key))
                scripts[script.Key] = script.Value;
        }

        return scripts;
    }

    public static Dictionary<string, string> LoadWorkspaceScripts(string workspaceCacheFolderPath)
    {
        var scripts = new Dictionary<string, string>(StringComparer.Ordinal);
        if (!Directory.Exists(workspaceCacheFolderPath))
            return scripts;

        foreach (var workspaceScriptFolder in Directory.GetDirectories(workspaceCacheFolderPath))
        {
            // The subfolder name becomes the key prefix: folder abc with manifest entry Name Walls
            // and File w1.py gives "abc/Walls", and a loose extra.py gives "abc/extra".
            string prefix = Path.GetFileName(workspaceScriptFolder);
            // Compared without case, so a manifest file w1.py also keeps W1.PY out of the
            // loose-file scan below; entries added before a manifest failure stay in this set.
            var manifestLoadedFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                var manifest = WorkspaceScriptManifestStore.Load(workspaceScriptFolder);
                foreach (var manifestEntry in manifest)
                {
                    string scriptPath = Path.Combine(workspaceScriptFolder, manifestEntry.Value.File);
                    if (!File.Exists(scriptPath))
                        continue;

                    string source = File.ReadAllText(scriptPath, Encoding.UTF8);
                    scripts[$"{prefix}/{manifestEntry.Value.Name}"] = source;
                    manifestLoadedFiles.Add(Path.GetFileName(scriptPath));
                }
            }
            catch (Exception)
            {
                // A bad workspace shouldn't prevent loader startup.
            }

            // Keys set here overwrite earlier manifest keys, so a loose extra.py replaces a
            // manifest entry also named extra.
            foreach (var scriptPath in Directory.GetFiles(workspaceScriptFolder, "*.py", SearchOption.TopDirectoryOnly))
            {
                if (manifestLoadedFiles.Contains(Path.GetFileName(scriptPath)))
                    continue;

                try
                {
                    string scriptName = Path.GetFileNameWithoutExtension(scriptPath);
                    string source = File.ReadAllText(scriptPath, Encoding.UTF8);
                    scripts[$"{prefix}/{scriptName}"] = source;
                }
                catch (Exception)
                {
                    // A bad workspace file shouldn't prevent loader startup.
                }
            }
        }

        return scripts;
    }

    private static Dictionary<string, string> LoadScripts(string scriptsFolderPath, SearchOption searchOption)
    {
        var scripts = new Dictionary<string, string>(StringComparer.Ordinal);
        if (!Directory.Exists(scriptsFolderPath))
            return scripts;

        try
        {
            var scriptFiles = Directory.GetFiles(scriptsFolderPath, "*.py", searchOption);

            foreach (var scriptPath in scriptFiles)
            {
                try
                {
                    string source = File.ReadAllText(scriptPath, Encoding.UTF8);

                    // full relative path without extension (folders allowed)
                    string relativePath = scriptPath.Substring(scriptsFolderPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).Length + 1);
                    // The relative path comes from cutting the root and one separator off the full
                    // path: under root, root\Human\a.py gives Human\a.py, stored as "Human/a".
                    string nameWithoutExt = Path.GetFileNameWithoutExtension(relativePath);

                    // Preserve folder grouping (e.g. Human/name)
                    string directory = Path.GetDirectoryName(relativePath);
                    if (!string.IsNullOrEmpty(directory))
                    {
                        nameWithoutExt = Path.Combine(directory, nameWithoutExt)
                            .Replace("\\", "/");
                    }

                    // Keys compare case-sensitively, and a later file with the same key overwrites
                    // an earlier one.
                    scripts[nameWithoutExt] = source;
                }
                catch (Exception)
                {
                }
            }
        }
        catch (Exception)
        {
        }

        return scripts;
    }
}
