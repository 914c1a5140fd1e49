// Stand-in (test infrastructure, not product code): the sign-in servers as the product calls them.
// identitytoolkit: POST /v1/accounts:signInWithPassword, /v1/accounts:signUp (JSON {email,
// password, returnSecureToken}); securetoken: POST /v1/token (form grant_type=refresh_token,
// refresh_token). ID tokens are opaque random strings the stand-in maps to a user; errors use
// the {"error":{"code","message","status"}} envelope.
using System.Text.Json.Nodes;

namespace CloudStandIn;

public sealed class SignInEndpoints
{
    private readonly CloudState _state;

    public SignInEndpoints(CloudState state) => _state = state;

    private static Task Error(HttpContext ctx, int status, string message, string grpcStatus = "INVALID_ARGUMENT") =>
        Http.Json(ctx, status, new JsonObject
        {
            ["error"] = new JsonObject
            {
                ["code"] = status,
                ["message"] = message,
                ["errors"] = new JsonArray(new JsonObject { ["message"] = message, ["domain"] = "global", ["reason"] = "invalid" }),
                ["status"] = grpcStatus
            }
        });

    /// <summary>
    /// Any non-blank key value passes this check, whereas the real service rejects a key that is
    /// not valid for the project.
    /// </summary>
    private static bool HasKey(HttpContext ctx) => !string.IsNullOrWhiteSpace(ctx.Request.Query["key"]);

    public async Task IdentityToolkit(HttpContext ctx)
    {
        string path = Http.RawPath(ctx);
        if (!HttpMethods.IsPost(ctx.Request.Method)) { await Error(ctx, 404, "Not Found", "NOT_FOUND"); return; }
        if (!HasKey(ctx)) { await Error(ctx, 403, "API key not valid. Please pass a valid API key.", "PERMISSION_DENIED"); return; }
        var body = Http.ParseObject(await Http.BodyText(ctx));
        if (body == null) { await Error(ctx, 400, "Invalid JSON payload received."); return; }
        string email = ((string?)body["email"] ?? "").Trim();
        string password = (string?)body["password"] ?? "";

        switch (path)
        {
            case "/v1/accounts:signInWithPassword":
            {
                if (email.Length == 0 || !email.Contains('@')) { await Error(ctx, 400, "INVALID_EMAIL"); return; }
                if (password.Length == 0) { await Error(ctx, 400, "MISSING_PASSWORD"); return; }
                string? error = null;
                JsonObject? answer = null;
                lock (_state.Gate)
                {
                    var user = _state.UserByEmail(email);
                    if (user == null) error = "EMAIL_NOT_FOUND";
                    else if (user.Password != password) error = "INVALID_PASSWORD";
                    else if (user.Disabled) error = "USER_DISABLED";
                    else
                    {
                        var (id, refresh) = _state.IssueTokens(user.Uid);
                        answer = new JsonObject
                        {
                            ["kind"] = "identitytoolkit#VerifyPasswordResponse",
                            ["localId"] = user.Uid,
                            ["email"] = user.Email,
                            ["displayName"] = "",
                            ["idToken"] = id,
                            ["registered"] = true,
                            ["refreshToken"] = refresh,
                            ["expiresIn"] = ((int)CloudState.TokenLifetime.TotalSeconds).ToString()
                        };
                    }
                }
                if (answer == null) { await Error(ctx, 400, error!); return; }
                await Http.Json(ctx, 200, answer);
                return;
            }
            case "/v1/accounts:signUp":
            {
                if (email.Length == 0 || !email.Contains('@') || email.StartsWith('@') || email.EndsWith('@')) { await Error(ctx, 400, "INVALID_EMAIL"); return; }
                if (password.Length == 0) { await Error(ctx, 400, "MISSING_PASSWORD"); return; }
                if (password.Length < 6) { await Error(ctx, 400, "WEAK_PASSWORD : Password should be at least 6 characters"); return; }
                JsonObject? answer = null;
                lock (_state.Gate)
                {
                    if (_state.UserByEmail(email) == null)
                    {
                        var user = new AuthUser { Uid = CloudState.NewId("uid-"), Email = email, Password = password, EmailVerified = false };
                        _state.Users[user.Uid] = user;
                        var (id, refresh) = _state.IssueTokens(user.Uid);
                        answer = new JsonObject
                        {
                            ["kind"] = "identitytoolkit#SignupNewUserResponse",
                            ["idToken"] = id,
                            ["email"] = user.Email,
                            ["refreshToken"] = refresh,
                            ["expiresIn"] = ((int)CloudState.TokenLifetime.TotalSeconds).ToString(),
                            ["localId"] = user.Uid
                        };
                    }
                }
                if (answer == null) { await Error(ctx, 400, "EMAIL_EXISTS"); return; }
                await Http.Json(ctx, 200, answer);
                return;
            }
            default:
                await Error(ctx, 404, "Not Found", "NOT_FOUND");
                return;
        }
    }

    public async Task SecureToken(HttpContext ctx)
    {
        if (Http.RawPath(ctx) != "/v1/token" || !HttpMethods.IsPost(ctx.Request.Method)) { await Error(ctx, 404, "Not Found", "NOT_FOUND"); return; }
        if (!HasKey(ctx)) { await Error(ctx, 403, "API key not valid. Please pass a valid API key.", "PERMISSION_DENIED"); return; }
        if (!ctx.Request.HasFormContentType) { await Error(ctx, 400, "INVALID_GRANT_TYPE"); return; }
        var form = await ctx.Request.ReadFormAsync();
        string? grantType = form["grant_type"], refreshToken = form["refresh_token"];
        if (string.IsNullOrEmpty(grantType)) { await Error(ctx, 400, "MISSING_GRANT_TYPE"); return; }
        if (grantType != "refresh_token") { await Error(ctx, 400, "INVALID_GRANT_TYPE"); return; }
        if (string.IsNullOrEmpty(refreshToken)) { await Error(ctx, 400, "MISSING_REFRESH_TOKEN"); return; }

        string? error = null;
        JsonObject? answer = null;
        lock (_state.Gate)
        {
            string? uid = _state.UidForRefreshToken(refreshToken);
            if (uid == null) error = "INVALID_REFRESH_TOKEN";
            else if (!_state.Users.TryGetValue(uid, out var user)) error = "USER_NOT_FOUND";
            else if (user.Disabled) error = "USER_DISABLED";
            else
            {
                var (id, refresh) = _state.IssueTokens(uid, refreshToken);
                string seconds = ((int)CloudState.TokenLifetime.TotalSeconds).ToString();
                // The project_id here is a fixed string, whereas the real securetoken service
                // reports the project's own identifier.
                answer = new JsonObject
                {
                    ["access_token"] = id,
                    ["expires_in"] = seconds,
                    ["token_type"] = "Bearer",
                    ["refresh_token"] = refresh,
                    ["id_token"] = id,
                    ["user_id"] = uid,
                    ["project_id"] = "stand-in"
                };
            }
        }
        if (answer == null) { await Error(ctx, 400, error!); return; }
        await Http.Json(ctx, 200, answer);
    }
}
