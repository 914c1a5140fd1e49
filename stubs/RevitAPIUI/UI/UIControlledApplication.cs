// Stand-in for the Revit API (RevitAPIUI.dll), written from GarbeRa's own calls only; not Autodesk's code.
// Ribbon calls are recorded: the tabs created and each tab's panels.
using System;
using System.Collections.Generic;
using Autodesk.Revit.ApplicationServices;

namespace Autodesk.Revit.UI;

/// <summary>The application handed to IExternalApplication.OnStartup/OnShutdown.</summary>
public class UIControlledApplication
{
    private readonly Dictionary<string, List<RibbonPanel>> _panels = new Dictionary<string, List<RibbonPanel>>();

    public UIControlledApplication()
    {
        ControlledApplication = new ControlledApplication();
    }

    public ControlledApplication ControlledApplication { get; }

    /// <summary>Stand-in only: names of the ribbon tabs created, in order.</summary>
    public List<string> Tabs { get; } = new List<string>();

    public void CreateRibbonTab(string tabName)
    {
        lock (_panels)
        {
            if (Tabs.Contains(tabName)) throw new ArgumentException("A ribbon tab named '" + tabName + "' already exists.");
            Tabs.Add(tabName);
            _panels[tabName] = new List<RibbonPanel>();
        }
    }

    public RibbonPanel CreateRibbonPanel(string tabName, string panelName)
    {
        lock (_panels)
        {
            if (!_panels.TryGetValue(tabName, out var panels)) throw new ArgumentException("No ribbon tab named '" + tabName + "'.");
            if (panels.Exists(p => p.Name == panelName)) throw new ArgumentException("Tab '" + tabName + "' already has a panel named '" + panelName + "'.");
            var panel = new RibbonPanel(panelName);
            panels.Add(panel);
            return panel;
        }
    }

    public List<RibbonPanel> GetRibbonPanels(string tabName)
    {
        lock (_panels)
        {
            if (!_panels.TryGetValue(tabName, out var panels)) throw new ArgumentException("No ribbon tab named '" + tabName + "'.");
            return new List<RibbonPanel>(panels);
        }
    }
}
