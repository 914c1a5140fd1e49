/*
 * Holds one script entry's data and turns it into brushes and text for WPF binding. Tag ids in
 * Tags are looked up case-insensitively in a shared catalog to build TagDisplayInfo chips. Index
 * picks a rotating status color, and whether HotKey is empty drives the hotkey badge's label and
 * styling. All display values are computed on each read from plain auto-properties, which raise no
 * change notification themselves.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace GarbeRa
{
    public class ScriptItem : INotifyPropertyChanged
    {
        /// <summary>
        /// StatusColor picks from this array by Index modulo its length, so adding a brush changes
        /// which color every item gets.
        /// </summary>
        private static readonly Brush[] StatusColors = new Brush[]
        {
            new SolidColorBrush(Color.FromRgb(34,197,94)),
            new SolidColorBrush(Color.FromRgb(249,115,22)),
            new SolidColorBrush(Color.FromRgb(139,92,246)),
            new SolidColorBrush(Color.FromRgb(56,130,246))
        };

        public string Name        { get; set; }
        public string FullPath    { get; set; }
        public string Description { get; set; }
        public List<string> Tags  { get; set; } = new List<string>();
        public string HotKey      { get; set; }
        public int Index          { get; set; }
        // Discipline tag catalog: Id → (Label, Fg, Bg = borderHex)
        public static readonly List<(string Id, string Label, string Fg, string Bg)> TagCatalog =
            new List<(string, string, string, string)>
        {
            ("structural",   "Structural",    "#1D4ED8", "#BFDBFE"),
            ("electrical",   "Electrical",    "#CA8A04", "#FDE68A"),
            ("plumbing",     "Plumbing",      "#0891B2", "#A5F3FC"),
            ("hvac",         "HVAC",          "#059669", "#A7F3D0"),
            ("fire",         "Fire Protection","#DC2626","#FECACA"),
            ("architecture", "Architecture",  "#7C3AED", "#E9D5FF"),
            ("coordination", "Coordination",  "#EA580C", "#FED7AA"),
        };

        public List<TagDisplayInfo> TagDisplayItems
        {
            get
            {
                // Built fresh on every read, with new brushes each time, so bound views see
                // catalog changes only when they read the property again.
                var items = new List<TagDisplayInfo>();
                if (Tags == null) return items;
                foreach (var tagId in Tags)
                {
                    // Ids are lowercased before matching, so "HVAC" finds "hvac"; catalog ids must
                    // therefore stay lowercase.
                    var cat = TagCatalog.FirstOrDefault(t => t.Id == tagId.ToLower());
                    // FirstOrDefault on a tuple list returns a default tuple with a null Id when
                    // nothing matches, so unknown tags are skipped without a chip.
                    if (cat.Id != null)
                    {
                        items.Add(new TagDisplayInfo
                        {
                            Label = cat.Label,
                            ForegroundColor = BrushFromHex(cat.Fg),
                            BorderColor = BrushFromHex(cat.Bg),
                        });
                    }
                }
                return items;
            }
        }

        private static Brush BrushFromHex(string hex)
        {
            var color = (Color)ColorConverter.ConvertFromString(hex);
            return new SolidColorBrush(color);
        }

        public string HotKeyDisplay
        {
            // For example, HotKey "K" shows "Ctrl+K", and a null or empty HotKey shows the prompt
            // "SET".
            get { return string.IsNullOrEmpty(HotKey) ? "SET" : "Ctrl+" + HotKey; }
        }

        /// <summary>
        /// With four brushes, Index 5 gives 5 % 4 = 1, the second brush.
        /// </summary>
        public Brush StatusColor { get { return StatusColors[Index % StatusColors.Length]; } }
        #region UNSET and SET hotkey. Bright pink when SET, grey when unset
        /// <summary>
        /// An empty HotKey gives a transparent fill with a 1-pixel grey border and grey text. A set
        /// HotKey gives a solid fill, no border and white text. These four getters test the same
        /// condition and must stay in step.
        /// </summary>
        public Brush HotKeyBackground
        {
            get { return string.IsNullOrEmpty(HotKey) ? Brushes.Transparent : new SolidColorBrush(Color.FromRgb(196, 43, 170)); }
        }
        public Brush HotKeyBorderBrush
        {
            get { return string.IsNullOrEmpty(HotKey) ? new SolidColorBrush(Color.FromRgb(209, 213, 219)) : Brushes.Transparent; }
        }
        public Thickness HotKeyBorderThickness
        {
            get { return string.IsNullOrEmpty(HotKey) ? new Thickness(1) : new Thickness(0); }
        }
        public Brush HotKeyForeground
        {
            get { return string.IsNullOrEmpty(HotKey) ? new SolidColorBrush(Color.FromRgb(156, 163, 175)) : Brushes.White; }
        }
        #endregion

        #region INotifyPropertyChanged
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// No setter shown here calls this, so a caller passes the name of the property whose bound
        /// value changed.
        /// </summary>
        public void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion
    }

    /// <summary>
    /// Holds one tag chip, with brushes already resolved from the catalog hex strings.
    /// </summary>
    public class TagDisplayInfo
    {
        public string Label { get; set; }
        public Brush ForegroundColor { get; set; }
        public Brush BorderColor { get; set; }
    }
}
