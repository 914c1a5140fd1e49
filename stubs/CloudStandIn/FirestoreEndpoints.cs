// Stand-in (test infrastructure, not product code): Firestore's REST reads as the product makes
// them: GET /v1/projects/{project}/databases/(default)/documents/{path} for one document
// ({name, fields, createTime, updateTime}; 404 when missing) or a collection's list page
// ({documents, nextPageToken}; pageSize, pageToken). Reads need a signed-in user's bearer token
// and follow the access the data implies: updates/* for any signed-in user, user_workspaces/{uid}
// for that user, workspaces/{id}/** for its members.
using System.Text;
using System.Text.Json.Nodes;

namespace CloudStandIn;

public sealed class FirestoreEndpoints
{
    private const int DefaultPageSize = 300;
    private readonly CloudState _state;

    public FirestoreEndpoints(CloudState state) => _state = state;

    private static Task Error(HttpContext ctx, int status, string grpc, string message) =>
        Http.Json(ctx, status, ErrorBody(status, grpc, message));

    public async Task Handle(HttpContext ctx)
    {
        var seg = Http.Segments(Http.RawPath(ctx));
        // v1 / projects / {p} / databases / {db} / documents / ...
        if (seg.Length < 6 || seg[0] != "v1" || seg[1] != "projects" || seg[3] != "databases" || seg[5] != "documents")
        {
            await Error(ctx, 404, "NOT_FOUND", "Not Found");
            return;
        }
        // Only GET is served. Firestore's REST API also takes PATCH, DELETE and POST on these
        // paths, but here any of those is answered with 405.
        if (!HttpMethods.IsGet(ctx.Request.Method))
        {
            await Error(ctx, 405, "UNIMPLEMENTED", "The stand-in serves Firestore reads only.");
            return;
        }
        // The project and database segments are used only to build the names in the answer. Every
        // project and database id reads the same in-memory data, so an unknown project is never
        // refused as it would be by Firestore.
        string root = "projects/" + seg[2] + "/databases/" + seg[4] + "/documents";
        string[] path = seg[6..];
        if (path.Length == 0)
        {
            await Error(ctx, 400, "INVALID_ARGUMENT", "A document or collection path is required.");
            return;
        }
        string joined = string.Join('/', path);

        int status;
        JsonObject answer;
        lock (_state.Gate)
        {
            var user = _state.UserForIdToken(CloudState.BearerToken(ctx.Request));
            if (user == null)
            {
                status = 401;
                answer = ErrorBody(401, "UNAUTHENTICATED", "Request had invalid authentication credentials.");
            }
            else if (path.Length % 2 == 0)
            {
                if (!CanRead(user, path))
                {
                    status = 403; answer = ErrorBody(403, "PERMISSION_DENIED", "Missing or insufficient permissions.");
                }
                else if (!_state.Docs.TryGetValue(joined, out var doc))
                {
                    status = 404; answer = ErrorBody(404, "NOT_FOUND", "Document \"" + root + "/" + joined + "\" not found.");
                }
                else
                {
                    status = 200; answer = Render(root, joined, doc);
                }
            }
            else
            {
                if (!CanList(user, path))
                {
                    status = 403; answer = ErrorBody(403, "PERMISSION_DENIED", "Missing or insufficient permissions.");
                }
                else
                {
                    status = 200; answer = ListPage(ctx, root, joined);
                }
            }
        }
        await Http.Json(ctx, status, answer);
    }

    private static JsonObject ErrorBody(int status, string grpc, string message) =>
        new() { ["error"] = new JsonObject { ["code"] = status, ["message"] = message, ["status"] = grpc } };

    private JsonObject ListPage(HttpContext ctx, string root, string collection)
    {
        int pageSize = int.TryParse(ctx.Request.Query["pageSize"], out var ps) && ps > 0 ? Math.Min(ps, DefaultPageSize) : DefaultPageSize;
        string? after = null;
        string? token = ctx.Request.Query["pageToken"];
        if (!string.IsNullOrEmpty(token))
        {
            try { after = Encoding.UTF8.GetString(Convert.FromBase64String(token)); } catch { after = null; }
        }
        var ids = _state.ChildIds(collection);
        var remaining = after == null ? ids : ids.Where(id => string.CompareOrdinal(id, after) > 0).ToList();
        var page = remaining.Take(pageSize).ToList();
        var result = new JsonObject();
        // Like Firestore, an empty collection answers {} with no "documents" array.
        if (page.Count > 0)
        {
            var docs = new JsonArray();
            foreach (var id in page) docs.Add(Render(root, collection + "/" + id, _state.Docs[collection + "/" + id]));
            result["documents"] = docs;
        }
        if (remaining.Count > page.Count)
            result["nextPageToken"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(page[^1]));
        return result;
    }

    public static JsonObject Render(string root, string path, StoredDoc doc) => new()
    {
        ["name"] = root + "/" + path,
        ["fields"] = FirestoreValues.EncodeFields(doc.Data),
        ["createTime"] = FirestoreValues.FormatTime(doc.Created),
        ["updateTime"] = FirestoreValues.FormatTime(doc.Updated)
    };

    /// <summary>
    /// The access rules are fixed in code rather than read from a project's security rules. A
    /// document under any top-level collection not named here is denied to every user.
    /// </summary>
    private bool CanRead(AuthUser user, string[] path)
    {
        switch (path[0])
        {
            case "updates":
                return true;
            case "user_workspaces":
                return path.Length == 2 && path[1] == user.Uid;
            case "workspaces":
                return IsMemberOrMissing(user, path[1]);
            default:
                return false;
        }
    }

    private bool CanList(AuthUser user, string[] collectionPath)
    {
        if (collectionPath.Length == 1) return collectionPath[0] == "updates";
        return collectionPath[0] == "workspaces" && IsMemberOrMissing(user, collectionPath[1]);
    }

    private bool IsMemberOrMissing(AuthUser user, string workspaceId)
    {
        var ws = _state.Doc("workspaces/" + workspaceId);
        return ws == null || CloudState.RoleOf(ws, user.Uid) != null;
    }
}
