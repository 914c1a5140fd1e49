/*
 * Calls the backend's account and update-access endpoints over HTTPS with a bearer token and turns
 * every outcome into either a parsed JSON object or a BackendApiException. Each public method goes
 * through SendAsync, which attaches the token and optional idempotency key, applies a 20-second
 * timeout, and hands non-2xx replies to ParseError. ParseError reads the backend's error code and
 * message and routes them through MapCode and MapFriendlyMessage. ParseSummary flattens account
 * replies, and the update check reads single fields and passes them to UpdateAccessPolicy for the
 * final verdict.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using GarbeRa.Security;

namespace GarbeRa
{
    /// <summary>
    /// Failure that carries a transport-layer code (<see cref="BackendErrorCode"/>)
    /// plus a human-readable message that is safe to surface in the UI. Real HTTP
    /// failures, JSON parse failures, and request timeouts all map to a code here
    /// so callers don't need to know about <see cref="HttpRequestException"/>.
    /// </summary>
    public class BackendApiException : Exception
    {
        /// <summary>
        /// Set once in the constructor; callers branch on this rather than on the message text,
        /// which may be replaced by fixed user-facing copy.
        /// </summary>
        public BackendErrorCode Code { get; }
        public BackendApiException(BackendErrorCode code, string message) : base(message)
        {
            Code = code;
        }
    }

    /// <summary>
    /// Account state mirrored on the backend, flattened for the auth flow.
    /// <para>
    /// <see cref="BootstrapRequired"/> is the signal that <see cref="AccountUid"/>
    /// is reachable but its workspace has not been seeded yet on this backend.
    /// </para>
    /// </summary>
    public sealed class BackendAccountSummary
    {
        public bool HasAccount { get; set; }
        public string AccountUid { get; set; }
        public string AccountEmail { get; set; }
        public bool EmailVerified { get; set; }
        public string Plan { get; set; }
        public string AccountStatus { get; set; }
        public bool BootstrapCompleted { get; set; }
        public bool BootstrapRequired { get; set; }
    }

    /// <summary>
    /// HTTP client for the GarbeRa backend. Wraps
    /// <c>GET /me</c> and <c>POST /v1/bootstrap</c> with consistent error
    /// mapping (snake JSON contract → PascalCase <see cref="BackendErrorCode"/>),
    /// timeout handling, and logging without leaking the ID token.
    /// </summary>
    public static class BackendApiClient
    {
        private const int TimeoutSeconds = 20;

        /// <summary>
        /// All calls share this one client; each request gets its own 20-second cancellation token
        /// in SendAsync.
        /// </summary>
        private static readonly HttpClient Client = HttpClientFactory.GetClient();

        private static string ApiRoot =>
            "https://backend.example/api".TrimEnd('/');

        /// <summary>
        /// The backend's decision on whether this client may update.
        /// </summary>
        public sealed class UpdateAccess
        {
            public bool Allowed { get; set; }
            public string TargetVersion { get; set; }
        }

        /// <summary>
        /// Returns the field only when it is a JSON string; a number, boolean, null or missing
        /// field all yield null, so a value like 5 is never turned into "5".
        /// </summary>
        private static string AccessString(JObject body, string field)
        {
            return body[field]?.Type == JTokenType.String
                ? body.Value<string>(field)
                : null;
        }

        public static async Task<UpdateAccess> GetUpdateAccessAsync(string idToken, string expectedUid)
        {
            var body = await SendAsync("GET", "/me/update-access", idToken, null, null);
            var target = body["targetVersion"]?.Type == JTokenType.String
                ? body.Value<string>("targetVersion")
                : null;
            // Only a real JSON true counts: the string "true", the number 1 or a missing field all
            // leave allowed false.
            bool allowed = body["allowed"]?.Type == JTokenType.Boolean
                           && body.Value<bool>("allowed");
            // The backend's allowed flag is not the final answer: product, profile, uid and status
            // from the reply, the flag, the target version, the literal "test" and the caller's
            // expected UID all go to UpdateAccessPolicy.Allows, and its result becomes Allowed.
            return new UpdateAccess
            {
                Allowed = UpdateAccessPolicy.Allows(
                    AccessString(body, "product"),
                    AccessString(body, "profile"),
                    AccessString(body, "uid"),
                    AccessString(body, "status"),
                    allowed,
                    target,
                    "test",
                    expectedUid),
                TargetVersion = target
            };
        }

        public static async Task<BackendAccountSummary> GetMeAsync(string idToken)
        {
            var body = await SendAsync("GET", "/me", idToken, null, null);
            return ParseSummary(body);
        }

        public static async Task<JObject> RequestAsync(
            string method,
            string path,
            JObject body = null,
            string idempotencyKey = null)
        {
            // Uses whatever token SharedState.AuthToken holds at call time, so a blank value there
            // fails with Unauthenticated before any request is sent.
            return await SendAsync(method, path, SharedState.AuthToken, body, idempotencyKey);
        }

        public static async Task<BackendAccountSummary> BootstrapAsync(
            string idToken,
            string idempotencyKey)
        {
            var body = await SendAsync(
                "POST",
                "/v1/bootstrap",
                idToken,
                new JObject(),
                idempotencyKey);
            // The account data sits under "summary" in the bootstrap reply; if that key is missing
            // or not an object, ParseSummary receives null and throws an Internal error.
            return ParseSummary(body["summary"] as JObject);
        }

        private static async Task<JObject> SendAsync(
            string method,
            string path,
            string bearerToken,
            JObject body,
            string idempotencyKey)
        {
            // Checked before any network work, so a signed-out caller gets Unauthenticated without
            // a round trip.
            if (string.IsNullOrWhiteSpace(bearerToken))
                throw new BackendApiException(BackendErrorCode.Unauthenticated, "You are signed out.");

            // ApiRoot has no trailing slash, so path must begin with "/" to form the URL.
            var request = new HttpRequestMessage(new HttpMethod(method), ApiRoot + path);
            try
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearerToken);
                if (body != null)
                {
                    // The body is sent compact; BootstrapAsync passes an empty object, which goes
                    // out as "{}" with a JSON content type.
                    request.Content = new StringContent(body.ToString(Formatting.None), Encoding.UTF8, "application/json");
                }

                if (!string.IsNullOrEmpty(idempotencyKey))
                {
                    // Added only when a key is given, so plain GETs carry no such header.
                    request.Headers.Add("Idempotency-Key", idempotencyKey);
                }

                HttpResponseMessage response = null;
                string responseBody;
                int status;
                try
                {
                    // The token covers only Client.SendAsync; the source is disposed right after
                    // it, so reading the body below runs without this 20-second limit.
                    using (var timeout = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(TimeoutSeconds)))
                    {
                        response = await Client.SendAsync(request, timeout.Token);
                    }
                    status = (int)response.StatusCode;
                    responseBody = await response.Content.ReadAsStringAsync();
                }
                catch (OperationCanceledException)
                {
                    // OperationCanceledException also covers the TaskCanceledException that
                    // HttpClient raises on timeout; response is still null when SendAsync itself
                    // was cancelled, which the null-conditional allows for.
                    response?.Dispose();
                    DebugLogger.Warn($"[BackendApi] {method} {path} timed out");
                    throw new BackendApiException(BackendErrorCode.Unavailable, "Can't reach GarbeRa. Check your connection and try again.");
                }
                catch (Exception ex) when (ex is HttpRequestException || ex is InvalidOperationException)
                {
                    response?.Dispose();
                    // Only the exception type name is logged, so neither the token nor any server
                    // text reaches the log.
                    DebugLogger.Warn($"[BackendApi] {method} {path} network error: {ex.GetType().Name}");
                    throw new BackendApiException(BackendErrorCode.Unavailable, "Can't reach GarbeRa. Check your connection and try again.");
                }

                // Disposes the response on every exit from here, including the error and
                // malformed-JSON throws.
                using (response)
                {
                    if (!IsSuccess(status))
                    {
                        // Non-2xx replies never reach the JSON parse below; ParseError builds the
                        // exception from the raw body instead.
                        throw ParseError(status, responseBody);
                    }

                    try
                    {
                        // An empty or whitespace body on a 2xx reply becomes an empty object, so
                        // callers can index fields and get null instead of a parse failure.
                        return JObject.Parse(
                            string.IsNullOrWhiteSpace(responseBody) ? "{}" : responseBody);
                    }
                    catch
                    {
                        DebugLogger.Error($"[BackendApi] {method} {path} returned malformed JSON");
                        // A 2xx body that is not a JSON object, including a top-level array,
                        // surfaces as Internal with the generic message.
                        throw new BackendApiException(BackendErrorCode.Internal, "GarbeRa is unavailable. Try again.");
                    }
                }
            }
            finally
            {
                request.Dispose();
            }
        }

        // Success window: any 2xx status the backend can legitimately send.
        // Using a range future-proofs against an additional 2xx status being
        // introduced without needing to ship a code change.
        private static bool IsSuccess(int status) => status >= 200 && status < 300;

        private static BackendApiException ParseError(int status, string responseBody)
        {
            // These defaults stay in force when the body is empty, not JSON, or has no error
            // object; a 502 carrying an HTML page, for example, maps to Internal with the generic
            // message.
            string code = "INTERNAL";
            // Generic, endpoint-free fallback message.
            string message = "GarbeRa is unavailable. Try again.";
            try
            {
                var root = JObject.Parse(responseBody ?? "");
                if (root["error"] is JObject err)
                {
                    // Either field may be absent; each falls back to its own default on its own.
                    code = (string)err["code"] ?? code;
                    message = (string)err["message"] ?? message;
                }
            }
            catch
            {
                // Body wasn't JSON; keep the generic mapping.
            }

            // The HTTP status is only logged; the mapped code comes entirely from the body, so a
            // 401 without an error object still maps to Internal.
            DebugLogger.Warn($"[BackendApi] HTTP {status} code={code}");
            var mapped = MapCode(code);
            // Worked example: {"error":{"code":"EMAIL_NOT_VERIFIED","message":"x"}} yields
            // EmailNotVerified with the fixed verify-email text, while
            // {"error":{"code":"NOT_FOUND","message":"No such item"}} keeps "No such item".
            return new BackendApiException(mapped, MapFriendlyMessage(mapped, message));
        }

        /// <summary>
        /// Centralised table from the backend's code string to
        /// <see cref="BackendErrorCode"/>. Unknown values fall
        /// back to <see cref="BackendErrorCode.Internal"/> so a future backend
        /// rename never propagates a confusing "Unknown" to operators.
        /// </summary>
        private static BackendErrorCode MapCode(string code)
        {
            // Matching is exact and case-sensitive, so "forbidden" in lower case falls to the
            // default Internal.
            switch (code)
            {
                case "UNAUTHENTICATED":
                    return BackendErrorCode.Unauthenticated;
                case "FORBIDDEN":
                    return BackendErrorCode.Forbidden;
                case "PLAN_LIMIT":
                    return BackendErrorCode.PlanLimit;
                case "QUOTA_EXCEEDED":
                    return BackendErrorCode.QuotaExceeded;
                case "VERSION_CONFLICT":
                    return BackendErrorCode.VersionConflict;
                case "EMAIL_NOT_VERIFIED":
                    return BackendErrorCode.EmailNotVerified;
                case "ACCOUNT_DISABLED":
                    return BackendErrorCode.AccountDisabled;
                case "NOT_FOUND":
                    return BackendErrorCode.NotFound;
                case "ALREADY_EXISTS":
                    return BackendErrorCode.AlreadyExists;
                case "INVALID_ARGUMENT":
                    return BackendErrorCode.InvalidArgument;
                case "IDEMPOTENCY_CONFLICT":
                    return BackendErrorCode.IdempotencyConflict;
                case "IDEMPOTENCY_IN_PROGRESS":
                    return BackendErrorCode.IdempotencyInProgress;
                case "PAYLOAD_TOO_LARGE":
                    return BackendErrorCode.PayloadTooLarge;
                case "UNAVAILABLE":
                    return BackendErrorCode.Unavailable;
                case "CONFIG_ERROR":
                    return BackendErrorCode.ConfigError;
                default:
                    return BackendErrorCode.Internal;
            }
        }

        /// <summary>
        /// User-safe message for a <see cref="BackendErrorCode"/>. Transport-layer
        /// failures map to a generic string so the editor's auth banner never
        /// surfaces the underlying HTTP layer. Server-known failures (e.g. 401
        /// sign in again / 403 email verification) override with their
        /// dedicated human-readable copy.
        /// </summary>
        private static string MapFriendlyMessage(BackendErrorCode code, string serverMessage)
        {
            switch (code)
            {
                // These codes always replace the server message with fixed copy, whatever the
                // backend sent.
                case BackendErrorCode.Unauthenticated:
                    return "Your session expired. Sign in again.";
                case BackendErrorCode.EmailNotVerified:
                    return "Verify your email before signing in.";
                case BackendErrorCode.AccountDisabled:
                    return "This account can't sign in.";
                case BackendErrorCode.ConfigError:
                case BackendErrorCode.Unavailable:
                    return "GarbeRa is unavailable. Try again.";
                default:
                    // Every other code, Internal included, passes the server's message through; a
                    // blank or missing one becomes the generic text.
                    return string.IsNullOrWhiteSpace(serverMessage)
                        ? "GarbeRa is unavailable. Try again."
                        : serverMessage;
            }
        }

        internal static BackendAccountSummary ParseSummary(JObject body)
        {
            // Null reaches here when BootstrapAsync finds no "summary" object.
            if (body == null)
            {
                throw new BackendApiException(BackendErrorCode.Internal, "GarbeRa is unavailable. Try again.");
            }

            var account = body["account"] as JObject;
            // Any non-object "account" value, such as null or a string, takes this branch; here a
            // missing bootstrapRequired defaults to true, whereas in the account branch below it
            // defaults to false.
            if (account == null)
            {
                // Bootstrap-required signal: backend resolved UID but no workspace yet.
                return new BackendAccountSummary
                {
                    HasAccount = false,
                    BootstrapRequired = (bool?)body["bootstrapRequired"] ?? true,
                    AccountUid = null,
                    AccountEmail = null,
                    EmailVerified = false,
                    Plan = null,
                    AccountStatus = null,
                    BootstrapCompleted = false
                };
            }

            // Missing string fields stay null and missing booleans default to false.
            return new BackendAccountSummary
            {
                HasAccount = true,
                AccountUid = (string)account["uid"],
                AccountEmail = (string)account["email"],
                EmailVerified = (bool?)account["emailVerified"] ?? false,
                Plan = (string)account["plan"],
                AccountStatus = (string)account["status"],
                BootstrapCompleted = (bool?)account["bootstrapCompleted"] ?? false,
                BootstrapRequired = (bool?)body["bootstrapRequired"] ?? false
            };
        }
    }
}
