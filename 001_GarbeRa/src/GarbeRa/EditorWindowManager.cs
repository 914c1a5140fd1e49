using System;
using System.IO;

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
        /// Opens a script by its key under the scripts folder ("Human/Name" → Human\Name.py).
        /// </summary>
        public string OpenWindowFromFile(string scriptKey)
        {
            string filePath = Path.Combine(CommandExecutor.AssemblyPaths.PythonScripts, scriptKey.Replace("/", "\\") + ".py");
            if (!File.Exists(filePath))
                throw new FileNotFoundException($"Script '{scriptKey}' not found.", filePath);

            string title = scriptKey.Substring(scriptKey.LastIndexOf('/') + 1);
            return OpenWindow(File.ReadAllText(filePath, System.Text.Encoding.UTF8), title);
        }
    }
}
