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
        public string ShortId { get; set; }
        public string Title { get; set; }
        public string Code { get; set; }
        public string ScriptId { get; set; }
        public string WorkspaceId { get; set; }
        public string ScriptName { get; set; }

        /// <summary>
        /// The code as it was opened or last saved; Code differing from it is unsaved work.
        /// </summary>
        public string SavedCode { get; set; }

        public bool HasUnsavedChanges => !string.Equals(Code ?? "", SavedCode ?? "", StringComparison.Ordinal);
    }
}
