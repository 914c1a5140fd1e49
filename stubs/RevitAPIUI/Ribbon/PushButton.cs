// Stand-in for the Revit API (RevitAPIUI.dll), written from GarbeRa's own calls only; not Autodesk's code.
using System.Windows.Media;

namespace Autodesk.Revit.UI;

/// <summary>A push button on a ribbon panel; its text, tool tip and images can change later.</summary>
public class PushButton : RibbonItem
{
    internal PushButton(string name, string assemblyName, string className) : base(name)
    {
        AssemblyName = assemblyName;
        ClassName = className;
    }

    public string AssemblyName { get; }
    public string ClassName { get; }
    public ImageSource Image { get => (ImageSource)ImageObject; set => ImageObject = value; }
    public ImageSource LargeImage { get => (ImageSource)LargeImageObject; set => LargeImageObject = value; }

    // Held untyped so that only the Image/LargeImage accessors need WPF's PresentationCore.
    internal object ImageObject { get; set; }
    internal object LargeImageObject { get; set; }
}
