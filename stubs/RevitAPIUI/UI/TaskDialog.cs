// Stand-in for the Revit API (RevitAPIUI.dll), written from GarbeRa's own calls only; not Autodesk's code.
// Show() writes the dialog to standard output and reads the answer (a button name such as Yes, No,
// Ok, Cancel, Close, Retry; case-insensitive) as one line from standard input. An empty line or the
// end of input picks the DefaultButton; an answer that is no shown button cancels (Cancel when the
// dialog can be cancelled, else Close). A further word "verify" on the line ticks the verification
// check box, e.g. "yes verify".
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.UI;

public class TaskDialog
{
    private static readonly object ConsoleLock = new object();
    private bool _verificationChecked;

    public TaskDialog(string title)
    {
        Title = title;
    }

    public string Title { get; set; }
    public string MainInstruction { get; set; }
    public string MainContent { get; set; }
    public string ExpandedContent { get; set; }
    public string FooterText { get; set; }
    public string VerificationText { get; set; }
    public bool AllowCancellation { get; set; }
    public TaskDialogCommonButtons CommonButtons { get; set; }
    public TaskDialogResult DefaultButton { get; set; }

    public bool WasVerificationChecked() => _verificationChecked;

    public static TaskDialogResult Show(string title, string mainInstruction)
    {
        return Show(title, mainInstruction, TaskDialogCommonButtons.None);
    }

    public static TaskDialogResult Show(string title, string mainInstruction, TaskDialogCommonButtons buttons)
    {
        return new TaskDialog(title) { MainInstruction = mainInstruction, CommonButtons = buttons }.Show();
    }

    public static TaskDialogResult Show(string title, string mainInstruction, TaskDialogCommonButtons buttons, TaskDialogResult defaultButton)
    {
        return new TaskDialog(title) { MainInstruction = mainInstruction, CommonButtons = buttons, DefaultButton = defaultButton }.Show();
    }

    public TaskDialogResult Show()
    {
        // A dialog without buttons offers Close.
        var shown = new List<TaskDialogResult>();
        foreach (TaskDialogCommonButtons flag in Enum.GetValues(typeof(TaskDialogCommonButtons)))
        {
            if (flag != TaskDialogCommonButtons.None && CommonButtons.HasFlag(flag))
                shown.Add((TaskDialogResult)Enum.Parse(typeof(TaskDialogResult), flag.ToString()));
        }
        if (shown.Count == 0) shown.Add(TaskDialogResult.Close);
        var cancelResult = AllowCancellation || shown.Contains(TaskDialogResult.Cancel)
            ? TaskDialogResult.Cancel
            : TaskDialogResult.Close;

        string answer;
        lock (ConsoleLock)
        {
            var output = Console.Out;
            output.WriteLine("[TaskDialog] " + Title);
            WriteIfSet(output, MainInstruction);
            WriteIfSet(output, MainContent);
            WriteIfSet(output, ExpandedContent);
            WriteIfSet(output, FooterText);
            if (!string.IsNullOrEmpty(VerificationText)) output.WriteLine("  [ ] " + VerificationText);
            output.WriteLine("  Buttons: " + string.Join(" / ", shown)
                + (DefaultButton != TaskDialogResult.None ? " (default: " + DefaultButton + ")" : ""));
            output.Write("> ");
            output.Flush();
            answer = Console.In.ReadLine();
            output.WriteLine();
        }

        var words = (answer ?? "").Split(new[] { ' ', '\t', ',' }, StringSplitOptions.RemoveEmptyEntries);
        _verificationChecked = !string.IsNullOrEmpty(VerificationText)
            && words.Skip(1).Any(w => string.Equals(w, "verify", StringComparison.OrdinalIgnoreCase));
        if (words.Length == 0)
            return DefaultButton != TaskDialogResult.None ? DefaultButton : cancelResult;
        if (Enum.TryParse(words[0], true, out TaskDialogResult chosen)
            && (shown.Contains(chosen) || chosen == cancelResult))
            return chosen;
        return cancelResult;
    }

    private static void WriteIfSet(System.IO.TextWriter output, string text)
    {
        if (!string.IsNullOrEmpty(text)) output.WriteLine("  " + text.Replace("\n", "\n  "));
    }
}
