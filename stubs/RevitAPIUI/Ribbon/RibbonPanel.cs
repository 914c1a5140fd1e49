// Stand-in for the Revit API (RevitAPIUI.dll), written from GarbeRa's own calls only; not Autodesk's code.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.UI;

/// <summary>A ribbon panel; keeps the items added to it.</summary>
public class RibbonPanel
{
    private readonly List<RibbonItem> _items = new List<RibbonItem>();

    internal RibbonPanel(string name)
    {
        Name = name;
    }

    public string Name { get; }

    /// <summary>Stand-in only: the items added, in order.</summary>
    public IList<RibbonItem> GetItems()
    {
        lock (_items) return _items.ToArray();
    }

    public RibbonItem AddItem(RibbonItemData itemData)
    {
        if (itemData == null) throw new ArgumentNullException(nameof(itemData));
        RibbonItem item;
        if (itemData is PushButtonData data)
        {
            item = new PushButton(data.Name, data.AssemblyName, data.ClassName)
            {
                ItemText = data.Text,
                ToolTip = data.ToolTip,
                ImageObject = data.ImageObject,
                LargeImageObject = data.LargeImageObject
            };
        }
        else
        {
            throw new ArgumentException("Unsupported ribbon item data: " + itemData.GetType().Name);
        }
        lock (_items)
        {
            if (_items.Exists(i => i.Name == item.Name)) throw new ArgumentException("Panel '" + Name + "' already has an item named '" + item.Name + "'.");
            _items.Add(item);
        }
        return item;
    }
}
