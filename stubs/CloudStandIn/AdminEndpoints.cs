// Stand-in (test infrastructure, not product code): test-only controls of the cloud stand-in,
// served on its plain-http admin port only (CLOUD_STANDIN_URL): replace Storage objects,
// Firestore documents or sign-in users for one test.
using System.Text.Json.Nodes;

namespace CloudStandIn;

public sealed class AdminEndpoints
{
    private readonly CloudState _state;

    public AdminEndpoints(CloudState state) => _state = state;

    private static Task Error(HttpContext ctx, int status, string message) =>
        Http.Json(ctx, status, new JsonObject { ["error"] = message });

    public async Task<bool> TryHandle(HttpContext ctx)
    {
        var raw = Http.RawPath(ctx);
        if (!raw.StartsWith("/admin/", StringComparison.Ordinal)) return false;
        var seg = Http.Segments(raw);
        string method = ctx.Request.Method.ToUpperInvariant();
        string what = seg.Length > 1 ? seg[1] : "";

        if (what == "storage" && seg.Length >= 4)
        {
            // /admin/storage/{bucket}/{object path...}
            string bucket = seg[2];
            string name = string.Join('/', seg[3..]);
            if (method == "PUT")
            {
                using var buffer = new MemoryStream();
                await ctx.Request.Body.CopyToAsync(buffer);
                lock (_state.Gate) _state.PutObject(bucket, name, buffer.ToArray(), null, false);
                await Http.Json(ctx, 200, new JsonObject { ["url"] = CloudState.ObjectUrl(bucket, name) });
                return true;
            }
        }
        if (what == "firestore" && seg.Length >= 4 && (seg.Length - 2) % 2 == 0)
        {
            string path = string.Join('/', seg[2..]);
            if (method == "PUT")
            {
                var body = Http.ParseObject(await Http.BodyText(ctx));
                if (body == null) { await Error(ctx, 400, "The body is not a JSON object."); return true; }
                try
                {
                    JsonObject stored;
                    lock (_state.Gate)
                    {
                        _state.PutSeedDoc(path, body);
                        stored = (JsonObject)_state.Doc(path)!.DeepClone();
                    }
                    await Http.Json(ctx, 200, stored);
                }
                catch (InvalidOperationException e) { await Error(ctx, 400, e.Message); }
                return true;
            }
        }
        if (what == "users" && seg.Length == 3 && method == "PATCH")
        {
            // /admin/users/{email}: {emailVerified}
            var body = Http.ParseObject(await Http.BodyText(ctx));
            if (body == null) { await Error(ctx, 400, "The body is not a JSON object."); return true; }
            JsonObject? answer = null;
            lock (_state.Gate)
            {
                var user = _state.UserByEmail(seg[2]);
                if (user != null)
                {
                    if (body["emailVerified"] != null) user.EmailVerified = (bool)body["emailVerified"]!;
                    answer = new JsonObject { ["uid"] = user.Uid, ["email"] = user.Email, ["emailVerified"] = user.EmailVerified };
                }
            }
            if (answer == null) await Error(ctx, 404, "No such user.");
            else await Http.Json(ctx, 200, answer);
            return true;
        }
        await Error(ctx, 404, "No such admin endpoint.");
        return true;
    }
}
