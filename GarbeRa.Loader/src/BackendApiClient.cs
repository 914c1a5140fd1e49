/*
 * Talks to the backend over HTTPS. Every public call goes through SendAsync, which refuses blank
 * tokens, sends an optional JSON body and idempotency header, and enforces a 20-second deadline.
 * Timeouts and network faults become Unavailable errors. Non-2xx responses are turned into coded
 * BackendApiExceptions by ParseError, MapCode and MapFriendlyMessage, so callers receive messages
 * meant for users. Successful bodies come back as a JObject: ParseSummary turns the /me and
 * bootstrap replies into BackendAccountSummary, and GetUpdateAccessAsync feeds the update-access
 * fields to UpdateAccessPolicy.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GarbeRa
{
    /// <summary>
    /// Message already holds the text to show the user, while Code carries the mapped backend
    /// condition for decisions in code.
    /// </summary>
    public class BackendApiException : Exception
    {
        public BackendErrorCode Code { get; }

        public BackendApiException(BackendErrorCode code, string message)
            : base(message)
        {
            Code = code;
        }
    }

    /// <summary>
    /// When HasAccount is false, ParseSummary leaves all identity fields null and the remaining
    /// flags false.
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
    /// Reusable broker HTTP client. Attaches the caller's ID token + an
    /// Idempotency-Key for mutations, and parses the broker's
    /// {"error":{"code","message"}} envelopes into a typed,
    /// UI-safe BackendApiException.
    /// </summary>
    public static class BackendApiClient
    {
        private const int TimeoutSeconds = 20;
        /// <summary>
        /// A single shared client is used for every call. The deadline is applied per request with
        /// a cancellation token, so the shared client's own settings are left untouched.
        /// </summary>
        private static readonly HttpClient Client = HttpClientFactory.GetClient();

        public sealed class UpdateAccess
        {
            public bool Allowed { get; set; }
            public string TargetVersion { get; set; }
        }

        /// <summary>
        /// Trimming the trailing slash lets paths that begin with "/" be joined by plain
        /// concatenation without producing a double slash.
        /// </summary>
        private static string ApiRoot => "https://functions.backend.example/api".TrimEnd('/');

        private static string AccessString(JObject body, string field)
        {
            // Returns null unless the field is a JSON string, so numbers, booleans and nulls are
            // never converted to text.
            return body[field]?.Type == JTokenType.String ? body.Value<string>(field) : null;
        }

        public static async Task<UpdateAccess> GetUpdateAccessAsync(string idToken, string expectedUid)
        {
            JObject body = await SendAsync("GET", "/me/update-access", idToken, null, null);
            // A targetVersion that is not a JSON string is treated as null.
            string target = body["targetVersion"]?.Type == JTokenType.String ? body.Value<string>("targetVersion") : null;
            // Only a real JSON true counts. A string "true", a missing field or null all give
            // false.
            bool allowed = body["allowed"]?.Type == JTokenType.Boolean && body.Value<bool>("allowed");
            return new UpdateAccess
            {
                Allowed = Security.UpdateAccessPolicy.Allows(AccessString(body, "product"), AccessString(body, "profile"),
                    AccessString(body, "uid"), AccessString(body, "status"), allowed, target,
                    "test", expectedUid),
                TargetVersion = target
            };
        }

        /// <summary>GET /me – the authoritative, email_verified-gated account summary.</summary>
        public static async Task<BackendAccountSummary> GetMeAsync(string idToken)
        {
            // Uses the token passed in rather than SharedState.AuthToken, so it works before a
            // session has been stored.
            var body = await SendAsync("GET", "/me", idToken, null, null);
            return ParseSummary(body);
        }

        /// <summary>Authenticated request against the broker API; returns the raw JSON body.</summary>
        public static async Task<JObject> RequestAsync(string method, string path, JObject body = null, string idempotencyKey = null)
        {
            // Takes SharedState.AuthToken, so a signed-out state fails with Unauthenticated before
            // any network call is made.
            return await SendAsync(method, path, SharedState.AuthToken, body, idempotencyKey);
        }

        /// <summary>POST /v1/bootstrap – idempotent account binding.</summary>
        public static async Task<BackendAccountSummary> BootstrapAsync(string idToken, string idempotencyKey)
        {
            // An empty JSON object is sent as the body, so the request always carries JSON
            // content.
            var body = await SendAsync("POST", "/v1/bootstrap", idToken, new JObject(), idempotencyKey);
            // The summary sits under "summary". If it is missing or not an object, ParseSummary
            // throws an Internal error.
            return ParseSummary(body["summary"] as JObject);
        }

        private static async Task<JObject> SendAsync(string method, string path, string bearerToken,
            JObject body, string idempotencyKey)
        {
            // Rejected before any request object is built, so no HTTP call is made for a null,
            // empty or whitespace token.
            if (string.IsNullOrWhiteSpace(bearerToken))
                throw new BackendApiException(BackendErrorCode.Unauthenticated, "You are signed out.");

            var request = new HttpRequestMessage(new HttpMethod(method), ApiRoot + path);
            try
            {
                request.Headers.Authorization =
                    new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", bearerToken);
                if (body != null)
                {
                    request.Content = new StringContent(
                        body.ToString(Formatting.None), Encoding.UTF8, "application/json");
                }
                // The header is added only when a key is supplied, so GET calls normally send
                // none.
                if (!string.IsNullOrEmpty(idempotencyKey))
                {
                    request.Headers.Add("Idempotency-Key", idempotencyKey);
                }

                HttpResponseMessage response = null;
                string responseBody;
                int status;
                try
                {
                    // Hard deadline: a non-cooperating endpoint must not hang
                    // sign-in or refresh the UI threads sharing this client.
                    using (var timeout = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(TimeoutSeconds)))
                    {
                        // The deadline covers only SendAsync. With the default completion option,
                        // that call also buffers the response body before ReadAsStringAsync runs.
                        response = await Client.SendAsync(request, timeout.Token);
                    }
                    status = (int)response.StatusCode;
                    responseBody = await response.Content.ReadAsStringAsync();
                }
                catch (System.OperationCanceledException)
                {
                    response?.Dispose();
                    DebugLogger.Warn("[BackendApi] " + method + " " + path + " timed out");
                    throw new BackendApiException(BackendErrorCode.Unavailable,
                        "Can't reach GarbeRa. Check your connection and try again.");
                }
                catch (Exception ex) when (ex is HttpRequestException || ex is InvalidOperationException)
                {
                    response?.Dispose();
                    DebugLogger.Warn("[BackendApi] " + method + " " + path + " network error: " + ex.GetType().Name);
                    throw new BackendApiException(BackendErrorCode.Unavailable,
                        "Can't reach GarbeRa. Check your connection and try again.");
                }

                // Disposes the response on the error, malformed-JSON and success paths alike. The
                // request is disposed separately in the finally block.
                using (response)
                {
                    if (!IsSuccess(status))
                    {
                        throw ParseError(status, responseBody);
                    }
                    try
                    {
                        // A blank body, such as from a 204 response, becomes an empty object. A
                        // JSON array or invalid text throws and is reported as Internal.
                        return JObject.Parse(string.IsNullOrWhiteSpace(responseBody) ? "{}" : responseBody);
                    }
                    catch
                    {
                        DebugLogger.Error("[BackendApi] " + method + " " + path + " returned malformed JSON");
                        throw new BackendApiException(BackendErrorCode.Internal,
                            "GarbeRa is unavailable. Try again.");
                    }
                }
            }
            finally
            {
                request.Dispose();
            }
        }

        /// <summary>
        /// Only 200 to 299 counts as success, so a 304 or any other 3xx is sent to ParseError.
        /// </summary>
        private static bool IsSuccess(int status) => status >= 200 && status < 300;

        private static BackendApiException ParseError(int status, string responseBody)
        {
            string code = "INTERNAL";
            string serverMessage = "GarbeRa is unavailable. Try again.";
            try
            {
                // An empty or non-JSON body throws here, and the defaults are kept, so the error
                // becomes Internal with the generic text.
                var env = JObject.Parse(responseBody ?? "");
                var err = env["error"] as JObject;
                if (err != null)
                {
                    // A missing code or message keeps the default, while an envelope without an
                    // "error" object keeps both defaults.
                    code = (string)err["code"] ?? code;
                    serverMessage = (string)err["message"] ?? serverMessage;
                }
            }
            catch
            {
                // unparsable JSON envelope -> keep the generic code/message
            }
            // Only the status and code are logged, never the server's message text.
            DebugLogger.Warn(string.Format("[BackendApi] HTTP {0} code={1}", status, code));
            var mapped = MapCode(code);
            // For example, code "PLAN_LIMIT" becomes PlanLimit with the generic text, "NOT_FOUND"
            // with message "m" becomes NotFound showing "m", and an unknown "FOO" becomes Internal
            // showing the server's message.
            return new BackendApiException(mapped, MapFriendlyMessage(mapped, serverMessage));
        }

        private static BackendErrorCode MapCode(string code)
        {
            // Matching is exact and case-sensitive, so a code such as "not_found" falls through to
            // Internal.
            switch (code)
            {
                case "UNAUTHENTICATED":        return BackendErrorCode.Unauthenticated;
                case "EMAIL_NOT_VERIFIED":     return BackendErrorCode.EmailNotVerified;
                case "ACCOUNT_DISABLED":       return BackendErrorCode.AccountDisabled;
                case "FORBIDDEN":              return BackendErrorCode.Forbidden;
                case "PLAN_LIMIT":             return BackendErrorCode.PlanLimit;
                case "QUOTA_EXCEEDED":         return BackendErrorCode.QuotaExceeded;
                case "VERSION_CONFLICT":       return BackendErrorCode.VersionConflict;
                case "NOT_FOUND":              return BackendErrorCode.NotFound;
                case "ALREADY_EXISTS":         return BackendErrorCode.AlreadyExists;
                case "INVALID_ARGUMENT":       return BackendErrorCode.InvalidArgument;
                case "IDEMPOTENCY_CONFLICT":   return BackendErrorCode.IdempotencyConflict;
                case "IDEMPOTENCY_IN_PROGRESS":return BackendErrorCode.IdempotencyInProgress;
                case "PAYLOAD_TOO_LARGE":      return BackendErrorCode.PayloadTooLarge;
                case "CONFIG_ERROR":           return BackendErrorCode.ConfigError;
                case "UNAVAILABLE":            return BackendErrorCode.Unavailable;
                default:                       return BackendErrorCode.Internal;
            }
        }

        // Known user-facing conditions get a clear message; plan/quota limits get
        // the generic one; everything else uses the broker's message.
        private static string MapFriendlyMessage(BackendErrorCode code, string serverMessage)
        {
            switch (code)
            {
                case BackendErrorCode.Unauthenticated:   return "Your session expired. Sign in again.";
                case BackendErrorCode.EmailNotVerified:  return "Verify your email before signing in.";
                case BackendErrorCode.AccountDisabled:   return "This account can't sign in.";
                case BackendErrorCode.PlanLimit:
                case BackendErrorCode.QuotaExceeded:     return "GarbeRa is unavailable. Try again.";
                default:
                    // A blank server message is replaced with the generic text, so the exception
                    // message is never empty.
                    return string.IsNullOrWhiteSpace(serverMessage)
                        ? "GarbeRa is unavailable. Try again."
                        : serverMessage;
            }
        }

        internal static BackendAccountSummary ParseSummary(JObject body)
        {
            // A null body means the expected object was absent, such as a missing bootstrap
            // "summary", and is reported as Internal.
            if (body == null)
            {
                throw new BackendApiException(BackendErrorCode.Internal,
                    "GarbeRa is unavailable. Try again.");
            }
            var account = body["account"] as JObject;
            // Also taken when "account" is present but is not a JSON object.
            if (account == null)
            {
                // No Firestore account document for this Firebase user yet
                // (bootstrap_required). This is NOT a failure -- return the
                // "create/bind on sign-in" state with no account identity.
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
            // bootstrapRequired defaults to false here but to true in the no-account branch above.
            // A missing emailVerified or bootstrapCompleted reads as false.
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
