// Stand-in for the Revit API (RevitAPIUI.dll), written from GarbeRa's own calls only; not Autodesk's code.
namespace Autodesk.Revit.UI;

/// <summary>What a command gets when its button is pressed.</summary>
public class ExternalCommandData
{
    public UIApplication Application { get; set; }
}
