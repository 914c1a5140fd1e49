// Stand-in (test infrastructure, not product code): the product's backend API under /api on every
// backend host the code names. Routes and shapes come from the product's callers
// (BackendApiClient, WorkspaceManager, WorkspaceSyncService, AuthenticationManager,
// InstallerAutoUpdater): GET /me, GET /me/update-access, POST /v1/bootstrap, workspaces and their
// members, invites, scripts with versions, and deletion in chunks. Bearer ID token auth; failures
// use the {"error":{"code","message"}} envelope the clients parse; a repeated Idempotency-Key
// replays the first answer. What it writes is Firestore state, so Firestore reads see it.
using System.Text;
using System.Text.Json.Nodes;

namespace CloudStandIn;

public sealed class ApiError : Exception
{
    public int Status { get; }
    public string Code { get; }

    public ApiError(string code, string message) : base(message)
    {
        Code = code;
        Status = code switch
        {
            "UNAUTHENTICATED" => 401,
            "FORBIDDEN" or "EMAIL_NOT_VERIFIED" or "ACCOUNT_DISABLED" => 403,
            "NOT_FOUND" => 404,
            "VERSION_CONFLICT" or "ALREADY_EXISTS" or "IDEMPOTENCY_CONFLICT" => 409,
            "PAYLOAD_TOO_LARGE" => 413,
            _ => 400
        };
    }
}

public sealed class BackendEndpoints
{
    private const int MaxCodeLength = 1_000_000;
    private static readonly string[] AssignableRoles = { "admin", "editor", "guest" };
    private readonly CloudState _s;

    public BackendEndpoints(CloudState state) => _s = state;

    public async Task Handle(HttpContext ctx)
    {
        string raw = Http.RawPath(ctx);
        string method = ctx.Request.Method.ToUpperInvariant();
        string text = await Http.BodyText(ctx);
        string? idemKey = ctx.Request.Headers["Idempotency-Key"];
        int status;
        JsonNode answer;
        lock (_s.Gate)
        {
            try
            {
                if (!raw.StartsWith("/api/", StringComparison.Ordinal)) throw new ApiError("NOT_FOUND", "No such endpoint.");
                var seg = Http.Segments(raw[4..]);
                var user = _s.UserForIdToken(CloudState.BearerToken(ctx.Request))
                    ?? throw new ApiError("UNAUTHENTICATED", "The ID token is missing, invalid or expired.");
                var body = Http.ParseObject(text) ?? throw new ApiError("INVALID_ARGUMENT", "The request body is not a JSON object.");

                string? cacheKey = null, bodyHash = null;
                if (!string.IsNullOrEmpty(idemKey) && method != "GET")
                {
                    bodyHash = CloudState.Sha256(Encoding.UTF8.GetBytes(text));
                    cacheKey = user.Uid + "|" + method + "|" + raw + "|" + idemKey;
                    if (_s.Idempotency.TryGetValue(cacheKey, out var prior))
                    {
                        if (prior.BodyHash != bodyHash)
                            throw new ApiError("IDEMPOTENCY_CONFLICT", "This Idempotency-Key was used with a different request.");
                        ctx.Response.Headers["Idempotent-Replayed"] = "true";
                        status = prior.Status;
                        answer = JsonNode.Parse(prior.Body)!;
                        goto done;
                    }
                }
                answer = Route(method, seg, user, body);
                status = method == "POST" && answer["$created"] != null ? 201 : 200;
                answer.AsObject().Remove("$created");
                if (cacheKey != null) _s.Idempotency[cacheKey] = (bodyHash!, status, answer.ToJsonString());
            }
            catch (ApiError e)
            {
                status = e.Status;
                answer = new JsonObject { ["error"] = new JsonObject { ["code"] = e.Code, ["message"] = e.Message } };
            }
        }
        done:
        await Http.Json(ctx, status, answer);
    }

    private JsonObject Route(string method, string[] seg, AuthUser user, JsonObject body)
    {
        string route = method + " " + string.Join('/', seg.Select((s, i) => IsParam(seg, i) ? "*" : s));
        switch (route)
        {
            case "GET me": return Me(user);
            case "GET me/update-access": return UpdateAccess(user);
            case "POST v1/bootstrap": return Bootstrap(user);
        }
        RequireActiveAccount(user);
        switch (route)
        {
            case "POST v1/workspaces": return CreateWorkspace(user, body);
            case "GET v1/workspaces/*": return new JsonObject { ["workspace"] = WorkspaceJson(seg[2], RequireMember(seg[2], user), user.Uid) };
            case "DELETE v1/workspaces/*": return StartDeletion(seg[2], user);
            case "POST v1/workspaces/*/deletion-chunk": return DeletionChunk(seg[2], user);
            case "GET v1/workspaces/*/members": return Members(seg[2], user);
            case "DELETE v1/workspaces/*/members/*": return RemoveMember(seg[2], seg[4], user);
            case "PATCH v1/workspaces/*/members/*": return ChangeRole(seg[2], seg[4], user, body);
            case "POST v1/workspaces/*/transfer-ownership": return TransferOwnership(seg[2], user, body);
            case "POST v1/workspaces/*/invites": return Invite(seg[2], user, body);
            case "POST v1/workspaces/*/scripts": return CreateScript(seg[2], user, body);
            case "GET v1/invites": return PendingInvites(user);
            case "POST v1/invites/*/accept": return AcceptInvite(seg[2], user);
            case "PATCH v1/scripts/*/*": return UpdateScript(seg[2], seg[3], user, body);
            case "DELETE v1/scripts/*/*": return DeleteScript(seg[2], seg[3], user);
        }
        throw new ApiError("NOT_FOUND", "No such endpoint: " + method + " /" + string.Join('/', seg));
    }

    /// <summary>Which path segments are ids: v1/workspaces/{id}/members/{uid},
    /// v1/invites/{id}/accept, v1/scripts/{ws}/{id}.</summary>
    private static bool IsParam(string[] seg, int i)
    {
        if (seg.Length < 2 || seg[0] != "v1") return false;
        return seg[1] switch
        {
            "workspaces" => i == 2 || (i == 4 && seg[3] == "members"),
            "invites" => i == 2,
            "scripts" => i == 2 || i == 3,
            _ => false
        };
    }

    // ── Account ─────────────────────────────────────────────────────

    private JsonObject? Account(AuthUser user) => _s.Doc("accounts/" + user.Uid);

    private void RequireActiveAccount(AuthUser user)
    {
        var account = Account(user);
        if (account == null || (bool?)account["bootstrapCompleted"] != true)
            throw new ApiError("FORBIDDEN", "Finish setting up your account first.");
        if (!user.EmailVerified) throw new ApiError("EMAIL_NOT_VERIFIED", "Verify your email first.");
        if ((string?)account["status"] != "active") throw new ApiError("ACCOUNT_DISABLED", "This account is disabled.");
    }

    private JsonObject Me(AuthUser user)
    {
        var account = Account(user);
        if (account == null)
        {
            return new JsonObject
            {
                ["account"] = null,
                ["bootstrapRequired"] = true,
                ["workspaces"] = new JsonArray(),
                ["usage"] = new JsonObject { ["workspaces"] = new JsonObject() }
            };
        }
        bool completed = (bool?)account["bootstrapCompleted"] == true;
        bool usable = completed && user.EmailVerified && (string?)account["status"] == "active";
        var list = new JsonArray();
        var usage = new JsonObject();
        if (usable)
        {
            foreach (var (id, data) in _s.WorkspacesOf(user.Uid))
            {
                list.Add(WorkspaceJson(id, data, user.Uid));
                usage[id] = new JsonObject
                {
                    ["members"] = (data["members"] as JsonObject)?.Count ?? 0,
                    ["scripts"] = _s.ChildIds("workspaces/" + id + "/scripts").Count
                };
            }
        }
        return new JsonObject
        {
            ["account"] = new JsonObject
            {
                ["uid"] = user.Uid,
                ["email"] = user.Email,
                ["emailVerified"] = user.EmailVerified,
                ["plan"] = (string?)account["plan"] ?? "free",
                ["status"] = (string?)account["status"] ?? "active",
                ["bootstrapCompleted"] = completed
            },
            ["bootstrapRequired"] = !completed,
            ["workspaces"] = list,
            ["usage"] = new JsonObject { ["workspaces"] = usage }
        };
    }

    private JsonObject UpdateAccess(AuthUser user)
    {
        var account = Account(user);
        string status = account == null ? "missing" : (string?)account["status"] ?? "active";
        var access = account?["updateAccess"] as JsonObject;
        bool allowed = account != null && user.EmailVerified && status == "active" && (bool?)access?["allowed"] == true;
        return new JsonObject
        {
            ["product"] = "garbera",
            ["profile"] = "test",
            ["uid"] = user.Uid,
            ["status"] = status,
            ["allowed"] = allowed,
            ["targetVersion"] = allowed ? (string?)access?["targetVersion"] ?? "" : ""
        };
    }

    private JsonObject Bootstrap(AuthUser user)
    {
        if (!user.EmailVerified) throw new ApiError("EMAIL_NOT_VERIFIED", "Verify your email first.");
        var now = FirestoreValues.Timestamp(DateTime.UtcNow);
        var account = Account(user);
        if (account == null)
        {
            account = new JsonObject
            {
                ["email"] = user.Email,
                ["plan"] = "free",
                ["status"] = "active",
                ["bootstrapCompleted"] = false,
                ["updateAccess"] = new JsonObject { ["allowed"] = false, ["targetVersion"] = "" },
                ["createdAt"] = now.DeepClone()
            };
        }
        if ((bool?)account["bootstrapCompleted"] != true && (string?)account["status"] == "active")
        {
            if (_s.Doc("workspaces/" + user.Uid) == null)
            {
                _s.SetDoc("workspaces/" + user.Uid, NewWorkspace("Personal", "personal", user.Uid));
            }
            account["bootstrapCompleted"] = true;
            account["bootstrappedAt"] = now.DeepClone();
        }
        _s.SetDoc("accounts/" + user.Uid, account);
        _s.SyncUserWorkspaces(user.Uid);
        return new JsonObject { ["summary"] = Me(user) };
    }

    // ── Workspaces ──────────────────────────────────────────────────

    private static JsonObject WorkspaceJson(string id, JsonObject data, string uid) => new()
    {
        ["id"] = id,
        ["name"] = (string?)data["name"] ?? id,
        ["type"] = (string?)data["type"] ?? "team",
        ["role"] = CloudState.RoleOf(data, uid),
        ["ownerUid"] = (string?)data["ownerUid"],
        ["status"] = (string?)data["status"] ?? "active",
        ["memberCount"] = (data["members"] as JsonObject)?.Count ?? 0
    };

    private static JsonObject NewWorkspace(string name, string type, string ownerUid) => new()
    {
        ["name"] = name,
        ["type"] = type,
        ["ownerUid"] = ownerUid,
        ["members"] = new JsonObject { [ownerUid] = "owner" },
        ["status"] = "active",
        ["createdAt"] = FirestoreValues.Timestamp(DateTime.UtcNow)
    };

    private JsonObject RequireMember(string id, AuthUser user)
    {
        var ws = _s.Doc("workspaces/" + id) ?? throw new ApiError("NOT_FOUND", "Workspace not found.");
        if (CloudState.RoleOf(ws, user.Uid) == null) throw new ApiError("FORBIDDEN", "You are not a member of this workspace.");
        return ws;
    }

    private JsonObject RequireUsable(string id, AuthUser user, params string[] roles)
    {
        var ws = RequireMember(id, user);
        if ((string?)ws["status"] == "deleting") throw new ApiError("INVALID_ARGUMENT", "This workspace is being deleted.");
        if (roles.Length > 0 && !roles.Contains(CloudState.RoleOf(ws, user.Uid)))
            throw new ApiError("FORBIDDEN", "Your role in this workspace does not allow this.");
        return ws;
    }

    private JsonObject CreateWorkspace(AuthUser user, JsonObject body)
    {
        string name = ((string?)body["name"] ?? "").Trim();
        if (name.Length == 0 || name.Length > 100) throw new ApiError("INVALID_ARGUMENT", "A workspace name of 1 to 100 characters is required.");
        string id = CloudState.NewId("ws-");
        var data = NewWorkspace(name, "team", user.Uid);
        _s.SetDoc("workspaces/" + id, data);
        _s.SyncUserWorkspaces(user.Uid);
        return new JsonObject { ["workspace"] = WorkspaceJson(id, data, user.Uid), ["$created"] = true };
    }

    private JsonObject StartDeletion(string id, AuthUser user)
    {
        if (_s.DeletedWorkspaces.Contains(id)) return new JsonObject { ["workspaceId"] = id, ["status"] = "deleted", ["remaining"] = 0 };
        var ws = RequireMember(id, user);
        if (CloudState.RoleOf(ws, user.Uid) != "owner") throw new ApiError("FORBIDDEN", "Only the owner can delete a workspace.");
        if ((string?)ws["type"] == "personal") throw new ApiError("INVALID_ARGUMENT", "The personal workspace can't be deleted.");
        if ((string?)ws["status"] != "deleting")
        {
            ws["status"] = "deleting";
            ws["deletionStartedAt"] = FirestoreValues.Timestamp(DateTime.UtcNow);
            _s.SetDoc("workspaces/" + id, ws);
        }
        return new JsonObject { ["workspaceId"] = id, ["status"] = "deleting", ["remaining"] = _s.ChildIds("workspaces/" + id + "/scripts").Count };
    }

    private JsonObject DeletionChunk(string id, AuthUser user)
    {
        if (_s.DeletedWorkspaces.Contains(id)) return new JsonObject { ["workspaceId"] = id, ["status"] = "deleted", ["remaining"] = 0, ["deleted"] = 0 };
        var ws = RequireMember(id, user);
        if (CloudState.RoleOf(ws, user.Uid) != "owner") throw new ApiError("FORBIDDEN", "Only the owner can delete a workspace.");
        if ((string?)ws["status"] != "deleting") throw new ApiError("INVALID_ARGUMENT", "Deletion of this workspace has not been started.");

        string scripts = "workspaces/" + id + "/scripts";
        var chunk = _s.ChildIds(scripts).Take(_s.DeletionChunkSize).ToList();
        foreach (var sid in chunk) _s.DeleteDoc(scripts + "/" + sid);
        int remaining = _s.ChildIds(scripts).Count;
        if (remaining > 0)
            return new JsonObject { ["workspaceId"] = id, ["status"] = "deleting", ["remaining"] = remaining, ["deleted"] = chunk.Count };

        var memberUids = (ws["members"] as JsonObject)?.Select(p => p.Key).ToList() ?? new List<string>();
        foreach (var path in _s.Docs.Keys.Where(k => k.StartsWith("workspaces/" + id + "/", StringComparison.Ordinal)).ToList()) _s.DeleteDoc(path);
        _s.DeleteDoc("workspaces/" + id);
        foreach (var inviteId in _s.ChildIds("invites"))
            if ((string?)_s.Doc("invites/" + inviteId)!["workspaceId"] == id) _s.DeleteDoc("invites/" + inviteId);
        _s.DeletedWorkspaces.Add(id);
        foreach (var uid in memberUids) _s.SyncUserWorkspaces(uid);
        return new JsonObject { ["workspaceId"] = id, ["status"] = "deleted", ["remaining"] = 0, ["deleted"] = chunk.Count };
    }

    // ── Members ─────────────────────────────────────────────────────

    private JsonObject MemberJson(string uid, string? role) => new()
    {
        ["uid"] = uid,
        ["email"] = _s.Users.TryGetValue(uid, out var u) ? u.Email : null,
        ["role"] = role
    };

    private JsonObject Members(string id, AuthUser user)
    {
        var ws = RequireMember(id, user);
        var list = new JsonArray();
        foreach (var (uid, role) in ((JsonObject)ws["members"]!).OrderBy(p => (string?)p.Value == "owner" ? 0 : 1).ThenBy(p => _s.Users.TryGetValue(p.Key, out var u) ? u.Email : p.Key, StringComparer.OrdinalIgnoreCase))
            list.Add(MemberJson(uid, (string?)role));
        return new JsonObject { ["workspaceId"] = id, ["members"] = list };
    }

    private JsonObject RemoveMember(string id, string memberUid, AuthUser user)
    {
        var ws = RequireUsable(id, user);
        var members = (JsonObject)ws["members"]!;
        string? actorRole = CloudState.RoleOf(ws, user.Uid);
        if (memberUid != user.Uid && actorRole != "owner" && actorRole != "admin")
            throw new ApiError("FORBIDDEN", "Only the owner or an admin can remove members.");
        string? targetRole = CloudState.RoleOf(ws, memberUid) ?? throw new ApiError("NOT_FOUND", "That user is not a member of this workspace.");
        if (targetRole == "owner") throw new ApiError("FORBIDDEN", "Transfer ownership before removing the owner.");
        members.Remove(memberUid);
        _s.SetDoc("workspaces/" + id, ws);
        _s.SyncUserWorkspaces(memberUid);
        return new JsonObject { ["workspaceId"] = id, ["removed"] = true, ["uid"] = memberUid };
    }

    private JsonObject ChangeRole(string id, string memberUid, AuthUser user, JsonObject body)
    {
        var ws = RequireUsable(id, user, "owner", "admin");
        string? role = (string?)body["role"];
        if (role == null || !AssignableRoles.Contains(role)) throw new ApiError("INVALID_ARGUMENT", "role must be admin, editor or guest.");
        string? targetRole = CloudState.RoleOf(ws, memberUid) ?? throw new ApiError("NOT_FOUND", "That user is not a member of this workspace.");
        if (targetRole == "owner") throw new ApiError("FORBIDDEN", "The owner's role changes only by transferring ownership.");
        ws["members"]![memberUid] = role;
        _s.SetDoc("workspaces/" + id, ws);
        return new JsonObject { ["workspaceId"] = id, ["member"] = MemberJson(memberUid, role) };
    }

    private JsonObject TransferOwnership(string id, AuthUser user, JsonObject body)
    {
        var ws = RequireUsable(id, user, "owner");
        string? newOwner = (string?)body["newOwnerUid"];
        if ((string?)ws["type"] == "personal") throw new ApiError("INVALID_ARGUMENT", "The personal workspace can't change owner.");
        if (string.IsNullOrWhiteSpace(newOwner) || newOwner == user.Uid) throw new ApiError("INVALID_ARGUMENT", "newOwnerUid must name another member.");
        if (CloudState.RoleOf(ws, newOwner) == null) throw new ApiError("NOT_FOUND", "The new owner must be a member of this workspace.");
        ws["members"]![newOwner] = "owner";
        ws["members"]![user.Uid] = "admin";
        ws["ownerUid"] = newOwner;
        _s.SetDoc("workspaces/" + id, ws);
        return new JsonObject { ["workspace"] = WorkspaceJson(id, ws, user.Uid) };
    }

    // ── Invites ─────────────────────────────────────────────────────

    private static JsonObject InviteJson(string id, JsonObject data)
    {
        var copy = (JsonObject)data.DeepClone();
        copy["id"] = id;
        foreach (var key in copy.Where(p => p.Value is JsonObject o && o["$timestamp"] != null).Select(p => p.Key).ToList())
            copy[key] = (string?)copy[key]!["$timestamp"];
        return copy;
    }

    private JsonObject Invite(string id, AuthUser user, JsonObject body)
    {
        var ws = RequireUsable(id, user, "owner", "admin");
        if ((string?)ws["type"] == "personal") throw new ApiError("INVALID_ARGUMENT", "The personal workspace can't be shared.");
        string email = ((string?)body["email"] ?? "").Trim();
        string role = (string?)body["role"] ?? "editor";
        int at = email.IndexOf('@');
        if (at <= 0 || at == email.Length - 1) throw new ApiError("INVALID_ARGUMENT", "A valid email is required.");
        if (!AssignableRoles.Contains(role)) throw new ApiError("INVALID_ARGUMENT", "role must be admin, editor or guest.");
        var invitee = _s.UserByEmail(email);
        if (invitee != null && CloudState.RoleOf(ws, invitee.Uid) != null) throw new ApiError("ALREADY_EXISTS", "That user is already a member.");

        foreach (var existingId in _s.ChildIds("invites"))
        {
            var existing = _s.Doc("invites/" + existingId)!;
            if ((string?)existing["workspaceId"] == id && (string?)existing["status"] == "pending"
                && string.Equals((string?)existing["email"], email, StringComparison.OrdinalIgnoreCase))
            {
                existing["role"] = role;
                _s.SetDoc("invites/" + existingId, existing);
                return new JsonObject { ["invite"] = InviteJson(existingId, existing) };
            }
        }
        string inviteId = CloudState.NewId("inv-");
        var data = new JsonObject
        {
            ["workspaceId"] = id,
            ["workspaceName"] = (string?)ws["name"],
            ["email"] = email.ToLowerInvariant(),
            ["role"] = role,
            ["status"] = "pending",
            ["invitedBy"] = user.Uid,
            ["createdAt"] = FirestoreValues.Timestamp(DateTime.UtcNow)
        };
        _s.SetDoc("invites/" + inviteId, data);
        return new JsonObject { ["invite"] = InviteJson(inviteId, data), ["$created"] = true };
    }

    private JsonObject PendingInvites(AuthUser user)
    {
        var list = new JsonArray();
        foreach (var id in _s.ChildIds("invites"))
        {
            var data = _s.Doc("invites/" + id)!;
            if ((string?)data["status"] == "pending"
                && string.Equals((string?)data["email"], user.Email, StringComparison.OrdinalIgnoreCase)
                && _s.Doc("workspaces/" + (string?)data["workspaceId"]) != null)
                list.Add(InviteJson(id, data));
        }
        return new JsonObject { ["invites"] = list };
    }

    private JsonObject AcceptInvite(string inviteId, AuthUser user)
    {
        var invite = _s.Doc("invites/" + inviteId) ?? throw new ApiError("NOT_FOUND", "Invite not found.");
        if (!string.Equals((string?)invite["email"], user.Email, StringComparison.OrdinalIgnoreCase))
            throw new ApiError("FORBIDDEN", "This invite is for another email.");
        string wsId = (string?)invite["workspaceId"] ?? "";
        var ws = _s.Doc("workspaces/" + wsId) ?? throw new ApiError("NOT_FOUND", "The workspace of this invite no longer exists.");
        string? status = (string?)invite["status"];
        if (status == "accepted" && (string?)invite["acceptedBy"] == user.Uid)
            return new JsonObject { ["invite"] = InviteJson(inviteId, invite), ["workspace"] = WorkspaceJson(wsId, ws, user.Uid) };
        if (status != "pending") throw new ApiError("INVALID_ARGUMENT", "This invite is no longer pending.");
        if ((string?)ws["status"] == "deleting") throw new ApiError("INVALID_ARGUMENT", "This workspace is being deleted.");
        if (CloudState.RoleOf(ws, user.Uid) == null)
        {
            ws["members"]![user.Uid] = (string?)invite["role"] ?? "editor";
            _s.SetDoc("workspaces/" + wsId, ws);
        }
        invite["status"] = "accepted";
        invite["acceptedBy"] = user.Uid;
        invite["acceptedAt"] = FirestoreValues.Timestamp(DateTime.UtcNow);
        _s.SetDoc("invites/" + inviteId, invite);
        _s.SyncUserWorkspaces(user.Uid);
        return new JsonObject { ["invite"] = InviteJson(inviteId, invite), ["workspace"] = WorkspaceJson(wsId, ws, user.Uid) };
    }

    // ── Scripts ─────────────────────────────────────────────────────

    private static JsonObject ScriptJson(string wsId, string id, JsonObject data) => new()
    {
        ["id"] = id,
        ["workspaceId"] = wsId,
        ["name"] = (string?)data["name"],
        ["description"] = (string?)data["description"] ?? "",
        ["version"] = (long?)data["version"] ?? 0,
        ["createdBy"] = (string?)data["createdBy"],
        ["updatedBy"] = (string?)data["updatedBy"]
    };

    private static void CheckCode(string? code)
    {
        if (code != null && code.Length > MaxCodeLength) throw new ApiError("PAYLOAD_TOO_LARGE", "The script is larger than 1,000,000 characters.");
    }

    private static void CheckCanChange(JsonObject ws, JsonObject script, AuthUser user)
    {
        string? role = CloudState.RoleOf(ws, user.Uid);
        if (role == "guest") throw new ApiError("FORBIDDEN", "Guests can't change scripts.");
        if (role == "editor" && (string?)script["createdBy"] != user.Uid)
            throw new ApiError("FORBIDDEN", "Editors can only change scripts they created.");
    }

    private JsonObject CreateScript(string wsId, AuthUser user, JsonObject body)
    {
        var ws = RequireUsable(wsId, user);
        if (CloudState.RoleOf(ws, user.Uid) == "guest") throw new ApiError("FORBIDDEN", "Guests can't create scripts.");
        string name = ((string?)body["name"] ?? "").Trim();
        string? code = (string?)body["code"];
        if (name.Length == 0) throw new ApiError("INVALID_ARGUMENT", "A script name is required.");
        if (code == null) throw new ApiError("INVALID_ARGUMENT", "Script code is required.");
        CheckCode(code);
        var now = FirestoreValues.Timestamp(DateTime.UtcNow);
        string id = CloudState.NewId("scr-");
        var data = new JsonObject
        {
            ["name"] = name,
            ["description"] = (string?)body["description"] ?? "",
            ["code"] = code,
            ["version"] = 1L,
            ["createdBy"] = user.Uid,
            ["createdByEmail"] = user.Email,
            ["createdAt"] = now.DeepClone(),
            ["updatedBy"] = user.Uid,
            ["updatedAt"] = now.DeepClone()
        };
        _s.SetDoc("workspaces/" + wsId + "/scripts/" + id, data);
        return new JsonObject { ["script"] = ScriptJson(wsId, id, data), ["$created"] = true };
    }

    private JsonObject UpdateScript(string wsId, string scriptId, AuthUser user, JsonObject body)
    {
        var ws = RequireUsable(wsId, user);
        string path = "workspaces/" + wsId + "/scripts/" + scriptId;
        var script = _s.Doc(path) ?? throw new ApiError("NOT_FOUND", "Script not found.");
        CheckCanChange(ws, script, user);
        if (body["expectedVersion"] == null) throw new ApiError("INVALID_ARGUMENT", "expectedVersion is required.");
        long expected;
        try { expected = (long)body["expectedVersion"]!; }
        catch { throw new ApiError("INVALID_ARGUMENT", "expectedVersion must be a number."); }
        long current = (long?)script["version"] ?? 0;
        if (expected != current)
            throw new ApiError("VERSION_CONFLICT", "The script changed since it was loaded (version " + current + ", expected " + expected + ").");
        string? name = ((string?)body["name"])?.Trim();
        string? code = (string?)body["code"];
        CheckCode(code);
        if (name != null && name.Length == 0) throw new ApiError("INVALID_ARGUMENT", "A script name is required.");
        if (name != null) script["name"] = name;
        if (body["description"] != null) script["description"] = (string?)body["description"] ?? "";
        if (code != null) script["code"] = code;
        script["version"] = current + 1;
        script["updatedBy"] = user.Uid;
        script["updatedAt"] = FirestoreValues.Timestamp(DateTime.UtcNow);
        _s.SetDoc(path, script);
        return new JsonObject { ["script"] = ScriptJson(wsId, scriptId, script) };
    }

    private JsonObject DeleteScript(string wsId, string scriptId, AuthUser user)
    {
        var ws = RequireUsable(wsId, user);
        string path = "workspaces/" + wsId + "/scripts/" + scriptId;
        var script = _s.Doc(path) ?? throw new ApiError("NOT_FOUND", "Script not found.");
        CheckCanChange(ws, script, user);
        _s.DeleteDoc(path);
        return new JsonObject { ["deleted"] = true, ["id"] = scriptId, ["workspaceId"] = wsId };
    }
}
