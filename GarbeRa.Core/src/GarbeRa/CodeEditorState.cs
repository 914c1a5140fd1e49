using System;

namespace GarbeRa
{
    /// <summary>
    /// One code editor of the WebView page as WebViewBridge keeps it. The MCP code-window handlers
    /// run synchronously on Revit's thread and cannot wait for the page, so they read and write
    /// this copy; the page reports its side through editorResponse and scriptSaved messages.
    /// </summary>
    public class CodeEditorState
    {
        public string WindowId { get; set; }
        public string ShortId => WindowId.Length > 8 ? WindowId.Substring(0, 8) : WindowId;
        public string Title { get; set; }
        public string Code { get; set; }
        public string ScriptId { get; set; }
        public string WorkspaceId { get; set; }

        /// <summary>
        /// The code as it was opened or last saved; Code differing from it is unsaved work.
        /// </summary>
        public string SavedCode { get; set; }

        public bool HasUnsavedChanges => !string.Equals(Code ?? "", SavedCode ?? "", StringComparison.Ordinal);

        /// <summary>
        /// The code was saved; a save that reports no script id keeps the script the editor had.
        /// </summary>
        public void MarkSaved(string code, string scriptId, string workspaceId)
        {
            Code = code;
            SavedCode = code;
            if (!string.IsNullOrEmpty(scriptId))
            {
                ScriptId = scriptId;
                WorkspaceId = workspaceId;
            }
        }
    }
}
