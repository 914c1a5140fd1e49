// Stand-in (test infrastructure, not product code): Storage downloads as the product makes them:
// GET /v0/b/{bucket}/o/{url-encoded object}?alt=media gives the stored bytes (Content-Length
// set). Objects marked "auth" in the seed need a signed-in user's bearer token.
using System.Text.Json.Nodes;

namespace CloudStandIn;

public sealed class StorageEndpoints
{
    private readonly CloudState _state;

    public StorageEndpoints(CloudState state) => _state = state;

    private static Task Error(HttpContext ctx, int status, string message) =>
        Http.Json(ctx, status, new JsonObject { ["error"] = new JsonObject { ["code"] = status, ["message"] = message } });

    public async Task Handle(HttpContext ctx)
    {
        // The object name is one encoded segment ("distribution%2Flatest-version.json").
        var seg = Http.Segments(Http.RawPath(ctx));
        if (seg.Length < 5 || seg[0] != "v0" || seg[1] != "b" || seg[3] != "o")
        {
            await Error(ctx, 404, "Not Found.");
            return;
        }
        if (!HttpMethods.IsGet(ctx.Request.Method))
        {
            await Error(ctx, 405, "The stand-in serves Storage downloads only.");
            return;
        }
        string bucket = seg[2];
        string name = string.Join('/', seg[4..]);

        StoredObject? obj;
        bool authorised;
        lock (_state.Gate)
        {
            obj = _state.GetObject(bucket, name);
            authorised = obj == null || !obj.RequiresAuth || _state.UserForIdToken(CloudState.BearerToken(ctx.Request)) != null;
        }
        if (obj == null) { await Error(ctx, 404, "Not Found."); return; }
        if (!authorised) { await Error(ctx, 403, "Permission denied. Could not perform this operation"); return; }

        ctx.Response.StatusCode = 200;
        ctx.Response.ContentType = obj.ContentType;
        ctx.Response.ContentLength = obj.Data.Length;
        await ctx.Response.Body.WriteAsync(obj.Data);
    }
}
