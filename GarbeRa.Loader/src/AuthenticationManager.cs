/*
 * Keeps the signed-in user's session. A session can start in three ways: a Firebase email and
 * password sign-in, a session restored from a saved refresh token, or tokens handed in from
 * outside. Each path checks the account with the backend before it changes any state. On success
 * each path stores the email and tokens encrypted in static fields, saves the session to disk,
 * publishes it on SharedState, loads workspaces and starts a timer. That timer calls
 * RefreshTokenAsync, which renews the id token and checks it again. ClearSessionState and Logout
 * undo all of this, including the saved file.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Microsoft.CSharp.RuntimeBinder;
using Firebase.Auth;
using Firebase.Auth.Providers;
using Newtonsoft.Json;
using System.Timers;
using System.Windows.Forms;
using GarbeRa.Services;

namespace GarbeRa
{
    /// <summary>

    /// Manages user authentication through Firebase


    /// </summary>

    public static class AuthenticationManager
    {
        /// <summary>
        /// Created once in the static constructor; used only by the non-emulator sign-in and
        /// sign-up paths.
        /// </summary>
        private static FirebaseAuthClient _authClient;
        private const string FIREBASE_API_KEY = "YOUR_FIREBASE_API_KEY";
        /// <summary>
        /// Shared client from HttpClientFactory, used for the secure token refresh call and the
        /// identity toolkit calls.
        /// </summary>
        private static readonly HttpClient _httpClient;

        /// <summary>
        /// The email, id token and refresh token are held as the bytes decoded from
        /// SecureStorage.Encrypt's Base64 text. Each read re-encodes them to Base64 and decrypts
        /// again, so plain text is never kept in these fields.
        /// </summary>
        private static byte[] _encryptedEmail;

        private static byte[] _encryptedToken;

        private static byte[] _encryptedRefreshToken;

        /// <summary>
        /// Kept unencrypted; RefreshTokenAsync compares the user id returned by a refresh against
        /// it.
        /// </summary>
        private static string _userUid;

        /// <summary>
        /// Replaced on every successful sign-in and set to null by StopTokenRefreshTimer, so at
        /// most one timer is referenced at a time.
        /// </summary>
        private static System.Timers.Timer _tokenRefreshTimer;

        public static string CurrentUserEmail
        {
            // Null when no email has been set. Otherwise the stored bytes are turned back into the
            // Base64 string that Encrypt produced, and Decrypt recovers the email.
            get => _encryptedEmail != null ? SecureStorage.Decrypt(Convert.ToBase64String(_encryptedEmail)) : null;
            private set => _encryptedEmail = value != null ? Convert.FromBase64String(SecureStorage.Encrypt(value)) : null;
        }

        public static string CurrentUserUid => _userUid;

        /// <summary>

        /// Returns the current Firebase authentication token


        /// </summary>

        public static string GetAuthToken()
        {
            // No token yet, or a session that was cleared, gives null rather than an exception.
            if (_encryptedToken == null)
                return null;

            return SecureStorage.Decrypt(Convert.ToBase64String(_encryptedToken));
        }

        /// <summary>
        /// Looks only at the encrypted id token, not at SharedState.IsAuthenticated; the two are
        /// set together by the sign-in paths and cleared together by ClearSessionState.
        /// </summary>
        public static bool IsAuthenticated => _encryptedToken != null;

        private static string GetStoredRefreshToken()
        {
            if (_encryptedRefreshToken == null)
                return null;

            return SecureStorage.Decrypt(Convert.ToBase64String(_encryptedRefreshToken));
        }

        private static void PersistSessionIfPossible(string email, string uid, string refreshToken)
        {
            // All three values must be present, so a session without a refresh token is never
            // written to disk.
            if (string.IsNullOrWhiteSpace(email) ||
                string.IsNullOrWhiteSpace(uid) ||
                string.IsNullOrWhiteSpace(refreshToken))
                return;

            // A failed save is only logged; the sign-in still succeeds, but the next start has
            // nothing to restore.
            try
            {
                PersistentAuthSessionStore.Save(email, uid, refreshToken);
                DebugLogger.Info("[AuthManager] Persistent auth session saved");
            }
            catch (Exception ex)
            {
                DebugLogger.Warn("[AuthManager] Persistent auth session save failed: " +
                    ex.GetType().Name + ": " + ex.Message);
            }
        }

        private static string TokenRefreshUrl()
        {
            // The API key goes in the query string, as the secure token endpoint expects.
            return "https://securetoken.googleapis.com/v1/token?key=" + FIREBASE_API_KEY;
        }

        /// <summary>
        /// Holds the three fields read from the refresh response; any of them may be null if the
        /// response lacks it.
        /// </summary>
        private sealed class TokenRefreshResult
        {
            public string IdToken { get; set; }
            public string RefreshToken { get; set; }
            public string UserId { get; set; }
        }

        private static async Task<TokenRefreshResult> RefreshWithRefreshTokenAsync(string refreshToken)
        {
            // A null or empty token returns null without a network call, so callers only need a
            // null check.
            if (string.IsNullOrEmpty(refreshToken))
                return null;

            // Form-encoded body with grant_type refresh_token, which exchanges a refresh token for
            // a new id token.
            FormUrlEncodedContent content = new FormUrlEncodedContent(
                new Dictionary<string, string>
                {
                    { "grant_type", "refresh_token" },
                    { "refresh_token", refreshToken }
                });

            HttpResponseMessage response = await _httpClient.PostAsync(TokenRefreshUrl(), content);

            // A non-success status yields null instead of an exception. Failures inside PostAsync
            // itself still throw to the caller.
            if (!response.IsSuccessStatusCode)
            {
                DebugLogger.Error($"[AuthManager] Token refresh HTTP {response.StatusCode}");
                return null;
            }

            string json = await response.Content.ReadAsStringAsync();
            // The response uses snake_case names (id_token, refresh_token, user_id); a missing
            // field casts to null.
            dynamic result = JsonConvert.DeserializeObject(json);

            return new TokenRefreshResult
            {
                IdToken = (string)result.id_token,
                RefreshToken = (string)result.refresh_token,
                UserId = (string)result.user_id
            };
        }

        /// <summary>
        /// With a credential, the id token and uid are replaced, but the old refresh token is kept
        /// when the new one is empty. A null credential clears the token, refresh token and uid but
        /// leaves the email.
        /// </summary>
        private static void SetAuthCredentials(UserCredential credential)
        {
            if (credential != null)
            {
                string idToken = credential.User.Credential.IdToken;
                _encryptedToken = Convert.FromBase64String(SecureStorage.Encrypt(idToken));
                _userUid = credential.User.Uid;

                string refreshToken = credential.User.Credential.RefreshToken;

                if (!string.IsNullOrEmpty(refreshToken))
                {
                    _encryptedRefreshToken = Convert.FromBase64String(SecureStorage.Encrypt(refreshToken));

                }
            }
            else
            {
                _encryptedToken = null;
                _encryptedRefreshToken = null;
                _userUid = null;

            }
        }

        /// <summary>
        /// Unlike SetAuthCredentials, an empty refresh token clears the stored one. The email is
        /// not touched; callers set CurrentUserEmail just before calling this.
        /// </summary>
        private static void SetSessionCredentials(string idToken, string uid, string refreshToken)
        {
            _encryptedToken = Convert.FromBase64String(SecureStorage.Encrypt(idToken));
            _userUid = uid;
            _encryptedRefreshToken = string.IsNullOrEmpty(refreshToken)
                ? null
                : Convert.FromBase64String(SecureStorage.Encrypt(refreshToken));
        }

        /// <summary>
        /// The checks run in a fixed order: account exists, uid matches, email verified, status
        /// active, then an optional bootstrap. Each failure throws a BackendApiException whose Code
        /// tells callers whether to drop the session and whose Message is shown to the user.
        /// </summary>
        private static async Task<BackendAccountSummary> ValidateWithBackendAsync(
            string idToken,
            string expectedUid,
            bool allowBootstrap)
        {
            BackendAccountSummary summary = await BackendApiClient.GetMeAsync(idToken);

            // With bootstrap allowed, a missing account is created first. A new random key is
            // generated for each call, so a later retry counts as a new request.
            if (!summary.HasAccount && allowBootstrap)
            {
                string idempotencyKey = Guid.NewGuid().ToString("N");
                summary = await BackendApiClient.BootstrapAsync(idToken, idempotencyKey);
            }

            if (!summary.HasAccount)
            {
                throw new BackendApiException(
                    BackendErrorCode.NotFound,
                    "GarbeRa could not find your account. Sign in again.");
            }

            // An empty expectedUid skips this comparison. A backend uid different from the token's
            // uid is treated as an expired session.
            if (!string.IsNullOrEmpty(expectedUid) && summary.AccountUid != expectedUid)
            {
                throw new BackendApiException(
                    BackendErrorCode.Unauthenticated,
                    "Your session expired. Sign in again.");
            }

            if (!summary.EmailVerified)
            {
                throw new BackendApiException(
                    BackendErrorCode.EmailNotVerified,
                    "Verify your email before signing in.");
            }

            // The status must equal "active" exactly; any other value, including null, is
            // rejected.
            if (summary.AccountStatus != "active")
            {
                throw new BackendApiException(
                    BackendErrorCode.AccountDisabled,
                    "This account can't sign in.");
            }

            // A second bootstrap runs when the backend still asks for one. Its result must again
            // belong to the expected uid and be active.
            if (summary.BootstrapRequired && allowBootstrap)
            {
                string idempotencyKey = Guid.NewGuid().ToString("N");
                summary = await BackendApiClient.BootstrapAsync(idToken, idempotencyKey);

                if (summary.AccountUid != expectedUid || summary.AccountStatus != "active")
                {
                    throw new BackendApiException(
                        BackendErrorCode.Unauthenticated,
                        "Your session expired. Sign in again.");
                }
            }

            return summary;
        }

        /// <summary>
        /// Returns the new id token, or null on any failure. Every exception is caught below, so
        /// callers such as the timer never see one.
        /// </summary>
        public static async Task<string> RefreshTokenAsync()
        {
            try
            {
                if (_encryptedRefreshToken == null)
                {
                    DebugLogger.Info("[AuthManager] No refresh token available");
                    return null;
                }

                string refreshToken = GetStoredRefreshToken();

                if (string.IsNullOrEmpty(refreshToken))
                    return null;

                var result = await RefreshWithRefreshTokenAsync(refreshToken);
                string newIdToken = result?.IdToken;
                string newRefreshToken = result?.RefreshToken;

                // The uid check only runs when both the response and the session have a uid. For
                // example, "u1" stored and "u2" returned drops the new token and keeps the old
                // state.
                if (!string.IsNullOrEmpty(result?.UserId) && !string.IsNullOrEmpty(_userUid) &&
                    result.UserId != _userUid)
                {
                    DebugLogger.Warn("[AuthManager] Token refresh returned a different user id; ignoring token");
                    return null;
                }

                if (string.IsNullOrEmpty(newIdToken))
                {

                    return null;
                }

                // Validation runs without bootstrap, so an account is never created during a
                // background refresh.
                try
                {
                    await ValidateWithBackendAsync(newIdToken, _userUid, allowBootstrap: false);
                }
                catch (BackendApiException backendEx)
                {
                    // Only these two codes end the session and delete the saved file. NotFound,
                    // EmailNotVerified and any other code are logged, and the new token is still
                    // stored below.
                    if (backendEx.Code == BackendErrorCode.AccountDisabled ||
                        backendEx.Code == BackendErrorCode.Unauthenticated)
                    {
                        DebugLogger.Warn($"[AuthManager] Refresh validation failed with {backendEx.Code}; clearing session");
                        ClearSessionState();
                        return null;
                    }

                    DebugLogger.Warn($"[AuthManager] Refresh validation unavailable: {backendEx.Code}");
                }

                // The new id token replaces the old one in the encrypted field and on SharedState
                // together.
                _encryptedToken = Convert.FromBase64String(SecureStorage.Encrypt(newIdToken));
                SharedState.AuthToken = newIdToken;

                if (!string.IsNullOrEmpty(newRefreshToken))
                {
                    _encryptedRefreshToken = Convert.FromBase64String(SecureStorage.Encrypt(newRefreshToken));
                    // The email comes from the decrypted CurrentUserEmail. If it is unset,
                    // PersistSessionIfPossible skips the save, but the rotated refresh token still
                    // stays in memory.
                    PersistSessionIfPossible(CurrentUserEmail, _userUid, newRefreshToken);
                }

                // Listeners are told after the new token has been stored, so a read of
                // GetAuthToken inside the handler already returns it.
                SharedState.OnAuthTokenRefreshed?.Invoke(newIdToken);

                DebugLogger.Info("[AuthManager] Token refreshed successfully");

                return newIdToken;
            }
            catch (Exception ex)
            {
                DebugLogger.Error("[AuthManager] Token refresh failed: " + ex.Message);
                return null;
            }
        }

        private static void StartTokenRefreshTimer()
        {
            // The previous timer is stopped and disposed first, so repeated sign-ins do not leave
            // several refresh timers running.
            _tokenRefreshTimer?.Stop();
            _tokenRefreshTimer?.Dispose();

            // 45 × 60 × 1000 = 2,700,000 ms between refreshes.
            _tokenRefreshTimer = new System.Timers.Timer(45 * 60 * 1000);

            // Elapsed fires on a thread-pool thread. The handler's failures are absorbed by
            // RefreshTokenAsync's own catch.
            _tokenRefreshTimer.Elapsed += async (s, e) =>
            {
                await AuthenticationManager.RefreshTokenAsync();
            };

            _tokenRefreshTimer.AutoReset = true;
            _tokenRefreshTimer.Start();

            DebugLogger.Info("[AuthManager] Token refresh timer started (45 min interval)");
        }

        private static void StopTokenRefreshTimer()
        {
            _tokenRefreshTimer?.Stop();
            _tokenRefreshTimer?.Dispose();
            _tokenRefreshTimer = null;
        }

        /// <summary>
        /// Runs once before the first member access, so the HTTP client and Firebase client exist
        /// before any sign-in method uses them.
        /// </summary>
        static AuthenticationManager()
        {
            _httpClient = HttpClientFactory.GetClient();
            InitializeFirebase();
        }

        private static void InitializeFirebase()
        {
            FirebaseAuthConfig configOptions = new FirebaseAuthConfig
            {
                ApiKey = FIREBASE_API_KEY,
                AuthDomain = "auth-project.example",
                Providers = new FirebaseAuthProvider[]
                {
                    new EmailProvider()
                }
            };

            _authClient = new FirebaseAuthClient(configOptions);
        }

        private static void EnsureCloudAuthSupported(string operation)
        {
        }
        private static bool IsEmulatorProfile => false;

        private static string AuthEmulatorRoot => "null".TrimEnd('/');

        private sealed class EmulatorAuthResult
        {
            public string IdToken { get; set; }
            public string RefreshToken { get; set; }
            public string LocalId { get; set; }
        }

        /// <summary>
        /// Carries the raw error body so callers can pull the error code out with
        /// ExtractIdentityToolkitErrorCode.
        /// </summary>
        private sealed class IdentityToolkitErrorException : Exception
        {
            public string RawBody { get; }
            public IdentityToolkitErrorException(string rawBody) : base("identitytoolkit error")
            {
                RawBody = rawBody;
            }
        }

        /// <summary>
        /// Posts the payload as JSON to the identity toolkit action under AuthEmulatorRoot. A
        /// non-success reply throws IdentityToolkitErrorException carrying the body, and a success
        /// reads idToken, refreshToken and localId.
        /// </summary>
        private static async Task<EmulatorAuthResult> EmulatorIdentityToolkitAsync(string action, object payload)
        {
            HttpResponseMessage response = await _httpClient.PostAsync(
                AuthEmulatorRoot + "/identitytoolkit.googleapis.com/v1/" + action + "?key=" + "emulator",
                new StringContent(JsonConvert.SerializeObject(payload), Encoding.UTF8, "application/json"));

            string json = await response.Content.ReadAsStringAsync();

            if (!response.IsSuccessStatusCode)
            {
                DebugLogger.Warn($"[AuthManager] Emulator {action} HTTP {response.StatusCode}");

                throw new IdentityToolkitErrorException(json);
            }

            dynamic result = JsonConvert.DeserializeObject(json);

            return new EmulatorAuthResult
            {
                IdToken = (string)result.idToken,
                RefreshToken = (string)result.refreshToken,
                LocalId = (string)result.localId
            };
        }
        /// <summary>
        /// Pairs of codes share one message. An empty or unknown code, including the "" from a
        /// failed parse, falls to the generic message.
        /// </summary>
        private static string MapIdentityToolkitError(string rawError)
        {
            switch (rawError)
            {
                case "EMAIL_NOT_FOUND":
                case "INVALID_EMAIL":
                    return "No user exists with this email.";
                case "INVALID_PASSWORD":
                case "INVALID_LOGIN_CREDENTIALS":
                    return "Incorrect email or password.";
                case "USER_DISABLED":
                    return "This account can't sign in.";
                case "TOO_MANY_ATTEMPTS_TRY_LATER":
                    return "Too many attempts. Try again later.";
                case "EMAIL_EXISTS":
                    return "An account with this email already exists.";
                case "WEAK_PASSWORD":
                    return "Choose a stronger password.";
                default:
                    return "Authentication error. Try again.";
            }
        }

        /// <summary>
        /// Returns (true, null) on success, or false with a message to show. Every failure is
        /// reported through the tuple rather than thrown.
        /// </summary>
        public static async Task<(bool Ok, string ErrorMessage)> AuthenticateAsync(string email, string password)
        {
            if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(password))
                return (false, "Please enter email and password.");

            try
            {
                string uid;
                string idToken;
                string refreshToken;

                if (IsEmulatorProfile)
                {
                    EmulatorAuthResult emu;
                    try
                    {
                        emu = await EmulatorIdentityToolkitAsync("accounts:signInWithPassword", new
                        {
                            email = email,
                            password = password,
                            returnSecureToken = true
                        });
                    }
                    catch (IdentityToolkitErrorException toolkitError)
                    {
                        // Toolkit errors return at once with a mapped message, before any
                        // validation or state change.
                        string code = ExtractIdentityToolkitErrorCode(toolkitError.RawBody);

                        return (false, MapIdentityToolkitError(code));
                    }

                    uid = emu.LocalId;
                    idToken = emu.IdToken;
                    refreshToken = emu.RefreshToken;
                }
                else
                {
                    EnsureCloudAuthSupported("Login");

                    UserCredential credential = await _authClient.SignInWithEmailAndPasswordAsync(email, password);

                    uid = credential.User.Uid;
                    idToken = credential.User.Credential.IdToken;
                    refreshToken = credential.User.Credential.RefreshToken;
                }

                // Backend validation comes before any field or SharedState is written, so a
                // rejected sign-in leaves the earlier session untouched.
                await ValidateWithBackendAsync(idToken, uid, allowBootstrap: true);

                CurrentUserEmail = email;
                SetSessionCredentials(idToken, uid, refreshToken);

                PersistSessionIfPossible(email, uid, refreshToken);

                SharedState.CurrentUserUid = uid;
                SharedState.AuthToken = idToken;
                SharedState.CurrentUserEmail = email;
                SharedState.IsAuthenticated = true;

                // Workspace loading logs its own errors and never throws, so the sign-in still
                // reports success if it fails.
                await RunPostLoginWorkspaceLoadAsync(uid);

                StartTokenRefreshTimer();

                return (true, null);
            }
            catch (NotSupportedException notSupportedEx)
            {
                return (false, notSupportedEx.Message);
            }
            catch (BackendApiException backendEx)
            {
                return (false, backendEx.Message);
            }
            catch (FirebaseAuthException firebaseEx)
            {
                return (false, GetFirebaseErrorMessage(firebaseEx));
            }
            catch (Exception)
            {

                return (false, "Can't reach GarbeRa. Check your connection and try again.");
            }
        }

        /// <summary>
        /// For example, an error message of "TOO_MANY_ATTEMPTS_TRY_LATER (detail)" gives
        /// "TOO_MANY_ATTEMPTS_TRY_LATER". A message with no "(" or one starting with "(" is
        /// returned whole after a null check.
        /// </summary>
        private static string ExtractIdentityToolkitErrorCode(string rawBody)
        {
            try
            {
                dynamic body = JsonConvert.DeserializeObject(rawBody ?? "");

                string msg = (string)body?.error?.message;

                int parenIndex = msg != null ? msg.IndexOf('(') : -1;

                // A null message gives "", and a parse failure is caught and also gives "". Both
                // map to the default text.
                return parenIndex > 0 ? msg.Substring(0, parenIndex).Trim() : (msg ?? "");

            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// The workspace load and the background sync each run in their own try, so a failed load
        /// does not stop the sync from starting.
        /// </summary>
        private static async Task RunPostLoginWorkspaceLoadAsync(string userUid)
        {
            try
            {
                await WorkspaceManager.LoadUserWorkspacesAsync(userUid);
                DebugLogger.Info("[AuthManager] Workspace load OK");
            }
            catch (Exception ex)
            {
                DebugLogger.Error("[Workspace load] LoadUserWorkspaces: " + ex.Message);
            }

            try
            {
                WorkspaceSyncService.StartSyncOnStartupInBackground(userUid);
                DebugLogger.Info("[AuthManager] Workspace sync launched in background");
            }
            catch (Exception ex)
            {
                DebugLogger.Error("[Workspace load] SyncOnStartup: " + ex.Message);
            }
        }

        /// <summary>
        /// No saved session gives (false, null), letting callers tell "nothing to restore" apart
        /// from a failed restore, which carries a message.
        /// </summary>
        public static async Task<(bool Ok, string ErrorMessage)> TryRestorePersistedSessionAsync()
        {
            try
            {
                PersistentAuthSession persisted = PersistentAuthSessionStore.Load();

                if (persisted == null)
                {
                    DebugLogger.Info("[AuthManager] Restore persisted session: no valid auth_session.dat");
                    return (false, null);
                }

                DebugLogger.Info("[AuthManager] Restore persisted session start");

                // The id token is always renewed, because only the refresh token is saved on disk.
                TokenRefreshResult refreshed =
                    await RefreshWithRefreshTokenAsync(persisted.RefreshToken);

                if (refreshed == null || string.IsNullOrEmpty(refreshed.IdToken))
                {
                    DebugLogger.Warn("[AuthManager] Restore persisted session: refresh returned no id token");
                    return (false, "Saved session could not be refreshed.");
                }

                // A uid mismatch deletes the saved file, so later starts do not retry it.
                if (!string.IsNullOrEmpty(refreshed.UserId) &&
                    refreshed.UserId != persisted.Uid)
                {
                    DebugLogger.Warn("[AuthManager] Restore persisted session: refreshed user id does not match persisted uid; clearing session");
                    PersistentAuthSessionStore.Delete();
                    return (false, "Saved session belongs to a different user.");
                }

                try
                {
                    await ValidateWithBackendAsync(
                        refreshed.IdToken,
                        persisted.Uid,
                        allowBootstrap: true);
                }
                catch (BackendApiException backendEx)
                {
                    // Only these three codes delete the saved file. Other backend errors leave it
                    // in place for a later attempt, but this restore still fails.
                    if (backendEx.Code == BackendErrorCode.AccountDisabled ||
                        backendEx.Code == BackendErrorCode.Unauthenticated ||
                        backendEx.Code == BackendErrorCode.NotFound)
                    {
                        DebugLogger.Warn($"[AuthManager] Restore validation failed with {backendEx.Code}; clearing session");
                        PersistentAuthSessionStore.Delete();
                    }

                    return (false, backendEx.Message);
                }

                // Some refresh responses carry no refresh token; the saved one is then kept and
                // still used.
                string refreshToken = string.IsNullOrEmpty(refreshed.RefreshToken)
                    ? persisted.RefreshToken
                    : refreshed.RefreshToken;

                CurrentUserEmail = persisted.Email;
                SetSessionCredentials(refreshed.IdToken, persisted.Uid, refreshToken);

                SharedState.CurrentUserEmail = persisted.Email;
                SharedState.CurrentUserUid = persisted.Uid;
                SharedState.AuthToken = refreshed.IdToken;
                SharedState.IsAuthenticated = true;

                // The session is saved again so a rotated refresh token replaces the old one on
                // disk.
                PersistSessionIfPossible(persisted.Email, persisted.Uid, refreshToken);

                await RunPostLoginWorkspaceLoadAsync(persisted.Uid);

                StartTokenRefreshTimer();

                DebugLogger.Info("[AuthManager] Restore persisted session complete");

                return (true, null);
            }
            catch (Exception ex)
            {
                DebugLogger.Error("[AuthManager] Restore persisted session failed: " +
                    ex.GetType().Name + ": " + ex.Message);

                return (false, "Saved session restore failed.");
            }
        }
        /// <summary>
        /// Accepts tokens obtained elsewhere. The email, uid and id token are required; the refresh
        /// token is optional.
        /// </summary>
        public static async Task<(bool Ok, string ErrorMessage)> ApplyExternalLoginAsync(
            string email,
            string uid,
            string idToken,
            string refreshToken)
        {
            DebugLogger.Info($"[AuthManager] ApplyExternalLogin start: hasEmail={!string.IsNullOrEmpty(email)} hasUid={!string.IsNullOrEmpty(uid)} hasToken={!string.IsNullOrEmpty(idToken)} hasRefreshToken={!string.IsNullOrEmpty(refreshToken)}");

            // The check runs before any validation or state change, so missing fields leave the
            // current session untouched.
            if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(uid) || string.IsNullOrEmpty(idToken))
            {
                DebugLogger.Warn("[AuthManager] ApplyExternalLogin: missing required fields");
                return (false, "Missing email, uid or idToken.");
            }

            try
            {
                await ValidateWithBackendAsync(idToken, uid, allowBootstrap: true);

                CurrentUserEmail = email;
                SetSessionCredentials(idToken, uid, refreshToken);

                // Without a refresh token nothing is saved to disk, and the previous refresh token
                // in memory is cleared by SetSessionCredentials.
                if (!string.IsNullOrEmpty(refreshToken))
                {
                    PersistSessionIfPossible(email, uid, refreshToken);
                    DebugLogger.Info("[AuthManager] ApplyExternalLogin: refresh token stored");
                }

                SharedState.CurrentUserEmail = email;
                SharedState.CurrentUserUid = uid;
                SharedState.AuthToken = idToken;
                SharedState.IsAuthenticated = true;
                DebugLogger.Info("[AuthManager] ApplyExternalLogin: SharedState updated, IsAuthenticated=true");

                await RunPostLoginWorkspaceLoadAsync(uid);

                // The refresh timer starts only with a refresh token, since RefreshTokenAsync
                // returns null without one.
                if (!string.IsNullOrEmpty(refreshToken))
                {
                    AuthenticationManager.StartTokenRefreshTimer();
                }
                else
                {
                    DebugLogger.Warn("[AuthManager] ApplyExternalLogin: no refresh token; session will not persist across Revit restarts");
                }
                DebugLogger.Info("[AuthManager] ApplyExternalLogin: complete");

                return (true, null);
            }
            catch (BackendApiException backendEx)
            {
                DebugLogger.Warn($"[AuthManager] ApplyExternalLogin rejected with {backendEx.Code}");
                return (false, backendEx.Message);
            }
            catch (Exception ex)
            {
                DebugLogger.Error("[AuthManager] ApplyExternalLogin error: " + ex.GetType().Name + ": " + ex.Message);
                return (false, "Can't reach GarbeRa. Check your connection and try again.");
            }
        }

        /// <summary>
        /// Only creates the account; it does not sign in or change any session state. Errors are
        /// shown in a message box, and exception types not caught here reach the caller.
        /// </summary>
        public static async Task<bool> CreateUserAsync(string email, string password)
        {
            try
            {
                if (IsEmulatorProfile)
                {
                    await EmulatorIdentityToolkitAsync("accounts:signUp", new
                    {
                        email = email,
                        password = password,
                        returnSecureToken = true
                    });
                    return true;
                }

                EnsureCloudAuthSupported("CreateUser");

                await _authClient.CreateUserWithEmailAndPasswordAsync(email, password);
                return true;
            }
            catch (NotSupportedException notSupportedEx)
            {
                MessageBox.Show(notSupportedEx.Message, "Authentication unavailable", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            catch (IdentityToolkitErrorException toolkitError)
            {
                string code = ExtractIdentityToolkitErrorCode(toolkitError.RawBody);
                MessageBox.Show(MapIdentityToolkitError(code), "Sign up failed", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            catch (FirebaseAuthException ex)
            {
                string errorMessage = GetFirebaseErrorMessage(ex);
                MessageBox.Show("Error creating user: " + errorMessage, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }

        /// <summary>
        /// Stops the timer first so a refresh cannot store a token after the fields are cleared,
        /// then clears memory, SharedState and the saved file.
        /// </summary>
        private static void ClearSessionState()
        {
            StopTokenRefreshTimer();
            _encryptedEmail = null;
            _encryptedToken = null;
            _encryptedRefreshToken = null;
            _userUid = null;
            SharedState.IsAuthenticated = false;
            SharedState.AuthToken = null;
            SharedState.CurrentUserUid = null;
            SharedState.CurrentUserEmail = null;
            PersistentAuthSessionStore.Delete();
        }

        /// <summary>
        /// Because the saved file is deleted, a later TryRestorePersistedSessionAsync returns
        /// (false, null).
        /// </summary>
        public static void Logout()
        {
            ClearSessionState();

            GC.Collect();
            GC.WaitForPendingFinalizers();
        }

        /// <summary>
        /// The first matching check wins, working on a lower-cased message. For example, "invalid
        /// email" returns the email message, and "wrong-password" without "email" returns
        /// "Incorrect password.".
        /// </summary>
        private static string GetFirebaseErrorMessage(FirebaseAuthException ex)
        {
            string message = ex.Message.ToLower();

            if (message.Contains("invalid_email") || message.Contains("email"))
            {
                return "The email address or password is not valid.";
            }
            else if (message.Contains("wrong-password") || message.Contains("password"))
            {
                return "Incorrect password.";
            }
            else if (message.Contains("user-not-found") || message.Contains("not found"))
            {
                return "No user exists with this email.";
            }
            else if (message.Contains("user-disabled") || message.Contains("disabled"))
            {
                return "This user has been disabled.";
            }
            else if (message.Contains("too-many-requests") || message.Contains("attempts"))
            {
                return "Too many failed attempts. Try again later.";
            }
            else if (message.Contains("network") || message.Contains("connection"))
            {
                return "Network connection error.";
            }
            else
            {
                return "Authentication error: " + ex.Message;
            }
        }
    }
}
