/*
 * Reports open code windows by asking the web view bridge for the active editor's info, so the
 * list holds zero or one entry, returned with its count.
 */
using System.Collections.Generic;
using GarbeRa.Models;
using GarbeRa;

public class ListCodeWindowsHandler : ICommandHandler
{
    public CommandResult Handle(CommandContext ctx)
    {
        var windows = new List<WindowInfo>();
        WindowInfo activeEditor = WebViewBridge.GetActiveEditorWindowInfo();
        if (activeEditor != null)
            windows.Add(activeEditor);

        return CommandResult.Ok($"Found {windows.Count} open code windows.", new Dictionary<string, object>
        {
            { "windows", windows },
            { "count", windows.Count }
        });
    }
}
