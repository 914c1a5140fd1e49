/*
 * Shows the active workspace's Python scripts in a list view and lets the user search, filter by
 * tag chips, run, edit and bind hotkeys to them, switch or manage workspaces, and log out.
 * LoadScripts is the hub: it rereads the hotkeys JSON, rebuilds `_allScripts` from the workspace
 * script cache (or from loader resources when that cache yields nothing), binds it and rebuilds
 * the chips. ApplyFilters never changes `_allScripts`; it derives the shown list from it, the
 * search text and `_selectedTagFilters`. Workspace switching runs in a fixed order: set the active
 * id, download scripts, reload. Logout clears the shared session and replaces the pane's whole
 * content.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Newtonsoft.Json;
using Autodesk.Revit.UI;
using GarbeRa.Models;
using GarbeRa.Services;

namespace GarbeRa
{
    public partial class ScriptManagerPane : UserControl
    {
        /// <summary>
        /// Points at the most recently constructed pane so static callers such as RefreshIfOpen can
        /// reach it. Only the constructor assigns it, and nothing in this class resets it.
        /// </summary>
        public static ScriptManagerPane _instance;

        /// <summary>
        /// Maps a script's display name to its hotkey text, for example "Wall Tagger" → "W".
        /// LoadHotkeys replaces it at the start of every LoadScripts. SaveInlineHotkey edits it and
        /// writes it straight back to disk.
        /// </summary>
        private Dictionary<string, string> hotkeys = new Dictionary<string, string>();
        /// <summary>
        /// Set once in the constructor to a fixed absolute path. No folder is created for it, so
        /// saving needs that directory to exist already.
        /// </summary>
        private string hotkeysPath;
        /// <summary>
        /// The complete, name-sorted script list. It is null until the first LoadScripts, and
        /// ApplyFilters returns early in that state.
        /// </summary>
        private List<ScriptItem> _allScripts;
        /// <summary>
        /// Filled from WorkspaceManager's cache in the constructor, then replaced by every
        /// LoadWorkspacesAsync. It stays null when the cache is empty and no load has run.
        /// </summary>
        private List<WorkspaceInfo> _workspaces;
        /// <summary>
        /// Matched to WorkspaceManager.ActiveWorkspaceId by WorkspaceId. It is null when the active
        /// id is not in `_workspaces`, and the header then reads "Select workspace".
        /// </summary>
        private WorkspaceInfo _selectedWorkspace;
        /// <summary>
        /// Open/closed flag for the workspace popup. The toggle flips it and CloseWorkspaceDropdown
        /// forces it false.
        /// </summary>
        private bool _workspaceDropdownOpen;
        private bool _avatarDropdownOpen;

        // ── Tag filter state ──
        private HashSet<string> _selectedTagFilters = new HashSet<string>();

        /// <summary>
        /// Builds the pane in a fixed order. The XAML controls must exist before the hotkey button,
        /// list and labels are touched, and `_instance` is set before anything that might call
        /// RefreshIfOpen. Any exception is logged and swallowed, which can leave the pane partly
        /// initialised.
        /// </summary>
        public ScriptManagerPane()
        {
            try
            {
                DebugLogger.Info("[ScriptManagerPane] Constructor started");

                InitializeComponent();
                DebugLogger.Info("[ScriptManagerPane] InitializeComponent completed");

                _instance = this;
                // When this file does not exist, LoadHotkeys leaves the dictionary empty and no
                // script shows a hotkey.
                hotkeysPath = @"C:\GarbeRa\hotkeys.json";
                DebugLogger.Info($"[ScriptManagerPane] HotKeys path set: {hotkeysPath}");

                bool isRunning = KeyboardListener.IsRunning;
                DebugLogger.Info($"[ScriptManagerPane] KeyboardListener.IsRunning = {isRunning}");

                // Mirrors a listener that may already be running from before this pane was
                // created.
                UpdateHotKeysButtonState(isRunning);
                LoadScripts();

                // Load workspaces from cache
                var cachedWs = WorkspaceManager.CachedWorkspaces;
                // With an empty cache, `_workspaces` stays null and the header keeps its XAML text
                // until the dropdown is opened or LoadWorkspacesAsync runs.
                if (cachedWs != null && cachedWs.Count > 0)
                {
                    _workspaces = cachedWs;
                    var activeId = WorkspaceManager.ActiveWorkspaceId;
                    // List.Find returns null when no cached workspace has the active id, which the
                    // `??` below turns into the placeholder label.
                    _selectedWorkspace = _workspaces.Find(w => w.WorkspaceId == activeId);
                    selectedWorkspaceName.Text = _selectedWorkspace?.Name ?? "Select workspace";
                }
                UpdateAvatarInfo();

                // Subscribe to workspace notifications
                WorkspaceNotificationListener.OnNotification += OnWorkspaceNotification;
                WorkspaceNotificationListener.Start();

                DebugLogger.Info("[ScriptManagerPane] Constructor completed successfully");
            }
            catch (Exception ex)
            {
                DebugLogger.Error($"[ScriptManagerPane] Constructor ERROR: {ex.Message}");
                DebugLogger.Error($"[ScriptManagerPane] Stack Trace: {ex.StackTrace}");
            }
        }

        /// <summary>
        /// Static hook for code outside the pane. It does nothing until a pane has been
        /// constructed.
        /// </summary>
        public static void RefreshIfOpen()
        {
            _instance?.LoadScripts();
        }

        /// <summary>
        /// Exposes the XAML list view to callers outside this class.
        /// </summary>
        public ListView HumanListView => humanListView;

        // ======================================================
        //  Load scripts from the PythonScripts folder
        // ======================================================

        public void LoadScripts()
        {
            // Must run first, because each ScriptItem below copies its HotKey out of the freshly
            // read dictionary.
            LoadHotkeys();

            var scripts = new List<ScriptItem>();

            // Manifest scripts keep their display names; local-only scripts (not in the manifest,
            // new or user-created) are named after the file. An unreadable file still gets a row,
            // with an empty code string and the default description.
            foreach (var script in WorkspaceSyncService.ListCachedScripts(WorkspaceManager.ActiveWorkspaceId))
            {
                string code = "";
                try { code = File.ReadAllText(script.FilePath); } catch { }
                var toolMeta = FlowEditor.ToolMetaParser.ExtractToolMeta(code);

                scripts.Add(new ScriptItem
                {
                    Name = script.Name,
                    FullPath = script.FilePath,
                    Description = ExtractDescription(code),
                    HotKey = hotkeys.ContainsKey(script.Name) ? hotkeys[script.Name] : "",
                    Tags = FlowEditor.ToolMetaParser.GetTags(toolMeta)
                });
            }

            // Fallback to assembly resources if no scripts from PythonScripts
            if (scripts.Count == 0)
            {
                // Reached only when the workspace cache produced no rows. Resource keys look like
                // "Human/<name>"; only that prefix is kept, and Substring(6) strips exactly the
                // six characters of "Human/".
                string pythonScriptsPath = CommandExecutor.AssemblyPaths.PythonScripts;
                var loadedScripts = PythonScriptLoader.LoadScripts(pythonScriptsPath);

                foreach (var script in loadedScripts)
                {
                    if (script.Key.StartsWith("Human/"))
                    {
                        // Example: key "Human/Wall Tagger" gives the name "Wall Tagger" and a
                        // FullPath of `<PythonScripts>\Human\Wall Tagger.py`. That path is built,
                        // not checked for existence.
                        var scriptName = script.Key.Substring(6);
                        var toolMeta = FlowEditor.ToolMetaParser.ExtractToolMeta(script.Value);

                        var scriptItem = new ScriptItem
                        {
                            Name = scriptName,
                            FullPath = Path.Combine(pythonScriptsPath, script.Key.Replace("/", "\\") + ".py"),
                            Description = ExtractDescription(script.Value),
                            HotKey = hotkeys.ContainsKey(scriptName) ? hotkeys[scriptName] : "",
                            Tags = FlowEditor.ToolMetaParser.GetTags(toolMeta)
                        };
                        scripts.Add(scriptItem);
                    }
                }
            }

            // Sorting happens before indexing, so Index follows name order over the full list.
            // Filtered views keep these original numbers, so a filtered list can show indexes such
            // as 0 and 3.
            _allScripts = scripts.OrderBy(s => s.Name).ToList();
            for (int i = 0; i < _allScripts.Count; i++) _allScripts[i].Index = i;
            // Binds the full list rather than ApplyFilters' result, so after a reload every script
            // is shown until the search text or a chip changes.
            humanListView.ItemsSource = _allScripts;
            UpdateItemCount();

            // Build tag filter chips
            BuildTagFilterChips();
        }

        /// <summary>
        /// Items.Count counts whatever ItemsSource is bound now, so after filtering it reports the
        /// filtered count, not the full count.
        /// </summary>
        private void UpdateItemCount()
        {
            if (itemCountText != null)
                itemCountText.Text = $"{humanListView.Items.Count} items";
        }

        // ======================================================
        //  Load & Save HotKeys
        // ======================================================

        private void LoadHotkeys()
        {
            try
            {
                if (File.Exists(hotkeysPath))
                {
                    string json = File.ReadAllText(hotkeysPath);
                    hotkeys = JsonConvert.DeserializeObject<Dictionary<string, string>>(json) ?? new Dictionary<string, string>();
                }
            }
            catch (Exception)
            {
                // Silent fail
            }
        }

        /// <summary>
        /// Writes the whole dictionary as indented JSON. A running KeyboardListener is then told to
        /// reload, so new bindings take effect without restarting it. Any I/O or serialisation
        /// error surfaces as a Revit TaskDialog.
        /// </summary>
        private void SaveHotkeys()
        {
            try
            {
                string json = JsonConvert.SerializeObject(hotkeys, Formatting.Indented);
                File.WriteAllText(hotkeysPath, json);

                if (KeyboardListener.IsRunning)
                {
                    KeyboardListener.ReloadConfiguration();
                }
            }
            catch (Exception ex)
            {
                TaskDialog.Show("Error", $"Cannot save hotkeys: {ex.Message}");
            }
        }

        // ======================================================
        //  Extract description from code (supports TOOL_META)
        // ======================================================

        internal static string ExtractDescription(string code)
        {
            // Check for TOOL_META description
            var metaMatch = Regex.Match(code, @"""description""\s*:\s*""([^""]+)""");
            if (metaMatch.Success)
            {
                return metaMatch.Groups[1].Value;
            }

            // Check for first-line comment
            var match = Regex.Match(code, @"^\s*#\s*(.+)$", RegexOptions.Multiline);
            if (match.Success)
            {
                string desc = match.Groups[1].Value;
                // Only the first comment line is tried. When it is the TOOL_META header (`#
                // TOOL_META_START` gives "TOOL_META_START"), no later comment is considered and
                // the default text is returned.
                if (!desc.StartsWith("TOOL_META"))
                    return desc;
            }

            return "No description available";
        }

        // ======================================================
        //  MouseWheel handler
        // ======================================================

        private void HumanListView_PreviewMouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
        {
            e.Handled = true;

            var mouseWheelEvent = new System.Windows.Input.MouseWheelEventArgs(
                e.MouseDevice,
                e.Timestamp,
                e.Delta)
            {
                RoutedEvent = UIElement.MouseWheelEvent,
                Source = sender
            };

            ((UIElement)((System.Windows.FrameworkElement)sender).Parent).RaiseEvent(mouseWheelEvent);
        }

        // ======================================================
        //  Deselect when clicking the selected row again
        // ======================================================

        private void HumanListView_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Walks up the visual tree from the clicked element toward the list. A click that
            // lands inside any button (run, edit) returns here, so the button works and the
            // deselect logic below never runs.
            var dep = e.OriginalSource as System.Windows.DependencyObject;
            while (dep != null && dep != humanListView)
            {
                if (dep is System.Windows.Controls.Primitives.ButtonBase) return;
                dep = System.Windows.Media.VisualTreeHelper.GetParent(dep);
            }
            // Finds the row that holds the click. A second click on an already selected row clears
            // the selection and marks the event handled so the ListView does not reselect it.
            // Clicks on unselected rows pass through to normal selection.
            var container = System.Windows.Controls.ItemsControl.ContainerFromElement(humanListView, e.OriginalSource as System.Windows.DependencyObject) as System.Windows.Controls.ListViewItem;
            if (container != null && container.IsSelected)
            {
                container.IsSelected = false;
                e.Handled = true;
            }
        }

        // ======================================================
        //  Description panel on select
        // ======================================================

        private void HumanListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Shows an empty description when the selection is cleared, for example after a
            // deselect click or a rebind of ItemsSource.
            var selected = humanListView.SelectedItem as ScriptItem;
            if (humanDescriptionText != null)
                humanDescriptionText.Text = selected?.Description ?? "";
        }

        // ======================================================
        //  Search & Filter
        // ======================================================

        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            ApplyFilters();
        }

        /// <summary>
        /// Combines two conditions with AND. The trimmed, lower-cased query must appear in the
        /// name, description or hotkey display. If any chips are active, the script must carry at
        /// least one of those tags (OR among tags). Example: query "wall" with chips {a, b} keeps
        /// only scripts that mention "wall" and are tagged a or b.
        /// </summary>
        private void ApplyFilters()
        {
            if (_allScripts == null) return;

            string query = searchBox.Text?.Trim().ToLower() ?? "";

            IEnumerable<ScriptItem> filtered = _allScripts;

            // Text search
            if (!string.IsNullOrEmpty(query))
            {
                filtered = filtered.Where(s =>
                    s.Name.ToLower().Contains(query) ||
                    (s.Description?.ToLower().Contains(query) ?? false) ||
                    (s.HotKeyDisplay?.ToLower().Contains(query) ?? false));
            }

            // Tag filter
            if (_selectedTagFilters.Count > 0)
            {
                // Script tags are lower-cased before comparison. Chip ids only enter the set after
                // BuildTagFilterChips matched them against lower-cased tags, so the two sides
                // agree.
                filtered = filtered.Where(s => s.Tags != null && _selectedTagFilters.Any(t =>
                    s.Tags.Select(x => x.ToLower()).Contains(t)));
            }

            // ToList evaluates the lazy query now. Without it, the bound sequence would re-run the
            // lambdas later against whatever `_selectedTagFilters` held at that time.
            humanListView.ItemsSource = filtered.ToList();
            UpdateItemCount();
        }

        // ======================================================
        //  Tag Filter Chips
        // ======================================================

        private void BuildTagFilterChips()
        {
            // Rebuilds the chip row from scratch. Chips appear in TagCatalog order, and only for
            // catalog entries whose id matches a lower-cased tag used by some script. Script tags
            // absent from the catalog get no chip.
            tagChipsPanel.Children.Clear();

            // Collect all tags used across scripts
            var usedTags = new HashSet<string>();
            if (_allScripts != null)
            {
                foreach (var script in _allScripts)
                    if (script.Tags != null)
                        foreach (var t in script.Tags)
                            usedTags.Add(t.ToLower());
            }

            foreach (var tagDef in ScriptItem.TagCatalog)
            {
                if (!usedTags.Contains(tagDef.Id)) continue;

                var bgColor = (Color)ColorConverter.ConvertFromString(tagDef.Bg);
                var fgColor = (Color)ColorConverter.ConvertFromString(tagDef.Fg);
                bool isActive = _selectedTagFilters.Contains(tagDef.Id);

                // Active chips fill with the Fg colour; inactive chips stay transparent with an Fg
                // outline. The tag id stored in Tag is what TagChip_Click reads back.
                var chip = new Border
                {
                    CornerRadius = new CornerRadius(12),
                    BorderThickness = new Thickness(1),
                    Padding = new Thickness(8, 3, 8, 3),
                    Margin = new Thickness(0, 0, 6, 6),
                    Cursor = System.Windows.Input.Cursors.Hand,
                    Tag = tagDef.Id,
                    BorderBrush = new SolidColorBrush(fgColor),
                    Background = isActive ? new SolidColorBrush(fgColor) : Brushes.Transparent
                };

                var chipText = new TextBlock
                {
                    Text = tagDef.Label,
                    FontFamily = BrandFonts.Interface,
                    FontSize = 10,
                    FontWeight = FontWeights.Medium,
                    Foreground = new SolidColorBrush(bgColor)
                };

                chip.Child = chipText;
                chip.MouseDown += TagChip_Click;
                tagChipsPanel.Children.Add(chip);
            }
        }

        /// <summary>
        /// Toggles this tag in the filter set and restyles only the clicked chip instead of
        /// rebuilding the whole row, then refilters.
        /// </summary>
        private void TagChip_Click(object sender, MouseButtonEventArgs e)
        {
            var chip = sender as Border;
            var tagId = chip?.Tag?.ToString();
            if (tagId == null) return;

            if (_selectedTagFilters.Contains(tagId))
                _selectedTagFilters.Remove(tagId);
            else
                _selectedTagFilters.Add(tagId);

            // Update chip visual
            var tagDef = ScriptItem.TagCatalog.FirstOrDefault(t => t.Id == tagId);
            // Restyling is skipped when no catalog entry carries this id.
            if (tagDef.Id != null)
            {
                var fgColor = (Color)ColorConverter.ConvertFromString(tagDef.Fg);
                bool isActive = _selectedTagFilters.Contains(tagId);
                chip.Background = isActive ? new SolidColorBrush(fgColor) : Brushes.Transparent;
            }

            ApplyFilters();
        }

        // ======================================================
        //  Workspace Dropdown (custom popup)
        // ======================================================

        private async void WorkspaceDropdown_Toggle(object sender, MouseButtonEventArgs e)
        {
            _workspaceDropdownOpen = !_workspaceDropdownOpen;
            workspaceOverlay.Visibility = _workspaceDropdownOpen ? Visibility.Visible : Visibility.Collapsed;
            workspaceChevron.Text = _workspaceDropdownOpen ? "▾" : "▴";

            if (_workspaceDropdownOpen)
            {
                // Bind instantly from cache (no blocking!)
                if (_workspaces != null && _workspaces.Count > 0)
                {
                    workspaceItemsControl.ItemsSource = _workspaces;
                    RefreshWorkspacePopupSelection();
                }

                // Refresh the workspace list
                await LoadWorkspacesAsync();
            }
            e.Handled = true;
        }

        /// <summary>
        /// Resets the flag as well as the visuals, so the next toggle opens the popup rather than
        /// closing it.
        /// </summary>
        private void CloseWorkspaceDropdown()
        {
            _workspaceDropdownOpen = false;
            workspaceOverlay.Visibility = Visibility.Collapsed;
            workspaceChevron.Text = "▴";
        }

        // Click overlay backdrop to close
        private void WorkspaceOverlay_Click(object sender, MouseButtonEventArgs e)
        {
            CloseWorkspaceDropdown();
            e.Handled = true;
        }

        /// <summary>
        /// Updates check/people icons + selected highlight in popup items.
        /// Waits for ItemContainerGenerator to generate containers first.
        /// </summary>
        private void RefreshWorkspacePopupSelection()
        {
            if (_workspaces == null) return;

            // If containers are ready, update them immediately
            if (workspaceItemsControl.ItemContainerGenerator.Status == System.Windows.Controls.Primitives.GeneratorStatus.ContainersGenerated)
            {
                UpdateWorkspaceItemIcons();
                return;
            }

            // Otherwise wait for generator to finish
            EventHandler handler = null;
            // The handler is declared as null first so the lambda can refer to itself when
            // unsubscribing.
            handler = (s, e) =>
            {
                if (workspaceItemsControl.ItemContainerGenerator.Status == System.Windows.Controls.Primitives.GeneratorStatus.ContainersGenerated)
                {
                    workspaceItemsControl.ItemContainerGenerator.StatusChanged -= handler;
                    // Dispatch on UI thread after layout
                    Dispatcher.BeginInvoke(new System.Action(() =>
                    {
                        UpdateWorkspaceItemIcons();
                    }), System.Windows.Threading.DispatcherPriority.Loaded);
                }
            };
            workspaceItemsControl.ItemContainerGenerator.StatusChanged += handler;
        }

        /// <summary>
        /// For each generated row, the selected workspace (matched by WorkspaceId) shows the check
        /// icon, hides the people icon and gets the highlight background. Every other row gets the
        /// reverse. Rows without a container are skipped, and missing named parts are ignored
        /// individually.
        /// </summary>
        private void UpdateWorkspaceItemIcons()
        {
            for (int i = 0; i < workspaceItemsControl.Items.Count; i++)
            {
                var container = workspaceItemsControl.ItemContainerGenerator.ContainerFromIndex(i);
                if (container is System.Windows.FrameworkElement element)
                {
                    var ws = workspaceItemsControl.Items[i] as WorkspaceInfo;
                    bool isSelected = _selectedWorkspace != null && ws?.WorkspaceId == _selectedWorkspace.WorkspaceId;

                    var checkIcon = FindChild<System.Windows.Controls.Border>(element, "checkIcon");
                    var peopleIcon = FindChild<System.Windows.Controls.TextBlock>(element, "peopleIcon");
                    var wsBorder = FindChild<System.Windows.Controls.Border>(element, "wsItemBorder");

                    if (checkIcon != null)
                        checkIcon.Visibility = isSelected ? Visibility.Visible : Visibility.Collapsed;
                    if (peopleIcon != null)
                        peopleIcon.Visibility = isSelected ? Visibility.Collapsed : Visibility.Visible;
                    if (wsBorder != null)
                        wsBorder.Background = isSelected
                            ? new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFF0EB"))
                            : Brushes.Transparent;
                }
            }
        }

        /// <summary>
        /// The clicked row's DataContext is its WorkspaceInfo. The popup closes before the await,
        /// so it disappears while the download runs.
        /// </summary>
        private async void WorkspaceItem_Click(object sender, MouseButtonEventArgs e)
        {
            var border = sender as System.Windows.FrameworkElement;
            var ws = border?.DataContext as WorkspaceInfo;
            if (ws == null) return;
            CloseWorkspaceDropdown();
            await SelectWorkspaceAsync(ws);
            e.Handled = true;
        }

        /// <summary>
        /// Hover tint applies only to rows that are not selected, so the selected row keeps the
        /// highlight set by UpdateWorkspaceItemIcons.
        /// </summary>
        private void WorkspaceItem_MouseEnter(object sender, MouseEventArgs e)
        {
            var border = sender as Border;
            if (border != null)
            {
                var ws = border.DataContext as WorkspaceInfo;
                bool isSelected = _selectedWorkspace != null && ws?.WorkspaceId == _selectedWorkspace.WorkspaceId;
                if (!isSelected) border.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F9FAFB"));
            }
        }

        /// <summary>
        /// Restores transparency for rows that are not selected. The selected row's highlight is
        /// left alone.
        /// </summary>
        private void WorkspaceItem_MouseLeave(object sender, MouseEventArgs e)
        {
            var border = sender as Border;
            if (border != null)
            {
                var ws = border.DataContext as WorkspaceInfo;
                bool isSelected = _selectedWorkspace != null && ws?.WorkspaceId == _selectedWorkspace.WorkspaceId;
                if (!isSelected) border.Background = Brushes.Transparent;
            }
        }

        // ── Create workspace footer button ──

        private async void CreateWorkspaceFromDropdown_Click(object sender, MouseButtonEventArgs e)
        {
            CloseWorkspaceDropdown();
            NewWorkspace_Click(sender, new RoutedEventArgs());
            e.Handled = true;
        }

        /// <summary>
        /// Order matters here. The header updates immediately, and the active id is set before the
        /// download so that LoadScripts reads the new workspace's cache. A failed download is only
        /// logged. LoadScripts still runs on whatever is cached, and if that is empty it falls back
        /// to loader resources.
        /// </summary>
        private async System.Threading.Tasks.Task SelectWorkspaceAsync(WorkspaceInfo selected)
        {
            _selectedWorkspace = selected;
            selectedWorkspaceName.Text = selected.Name;

            // 1. Switch active workspace
            DebugLogger.Info($"[SelectWorkspace] Switching to: {selected.WorkspaceId}");
            WorkspaceManager.SetActiveWorkspace(selected.WorkspaceId);

            // 2. Download workspace scripts
            try
            {
                await WorkspaceSyncService.DownloadWorkspaceScriptsAsync(selected.WorkspaceId);
            }
            catch (Exception ex)
            {
                DebugLogger.Info($"[SelectWorkspace] Sync error: {ex.Message}");
            }

            // 3. Refresh scripts
            LoadScripts();
        }

        // ── Visual tree helper ──

        private static T FindChild<T>(DependencyObject parent, string childName) where T : DependencyObject
        {
            if (parent == null) return null;
            int count = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < count; i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is T && child is System.Windows.FrameworkElement fe && fe.Name == childName)
                    return (T)child;
                var result = FindChild<T>(child, childName);
                if (result != null) return result;
            }
            return null;
        }

        // ── Workspace options (gear button) ──

        private async void WorkspaceOptionsButton_Click(object sender, RoutedEventArgs e)
        {
            // Check role for visibility of management options
            var wsId = WorkspaceManager.ActiveWorkspaceId;
            string role = "owner";
            try { role = await WorkspaceManager.GetCurrentUserRoleAsync(wsId); } catch { }

            var menu = new ContextMenu();

            // New Workspace — everyone can create their own
            var newWsItem = new MenuItem { Header = "New Workspace" };
            newWsItem.Click += NewWorkspace_Click;
            menu.Items.Add(newWsItem);

            // Admins and owners can invite and manage members. Everyone can create a workspace.
            if (role == "admin" || role == "owner")
            {
                menu.Items.Add(new Separator());

                var inviteItem = new MenuItem { Header = "Invite Member" };
                inviteItem.Click += InviteMember_Click;
                menu.Items.Add(inviteItem);

                var manageItem = new MenuItem { Header = "Manage Members" };
                manageItem.Click += ManageMembers_Click;
                menu.Items.Add(manageItem);
            }

            // Deletion is offered only to owners, and never for workspace ids starting with
            // "personal_".
            if (role == "owner" && !wsId.StartsWith("personal_"))
            {
                menu.Items.Add(new Separator());

                var deleteItem = new MenuItem { Header = "Delete Workspace" };
                deleteItem.Click += DeleteWorkspace_Click;
                menu.Items.Add(deleteItem);
            }

            menu.IsOpen = true;
        }

        /// <summary>
        /// Needs an OK dialog result and a non-blank name. The workspace list is reloaded before
        /// the lookup so the new id can be found, and a match is switched to through
        /// SelectWorkspaceAsync. Without a match the active workspace stays as it was.
        /// </summary>
        private async void NewWorkspace_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new CreateWorkspaceDialog();
            dialog.Owner = Window.GetWindow(this);
            if (dialog.ShowDialog() == true && !string.IsNullOrWhiteSpace(dialog.WorkspaceName))
            {
                try
                {
                    var wsId = await WorkspaceManager.CreateWorkspaceAsync(dialog.WorkspaceName);
                    // LoadWorkspacesAsync catches and logs its own errors, so a failed reload does
                    // not reach this catch. It only leaves `newWs` unfound.
                    await LoadWorkspacesAsync();

                    // Auto switch to new workspace
                    var newWs = _workspaces?.Find(w => w.WorkspaceId == wsId);
                    if (newWs != null)
                    {
                        await SelectWorkspaceAsync(newWs);
                    }
                }
                catch (Exception ex)
                {
                    TaskDialog.Show("Error", $"Cannot create workspace: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// The workspace name comes from the cache and falls back to the raw id. Members are
        /// fetched before the dialog opens so it can list them. An invite is sent only on an OK
        /// result with a non-blank email.
        /// </summary>
        private async void InviteMember_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var wsId = WorkspaceManager.ActiveWorkspaceId;
                var cached = WorkspaceManager.CachedWorkspaces?.Find(w => w.WorkspaceId == wsId);
                var wsName = cached?.Name ?? wsId;

                // Load members for "Current Members" section
                var members = await WorkspaceManager.LoadWorkspaceMembersAsync(wsId);

                var dialog = new InviteMemberDialog(wsName, members);
                dialog.Owner = Window.GetWindow(this);
                if (dialog.ShowDialog() == true && !string.IsNullOrWhiteSpace(dialog.InvitedEmail))
                {
                    await WorkspaceManager.InviteMemberAsync(wsId, dialog.InvitedEmail, dialog.InvitedRole);
                }
            }
            catch (Exception ex)
            {
                TaskDialog.Show("Error", $"Cannot invite member: {ex.Message}");
            }
        }

        /// <summary>
        /// Opens the same dialog with the same invite call as InviteMember_Click. Only the error
        /// text differs.
        /// </summary>
        private async void ManageMembers_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var wsId = WorkspaceManager.ActiveWorkspaceId;
                var cached = WorkspaceManager.CachedWorkspaces?.Find(w => w.WorkspaceId == wsId);
                var wsName = cached?.Name ?? wsId;

                var members = await WorkspaceManager.LoadWorkspaceMembersAsync(wsId);

                var dialog = new InviteMemberDialog(wsName, members);
                dialog.Owner = Window.GetWindow(this);
                if (dialog.ShowDialog() == true && !string.IsNullOrWhiteSpace(dialog.InvitedEmail))
                {
                    await WorkspaceManager.InviteMemberAsync(wsId, dialog.InvitedEmail, dialog.InvitedRole);
                }
            }
            catch (Exception ex)
            {
                TaskDialog.Show("Error", $"Cannot load members: {ex.Message}");
            }
        }

        /// <summary>
        /// The active id is captured before the confirmation prompt, and that is the id deleted.
        /// Afterwards the list and scripts reload, and LoadScripts reads whichever
        /// ActiveWorkspaceId WorkspaceManager then reports.
        /// </summary>
        private async void DeleteWorkspace_Click(object sender, RoutedEventArgs e)
        {
            var wsId = WorkspaceManager.ActiveWorkspaceId;
            var result = TaskDialog.Show("Delete Workspace",
                "Are you sure you want to delete this workspace?\nAll scripts will be permanently deleted.",
                TaskDialogCommonButtons.Yes | TaskDialogCommonButtons.No);

            if (result == TaskDialogResult.Yes)
            {
                try
                {
                    await WorkspaceManager.DeleteWorkspaceAsync(wsId);
                    await LoadWorkspacesAsync();
                    LoadScripts();
                }
                catch (Exception ex)
                {
                    TaskDialog.Show("Error", $"Cannot delete workspace: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Returns without touching anything when no user id is set, for example after
        /// ClearSession. Otherwise it replaces and rebinds the list, re-matches the selection
        /// against the active id, updates the header and refreshes the row icons. Errors are
        /// logged, not thrown, so callers continue after a failed load.
        /// </summary>
        public async System.Threading.Tasks.Task LoadWorkspacesAsync()
        {
            try
            {
                var uid = SharedState.CurrentUserUid;
                if (string.IsNullOrEmpty(uid)) return;

                _workspaces = await WorkspaceManager.LoadUserWorkspacesAsync(uid);
                workspaceItemsControl.ItemsSource = _workspaces;

                var activeId = WorkspaceManager.ActiveWorkspaceId;
                _selectedWorkspace = _workspaces?.Find(w => w.WorkspaceId == activeId);

                // Update label and icons
                selectedWorkspaceName.Text = _selectedWorkspace?.Name ?? "Select workspace";
                RefreshWorkspacePopupSelection();
            }
            catch (Exception ex)
            {
                DebugLogger.Info($"[LoadWorkspacesAsync] Error: {ex.Message}");
            }
        }

        // ======================================================
        //  Workspace Notifications
        // ======================================================

        private void OnWorkspaceNotification(string message)
        {
            // Must update UI on the UI thread
            Dispatcher.Invoke(() =>
            {
                notificationText.Text = message;
                notificationBanner.Visibility = Visibility.Visible;
            });
        }

        /// <summary>
        /// The banner is hidden only after accepting succeeds. On failure it stays visible and the
        /// error is logged. On success, the workspace list and scripts reload so newly joined
        /// workspaces appear.
        /// </summary>
        private async void AcceptInviteBanner_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                await WorkspaceNotificationListener.AcceptAllInvitesAsync();
                notificationBanner.Visibility = Visibility.Collapsed;

                // Refresh workspaces after accepting invite
                await LoadWorkspacesAsync();
                LoadScripts();
            }
            catch (Exception ex)
            {
                DebugLogger.Info($"[AcceptInviteBanner] Error: {ex.Message}");
            }
        }

        private void DismissBanner_Click(object sender, RoutedEventArgs e)
        {
            // The listener is told about the dismissal before the banner is hidden locally.
            WorkspaceNotificationListener.DismissNotification();
            notificationBanner.Visibility = Visibility.Collapsed;
        }

        // ======================================================
        //  Execute Button Click in dataTemplate
        // ======================================================

        private void ExecuteHumanButton_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            var scriptItem = humanListView.Items.Cast<ScriptItem>()
                .FirstOrDefault(item => item.Name == button?.Tag?.ToString());
            if (scriptItem == null) return;
            // The "Human/" prefix matches the resource key form that LoadScripts strips in its
            // fallback branch.
            string scriptName = $"Human/{scriptItem.Name}";
            ExecuteScript(scriptName);
        }

        // ======================================================
        //  Edit Button Click
        // ======================================================

        private void EditHumanButton_Click(object sender, RoutedEventArgs e)
        {
            DebugLogger.Info("[EditHumanButton_Click] Button clicked!");

            var button = sender as Button;
            string buttonTag = button?.Tag?.ToString();
            DebugLogger.Info($"[EditHumanButton_Click] Button Tag: {buttonTag}");

            var scriptItem = humanListView.Items.Cast<ScriptItem>()
                .FirstOrDefault(item => item.Name == buttonTag);

            if (scriptItem == null)
            {
                DebugLogger.Warn($"[EditHumanButton_Click] ScriptItem not found for: {buttonTag}");
                return;
            }

            DebugLogger.Info($"[EditHumanButton_Click] ScriptItem found: Name={scriptItem.Name}, FullPath={scriptItem.FullPath}");

            DebugLogger.Info("[EditHumanButton_Click] Opening Code Editor...");
            string scriptName = $"Human/{scriptItem.Name}";
            OpenInEditor(scriptName);
        }

        // Inline HotKey editing
        private void HotkeyBorder_MouseEnter(object sender, MouseEventArgs e)
        {
            // Assumes the handler is attached to a Grid cell. Any other sender makes the cast null
            // and throws on the next line.
            var hotkeyCell = sender as Grid;
            hotkeyCell.Background = new SolidColorBrush(Colors.LightGray);
        }

        private void HotkeyBorder_MouseLeave(object sender, MouseEventArgs e)
        {
            var hotkeyCell = sender as Grid;
            hotkeyCell.Background = Brushes.Transparent;
        }

        /// <summary>
        /// Assumes a cell layout where Children[0] is the display TextBlock and Children[1] is the
        /// edit TextBox; HideHotkeyEdit reverses the swap. Marking the event handled keeps the
        /// click from reaching the row.
        /// </summary>
        private void HotkeyText_MouseDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            var textBlock = sender as TextBlock;
            var parent = textBlock.Parent as Grid;
            var textBox = parent.Children[1] as TextBox;

            textBlock.Visibility = Visibility.Collapsed;
            textBox.Visibility = Visibility.Visible;
            textBox.Focus();
            textBox.SelectAll();
        }

        private void HotkeyEdit_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter saves through the same path as losing focus.
            if (e.Key == Key.Return)
            {
                var textBox = sender as TextBox;
                SaveInlineHotkey(textBox);
            }
            else if (e.Key == Key.Escape)
            {
                var textBox = sender as TextBox;
                // Back to the saved key first, so the LostFocus that hiding raises saves no change.
                textBox.GetBindingExpression(TextBox.TextProperty)?.UpdateTarget();
                HideHotkeyEdit(textBox);
            }
        }

        private void HotkeyEdit_LostFocus(object sender, RoutedEventArgs e)
        {
            var textBox = sender as TextBox;
            SaveInlineHotkey(textBox);
        }

        /// <summary>
        /// The entry is upper-cased and trimmed, and the edit box is hidden before validation, so
        /// it is closed even when an error dialog follows. An empty entry removes the binding. Only
        /// the first character is checked, so an entry such as "A1" is stored whole.
        /// </summary>
        private void SaveInlineHotkey(TextBox textBox)
        {
            string scriptName = textBox.Tag?.ToString();
            string key = textBox.Text.ToUpper().Trim();

            HideHotkeyEdit(textBox);

            if (!string.IsNullOrEmpty(key))
            {
                if (!char.IsLetterOrDigit(key[0]))
                {
                    TaskDialog.Show("Error", "Please enter A-Z or 1-9");
                    return;
                }

                // Check duplicate
                var existing = hotkeys.FirstOrDefault(kvp => kvp.Value == key && kvp.Key != scriptName);
                if (existing.Key != null)
                {
                    TaskDialog.Show("Error", $"Ctrl+{key} already assigned to '{existing.Key}'");
                    return;
                }

                hotkeys[scriptName] = key;
            }
            else
            {
                hotkeys.Remove(scriptName);
            }

            // Persists and reloads the listener, then LoadScripts rereads the file and rebuilds
            // the rows so the hotkey column shows the change.
            SaveHotkeys();
            LoadScripts();
        }

        /// <summary>
        /// Reverses HotkeyText_MouseDown and relies on the same child order in the cell Grid.
        /// </summary>
        private void HideHotkeyEdit(TextBox textBox)
        {
            var parent = textBox.Parent as Grid;
            var textBlock = parent.Children[0] as TextBlock;

            textBox.Visibility = Visibility.Collapsed;
            textBlock.Visibility = Visibility.Visible;
        }

        // ======================================================
        //  Avatar popup handlers
        // ======================================================

        private void AvatarButton_Click(object sender, MouseButtonEventArgs e)
        {
            UpdateAvatarInfo();
            _avatarDropdownOpen = !_avatarDropdownOpen;
            avatarOverlay.Visibility = _avatarDropdownOpen ? Visibility.Visible : Visibility.Collapsed;
            e.Handled = true;
        }

        private void CloseAvatarDropdown()
        {
            _avatarDropdownOpen = false;
            avatarOverlay.Visibility = Visibility.Collapsed;
        }

        private void AvatarOverlay_Click(object sender, MouseButtonEventArgs e)
        {
            CloseAvatarDropdown();
            e.Handled = true;
        }

        // Hover effects for logout item
        private void LogoutItem_MouseEnter(object sender, MouseEventArgs e)
        {
            var border = sender as Border;
            if (border != null)
                border.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FEF2F2"));
        }

        private void LogoutItem_MouseLeave(object sender, MouseEventArgs e)
        {
            var border = sender as Border;
            if (border != null)
                border.Background = Brushes.Transparent;
        }

        /// <summary>Update avatar initials and popup user info from current session</summary>
        private void UpdateAvatarInfo()
        {
            try
            {
                var email = SharedState.CurrentUserEmail;
                if (!string.IsNullOrEmpty(email))
                {
                    avatarUserEmail.Text = email;
                    var displayName = email.Contains("@") ? email.Split('@')[0] : email;
                    avatarUserName.Text = displayName;
                    avatarInitials.Text = GetInitials(displayName);
                }
            }
            catch { }
        }

        /// <summary>
        /// Splits on '.', '_', '-' and space. With two or more parts it joins the first letters of
        /// the first two. Otherwise it takes the first two characters of the whole name. Examples:
        /// "a_b_c" → "AB", "abc" → "AB", "x" → "X", empty → "??".
        /// </summary>
        private string GetInitials(string name)
        {
            if (string.IsNullOrEmpty(name)) return "??";
            var parts = name.Split(new[] { '.', '_', '-', ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length >= 2)
                return $"{parts[0][0]}{parts[1][0]}".ToUpper();
            return name.Length >= 2 ? name.Substring(0, 2).ToUpper() : name.ToUpper();
        }

        /// <summary>
        /// The popup is closed before logging out, so the flag and overlay are reset even though
        /// the content is then replaced.
        /// </summary>
        private void LogoutMenuItem_Click(object sender, MouseButtonEventArgs e)
        {
            CloseAvatarDropdown();
            PerformLogout();
        }

        /// <summary>Perform logout: clear session and replace UI with logged-out state.</summary>
        private void PerformLogout()
        {
            try
            {
                DebugLogger.Info("[Logout] Starting logout...");

                WorkspaceNotificationListener.OnNotification -= OnWorkspaceNotification;
                ClearSession();

                // 6. Replace UI with logged-out state
                ShowLoggedOutState();

                DebugLogger.Info("[Logout] Logout completed");
            }
            catch (Exception ex)
            {
                DebugLogger.Error($"[Logout] Error: {ex.Message}");
            }
        }

        /// <summary>
        /// Steps 1-5 of logout, shared with the WebView page's logout: hotkeys and invite polling
        /// stop, the Loader's session and Core's SharedState are cleared, saved credentials are
        /// deleted.
        /// </summary>
        internal static void ClearSession()
        {
            // 1. Stop keyboard listener (hotkeys)
            if (KeyboardListener.IsRunning)
                KeyboardListener.Stop();

            // 2. Stop notification listener
            WorkspaceNotificationListener.Stop();

            // 3. Clear AuthenticationManager state in Loader assembly via reflection
            try
            {
                // Use cross-assembly call via SharedState
                var loaderAssembly = SharedState.LoaderAssembly;
                // Looks up the loader's type by full name and a public static parameterless
                // Logout. A missing type or method makes the null-conditional calls do nothing. An
                // exception thrown inside Logout is caught below, and steps 4 and 5 still run.
                if (loaderAssembly != null)
                {
                    var authType = loaderAssembly.GetType("GarbeRa.AuthenticationManager");
                    var logoutMethod = authType?.GetMethod("Logout",
                        System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
                    logoutMethod?.Invoke(null, null);
                    DebugLogger.Info("[Logout] AuthenticationManager.Logout() called via reflection");
                }
            }
            catch (Exception refEx)
            {
                DebugLogger.Info($"[Logout] Reflection call failed: {refEx.Message}");
            }

            // 4. Clear SharedState
            SharedState.CurrentUserEmail = null;
            // With the uid cleared, LoadWorkspacesAsync returns early until a new login sets it
            // again.
            SharedState.CurrentUserUid = null;
            SharedState.AuthToken = null;
            SharedState.IsAuthenticated = false;

            // 5. Delete saved credentials file
            try
            {
                // Resolves to the roaming AppData GarbeRa\login.dat. A missing file is not an
                // error, and a failed delete is only logged.
                string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                string credFile = Path.Combine(appData, "GarbeRa", "login.dat");
                if (File.Exists(credFile))
                    File.Delete(credFile);
                DebugLogger.Info("[Logout] Saved credentials deleted");
            }
            catch (Exception credEx)
            {
                DebugLogger.Info($"[Logout] Could not delete login.dat: {credEx.Message}");
            }
        }

        /// <summary>Show simple logged-out placeholder UI</summary>
        private void ShowLoggedOutState()
        {
            var panel = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(30)
            };

            var icon = new TextBlock
            {
                Text = "👋",
                FontSize = 48,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 16)
            };

            var title = new TextBlock
            {
                Text = "Logged out",
                FontFamily = BrandFonts.Interface,
                FontSize = 20,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1F2937")),
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 8)
            };

            var subtitle = new TextBlock
            {
                Text = "Click the Activate button\nin the ribbon to log in again.",
                FontFamily = BrandFonts.Interface,
                FontSize = 13,
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#6B7280")),
                HorizontalAlignment = HorizontalAlignment.Center,
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap
            };

            panel.Children.Add(icon);
            panel.Children.Add(title);
            panel.Children.Add(subtitle);

            this.Content = new Grid
            {
                Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F5F5F7")),
                Children = { panel }
            };
        }

        private void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            // Rereads the hotkeys file and script cache and rebinds the full list.
            LoadScripts();
        }

        // ======================================================
        //  New Tool — open editor with TOOL_META template
        // ======================================================

        /// <summary>
        /// The New Tool template. It starts with TOOL_META, so ExtractDescription reads its
        /// "description" field. The string uses CRLF line endings.
        /// </summary>
        internal const string NewToolTemplate = "# TOOL_META_START\r\n" +
            "#   {\r\n" +
            "#     \"name\": \"my_tool\",\r\n" +
            "#     \"description\": \"Description of what this tool does\",\r\n" +
            "#     \"tags\": [],\r\n" +
            "#     \"inputSchema\": {\r\n" +
            "#       \"type\": \"object\",\r\n" +
            "#       \"properties\": {},\r\n" +
            "#       \"required\": []\r\n" +
            "#     }\r\n" +
            "#   }\r\n" +
            "# TOOL_META_END\r\n" +
            "import json\r\n" +
            "from Autodesk.Revit.DB import *\r\n" +
            "# Your code here\r\n" +
            "result_json = json.dumps({\r\n" +
            "    'result': 'Tool executed successfully',\r\n" +
            "    'data': {}\r\n" +
            "})";

        /// <summary>
        /// Opens an editor window seeded with NewToolTemplate under the title "New Human Tool".
        /// Nothing is written to disk here.
        /// </summary>
        private void NewToolButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                EditorWindowManager.Instance.OpenWindow(NewToolTemplate, "New Human Tool");
            }
            catch (Exception ex)
            {
                TaskDialog.Show("Error", $"Cannot open editor: {ex.Message}");
            }
        }

        /// <summary>
        /// An empty name does nothing. Otherwise the command is stored in the static PendingCommand
        /// with a fresh GUID before checking the listener, so it stays stored even when the "MCP
        /// Not Active" dialog is shown instead of running it.
        /// </summary>
        private void ExecuteScript(string scriptName)
        {
            if (!string.IsNullOrEmpty(scriptName))
            {
                try
                {
                    var scriptInstance = new CommandExecutor.MCPListenerScript(scriptName);
                    CommandExecutor.PendingCommand = new CommandExecutor.ScriptExecutionCommand(
                        scriptName, scriptInstance, Guid.NewGuid().ToString());

                    if (PersistentListener.IsRunning)
                    {
                        // Only reached while PersistentListener is running; TriggerExecution is
                        // what lets the stored PendingCommand be picked up.
                        MCPListenerCommand.TriggerExecution();
                    }
                    else
                    {
                        TaskDialog.Show("MCP Not Active", "Please activate the MCP Listener first to execute scripts.");
                    }
                }
                catch (Exception ex)
                {
                    TaskDialog.Show("Error", $"Cannot execute script: {ex.Message}");
                }
            }
        }

        private void OpenInEditor(string scriptName)
        {
            try
            {
                EditorWindowManager.Instance.OpenWindowFromFile(scriptName);
            }
            catch (Exception ex)
            {
                TaskDialog.Show("Error", $"Cannot open script: {ex.Message}");
            }
        }

        /// <summary>
        /// Branches on the listener's current state, not on the toggle's IsChecked. Starting needs
        /// the ExternalEvent from HotKeyManager, the Revit mechanism for running work in API
        /// context. The button state is updated only after a successful start or stop.
        /// </summary>
        private void HotKeysToggleButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                DebugLogger.Info($"[HotKeysToggleButton_Click] Button clicked!");
                DebugLogger.Info($"[HotKeysToggleButton_Click] Current state: IsRunning={KeyboardListener.IsRunning}");

                if (!KeyboardListener.IsRunning)
                {
                    DebugLogger.Info($"[HotKeysToggleButton_Click] Attempting to START HotKeys...");

                    // Get ExternalEvent from HotKeyManager
                    var externalEvent = HotKeyManager.GetEvent();

                    if (externalEvent != null)
                    {
                        DebugLogger.Info($"[HotKeysToggleButton_Click] Got ExternalEvent from HotKeyManager");
                        KeyboardListener.Start(externalEvent);
                        DebugLogger.Info($"[HotKeysToggleButton_Click] KeyboardListener.Start() completed");
                        UpdateHotKeysButtonState(true);
                        DebugLogger.Info($"[HotKeysToggleButton_Click] Button state updated to ACTIVE");
                    }
                    else
                    {
                        DebugLogger.Error($"[HotKeysToggleButton_Click] Failed to get ExternalEvent from HotKeyManager!");
                        TaskDialog.Show("Error", "Cannot initialize HotKeys system. ExternalEvent not available.");
                    }
                }
                else
                {
                    DebugLogger.Info($"[HotKeysToggleButton_Click] Attempting to STOP HotKeys...");
                    KeyboardListener.Stop();
                    DebugLogger.Info($"[HotKeysToggleButton_Click] KeyboardListener.Stop() completed");
                    UpdateHotKeysButtonState(false);
                    DebugLogger.Info($"[HotKeysToggleButton_Click] Button state updated to INACTIVE");
                }

                DebugLogger.Info($"[HotKeysToggleButton_Click] Operation completed successfully");
            }
            catch (Exception ex)
            {
                DebugLogger.Error($"[HotKeysToggleButton_Click] ERROR: {ex.Message}");
                DebugLogger.Error($"[HotKeysToggleButton_Click] Stack Trace: {ex.StackTrace}");
                TaskDialog.Show("Error", $"Failed to toggle HotKeys:\n{ex.Message}");
            }
        }

        /// <summary>
        /// Sets IsChecked explicitly so the toggle mirrors KeyboardListener instead of the flip a
        /// ToggleButton makes on its own when clicked. Errors are logged only.
        /// </summary>
        private void UpdateHotKeysButtonState(bool isActive)
        {
            try
            {
                DebugLogger.Info($"[UpdateHotKeysButtonState] Updating button state to: {(isActive ? "ACTIVE" : "INACTIVE")}");

                if (hotKeysToggleButton != null)
                {
                    // ToggleButton — sync visual state with KeyboardListener.IsRunning
                    hotKeysToggleButton.IsChecked = isActive;
                    hotKeysToggleButton.ToolTip = isActive
                        ? "HotKeys are ACTIVE — click to deactivate"
                        : "Click to activate keyboard shortcuts";

                    DebugLogger.Info($"[UpdateHotKeysButtonState] Toggle set to {(isActive ? "ON" : "OFF")}");
                }
                else
                {
                    DebugLogger.Warn($"[UpdateHotKeysButtonState] hotKeysToggleButton is NULL!");
                }
            }
            catch (Exception ex)
            {
                DebugLogger.Error($"[UpdateHotKeysButtonState] ERROR: {ex.Message}");
                DebugLogger.Error($"[UpdateHotKeysButtonState] Stack Trace: {ex.StackTrace}");
            }
        }
    }
}
