using System;
using System.IO;
using GarbeRa.Services;

namespace GarbeRa
{
    /// <summary>
    /// Entry point of the old native editor windows, kept for OpenEditorCommand and the dockable
    /// pane. Editors now live in the WebView page, so each window opens there through
    /// WebViewBridge; the returned value is the editor's window id.
    /// </summary>
    public class EditorWindowManager
    {
        public static EditorWindowManager Instance { get; } = new EditorWindowManager();

        public string OpenWindow(string initialCode, string title)
        {
            string windowId = Guid.NewGuid().ToString();
            WebViewBridge.OpenEditorInWeb(windowId, title ?? "Untitled", initialCode ?? "", null, null, null);
            DebugLogger.Info($"[EditorWindowManager] Editor opened in WebView | window={windowId}");
            return windowId;
        }

        /// <summary>
        /// Opens a script by its key ("Human/Name"): the active workspace's script of that name,
        /// which saves back to the workspace, else Human\Name.py under the scripts folder.
        /// </summary>
        public string OpenWindowFromFile(string scriptKey)
        {
            string name = scriptKey.Substring(scriptKey.LastIndexOf('/') + 1);
            string cached = WebViewBridge.OpenCachedScript(WorkspaceManager.ActiveWorkspaceId, null, name);
            if (cached != null) return cached;

            string filePath = Path.Combine(CommandExecutor.AssemblyPaths.PythonScripts, scriptKey.Replace("/", "\\") + ".py");
            if (!File.Exists(filePath))
                throw new FileNotFoundException($"Script '{scriptKey}' not found.", filePath);

            return OpenWindow(File.ReadAllText(filePath, System.Text.Encoding.UTF8), name);
        }
    }
}
