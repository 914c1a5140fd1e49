// Stand-in (test infrastructure, not product code): Storage downloads as the product makes them:
// GET /v0/b/{bucket}/o/{url-encoded object}?alt=media gives the stored bytes (Content-Length
// set); without alt=media it gives the object's metadata. Objects marked "auth" in the seed need
// a signed-in user's bearer token.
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
        var raw = Http.RawPath(ctx).Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (raw.Length < 5 || raw[0] != "v0" || raw[1] != "b" || raw[3] != "o")
        {
            await Error(ctx, 404, "Not Found.");
            return;
        }
        if (!HttpMethods.IsGet(ctx.Request.Method) && !HttpMethods.IsHead(ctx.Request.Method))
        {
            await Error(ctx, 405, "The stand-in serves Storage downloads only.");
            return;
        }
        string bucket = Uri.UnescapeDataString(raw[2]);
        string name = Uri.UnescapeDataString(string.Join('/', raw[4..]));

        StoredObject? obj;
        bool authorised;
        lock (_state.Gate)
        {
            obj = _state.GetObject(bucket, name);
            authorised = obj == null || !obj.RequiresAuth || _state.UserForIdToken(CloudState.BearerToken(ctx.Request)) != null;
        }
        if (obj == null) { await Error(ctx, 404, "Not Found."); return; }
        if (!authorised) { await Error(ctx, 403, "Permission denied. Could not perform this operation"); return; }

        if (ctx.Request.Query["alt"] == "media")
        {
            ctx.Response.StatusCode = 200;
            ctx.Response.ContentType = obj.ContentType;
            ctx.Response.ContentLength = obj.Data.Length;
            if (!HttpMethods.IsHead(ctx.Request.Method)) await ctx.Response.Body.WriteAsync(obj.Data);
            return;
        }
        await Http.Json(ctx, 200, new JsonObject
        {
            ["name"] = name,
            ["bucket"] = bucket,
            ["generation"] = obj.Updated.Ticks.ToString(),
            ["contentType"] = obj.ContentType,
            ["size"] = obj.Data.Length.ToString(),
            ["updated"] = FirestoreValues.FormatTime(obj.Updated),
            ["sha256"] = CloudState.Sha256(obj.Data)
        });
    }
}
