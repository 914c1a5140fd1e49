// Stand-in for the Revit API (RevitAPIUI.dll), written from GarbeRa's own calls only; not Autodesk's code.
using System.Windows.Media;

namespace Autodesk.Revit.UI;

/// <summary>What a push button is made from: name, text, and the command class it runs.</summary>
public class PushButtonData : RibbonItemData
{
    public PushButtonData(string name, string text, string assemblyName, string className) : base(name)
    {
        Text = text;
        AssemblyName = assemblyName;
        ClassName = className;
    }

    public string Text { get; set; }
    public string AssemblyName { get; set; }
    public string ClassName { get; set; }
    public string ToolTip { get; set; }
    public ImageSource Image { get => (ImageSource)ImageObject; set => ImageObject = value; }
    public ImageSource LargeImage { get => (ImageSource)LargeImageObject; set => LargeImageObject = value; }

    // Held untyped so that only the Image/LargeImage accessors need WPF's PresentationCore.
    internal object ImageObject { get; set; }
    internal object LargeImageObject { get; set; }
}
