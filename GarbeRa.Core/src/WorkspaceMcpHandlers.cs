/*
 * Lets a signed-in user search scripts across every workspace they can reach and switch the active
 * workspace. WorkspaceMcpCatalog builds the accessible list from Firestore, starting from the
 * user's membership document plus the user's own uid, and resolves each id to a workspace document
 * and a role. Both handlers call it first. Search then lists each workspace's scripts collection
 * at the same time and filters them, while select checks the requested id against that list,
 * downloads its scripts, and only then updates WorkspaceManager and any open panes. The async
 * Firestore calls run under Task.Run and are blocked on, so each handler stays synchronous.
 */
using GarbeRa;
using GarbeRa.Models;
using GarbeRa.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

internal static class WorkspaceMcpCatalog
{
    /// <summary>
    /// Throws when nobody is signed in; otherwise returns the workspaces where the user has a role,
    /// sorted by name.
    /// </summary>
    public static List<WorkspaceInfo> LoadAccessibleWorkspaces()
    {
        var uid = SharedState.CurrentUserUid;
        if (!SharedState.IsAuthenticated || string.IsNullOrWhiteSpace(uid))
            throw new InvalidOperationException("Sign in to GarbeRa before searching or selecting workspaces.");

        return Task.Run(async () =>
        {
            var userDocument = await FirestoreClient.GetDocumentAsync("user_workspaces/" + uid);
            // The uid is always a candidate because the user's personal workspace uses the uid as
            // its id; the ordinal set drops ids repeated in the membership list.
            var ids = new HashSet<string>(StringComparer.Ordinal) { uid };
            if (userDocument != null && userDocument.TryGetValue("workspaceIds", out var rawIds))
            {
                // A workspaceIds field that is present but not a list is an error rather than
                // being treated as empty.
                if (!(rawIds is IEnumerable<object> values))
                    throw new InvalidOperationException("GarbeRa could not read the user's workspace membership list.");

                foreach (var rawId in values)
                {
                    var id = rawId?.ToString();
                    if (!string.IsNullOrWhiteSpace(id)) ids.Add(id);
                }
            }

            // Every workspace document is fetched at the same time; a missing document or one with
            // no role for the user yields null, which is filtered out below.
            var workspaceTasks = ids.Select(async id =>
            {
                var document = await FirestoreClient.GetDocumentAsync("workspaces/" + id);
                if (document == null) return null;

                var members = document.TryGetValue("members", out var rawMembers) ? rawMembers as Dictionary<string, object> : null;
                // The personal workspace defaults to owner, and a members entry overrides that.
                // Any other workspace needs a non-blank entry, so a workspace with members {uid:
                // "editor"} gives "editor", and one with no members map is dropped.
                var role = id == uid ? "owner" : null;
                if (members != null && members.TryGetValue(uid, out var memberRole)) role = memberRole?.ToString();
                if (string.IsNullOrWhiteSpace(role)) return null;

                // Name falls back to the id, Type to "team", and MemberCount to 1 when there is no
                // members map.
                return new WorkspaceInfo
                {
                    WorkspaceId = id,
                    Name = document.TryGetValue("name", out var rawName) ? rawName?.ToString() ?? id : id,
                    Type = document.TryGetValue("type", out var rawType) ? rawType?.ToString() ?? "team" : "team",
                    CurrentUserRole = role,
                    MemberCount = members?.Count ?? 1
                };
            });

            var result = await Task.WhenAll(workspaceTasks);
            return result.Where(w => w != null).OrderBy(w => w.Name, StringComparer.OrdinalIgnoreCase).ToList();
        }).GetAwaiter().GetResult();
    }
}

public class SearchWorkspaceScriptsHandler : ICommandHandler
{
    public CommandResult Handle(CommandContext ctx)
    {
        // An empty query matches every named script.
        var query = ctx.Parameters?.query?.ToString()?.Trim() ?? "";
        try
        {
            var workspaces = WorkspaceMcpCatalog.LoadAccessibleWorkspaces();
            // One list call per workspace, all awaited together; if any call fails, the whole
            // search fails through the catch below.
            var scriptDocuments = Task.Run(async () => await Task.WhenAll(workspaces.Select(async workspace =>
                new { Workspace = workspace, Documents = await FirestoreClient.ListDocumentsAsync("workspaces/" + workspace.WorkspaceId + "/scripts") }))).GetAwaiter().GetResult();

            var matches = new List<Dictionary<string, object>>();
            int scanned = 0;
            foreach (var item in scriptDocuments)
            {
                foreach (var doc in item.Documents)
                {
                    var name = doc.TryGetValue("name", out var rawName) ? rawName?.ToString() : null;
                    // Documents without a name are neither matched nor counted in total_scripts.
                    if (string.IsNullOrWhiteSpace(name)) continue;
                    scanned++;
                    var description = doc.TryGetValue("description", out var rawDescription) ? rawDescription?.ToString() ?? "" : "";
                    // A script matches when the query appears, ignoring case, in either its name
                    // or its description.
                    if (!string.IsNullOrEmpty(query) &&
                        name.IndexOf(query, StringComparison.OrdinalIgnoreCase) < 0 &&
                        description.IndexOf(query, StringComparison.OrdinalIgnoreCase) < 0)
                        continue;

                    var fullPath = doc.TryGetValue("__name__", out var rawPath) ? rawPath?.ToString() ?? "" : "";
                    // The id is the last segment of the document path, so
                    // "workspaces/w1/scripts/s9" gives "s9". A missing path gives "", because
                    // LastIndexOf returns -1 and Substring(0) returns the whole empty string.
                    var scriptId = fullPath.Substring(fullPath.LastIndexOf('/') + 1);
                    matches.Add(new Dictionary<string, object>
                    {
                        ["script_id"] = scriptId,
                        ["name"] = name,
                        ["description"] = description,
                        ["workspace_id"] = item.Workspace.WorkspaceId,
                        ["workspace_name"] = item.Workspace.Name,
                        ["workspace_role"] = item.Workspace.CurrentUserRole,
                        ["is_active_workspace"] = item.Workspace.WorkspaceId == WorkspaceManager.ActiveWorkspaceId
                    });
                }
            }

            matches = matches.OrderBy(m => m["name"].ToString(), StringComparer.OrdinalIgnoreCase)
                             .ThenBy(m => m["workspace_name"].ToString(), StringComparer.OrdinalIgnoreCase)
                             .ToList();
            // Names that appear more than once among the matches, ignoring case, for example two
            // "Export" scripts in different workspaces, cause requires_disambiguation to be set.
            var repeatedNames = matches.GroupBy(m => m["name"].ToString(), StringComparer.OrdinalIgnoreCase)
                                       .Where(g => g.Count() > 1)
                                       .Select(g => g.Key)
                                       .ToList();
            // Counts matches whose whole name equals the query. With an empty query this is 0,
            // since blank names were skipped.
            int exactCount = matches.Count(m => string.Equals(m["name"].ToString(), query, StringComparison.OrdinalIgnoreCase));

            return CommandResult.Ok($"Found {matches.Count} matching scripts across {workspaces.Count} accessible workspaces.", new Dictionary<string, object>
            {
                ["query"] = query,
                ["workspace_count"] = workspaces.Count,
                ["total_scripts"] = scanned,
                ["match_count"] = matches.Count,
                ["active_workspace_id"] = WorkspaceManager.ActiveWorkspaceId,
                ["workspaces"] = workspaces.Select(w => new { workspace_id = w.WorkspaceId, name = w.Name, role = w.CurrentUserRole, is_active = w.WorkspaceId == WorkspaceManager.ActiveWorkspaceId }).ToList(),
                ["matches"] = matches,
                ["repeated_names"] = repeatedNames,
                ["exact_match_count"] = exactCount,
                ["requires_disambiguation"] = repeatedNames.Count > 0,
                ["instruction"] = repeatedNames.Count > 0 ? "Multiple scripts have this exact name. Ask the user to choose a workspace before selecting or editing." : "Select the exact workspace_id before opening or saving a script in another workspace."
            });
        }
        catch (Exception ex)
        {
            // Any failure, including a sign-in or membership read error, is reported as one error
            // with a fixed code.
            return CommandResult.Error("Could not search every accessible workspace: " + ex.Message, new Dictionary<string, object> { ["error"] = "workspace_search_failed" });
        }
    }
}

public class SelectWorkspaceHandler : ICommandHandler
{
    public CommandResult Handle(CommandContext ctx)
    {
        // The id is trimmed and then required.
        var requestedId = ctx.Parameters?.workspace_id?.ToString()?.Trim();
        if (string.IsNullOrWhiteSpace(requestedId))
            return CommandResult.Error("workspace_id is required.", new Dictionary<string, object> { ["error"] = "missing_workspace_id" });

        try
        {
            var workspaces = WorkspaceMcpCatalog.LoadAccessibleWorkspaces();
            // The id must be an exact ordinal match in the accessible list, so an unknown or
            // foreign id is refused before anything is downloaded.
            var selected = workspaces.FirstOrDefault(w => string.Equals(w.WorkspaceId, requestedId, StringComparison.Ordinal));
            if (selected == null)
                return CommandResult.Error("That workspace is not accessible to the signed-in user.", new Dictionary<string, object> { ["error"] = "workspace_not_accessible" });

            // Prepare the whole target workspace first, then change SharedState/UI.
            Task.Run(() => WorkspaceSyncService.DownloadWorkspaceScriptsAsync(requestedId)).GetAwaiter().GetResult();
            // Setting the cache and active workspace after the download means a failed download
            // leaves the previous active workspace in place.
            WorkspaceManager.SetCachedWorkspaces(workspaces);
            WorkspaceManager.SetActiveWorkspace(requestedId);

            // The web pane gets the selection and a rebuilt workspace list only when an instance
            // exists; the classic pane is refreshed either way.
            var pane = WebViewScriptManagerPane._instance;
            if (pane != null)
            {
                pane.PostMessage("mcpWorkspaceSelected", new { workspaceId = requestedId });
                pane.PostMessage("workspaces", WebViewBridge.WorkspaceList(workspaces, requestedId));
                WebViewScriptManagerPane.RefreshIfOpen();
            }
            ScriptManagerPane.RefreshIfOpen();

            // The reported active id is read back from WorkspaceManager after the switch.
            return CommandResult.Ok($"Active workspace is now '{selected.Name}'.", new Dictionary<string, object>
            {
                ["workspace_id"] = requestedId,
                ["workspace_name"] = selected.Name,
                ["role"] = selected.CurrentUserRole,
                ["active_workspace_id"] = WorkspaceManager.ActiveWorkspaceId
            });
        }
        catch (Exception ex)
        {
            // Errors from loading, downloading or refreshing the UI all end up here with a single
            // error code.
            return CommandResult.Error("Could not select the workspace: " + ex.Message, new Dictionary<string, object> { ["error"] = "workspace_selection_failed" });
        }
    }
}
