// Stand-in for the Firebase.Auth sign-in library, written from GarbeRa's own calls only; not the library's code.
// Signs in and signs up against the identitytoolkit REST endpoints
// (https://identitytoolkit.googleapis.com/v1/accounts:signInWithPassword|signUp?key=<ApiKey>) with a plain
// HttpClient, so the environment's HTTPS_PROXY applies.
using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Firebase.Auth.Providers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Firebase.Auth;

public class FirebaseAuthClient
{
    private const string IdentityToolkitRoot = "https://identitytoolkit.googleapis.com/v1/";
    private static readonly HttpClient Http = new HttpClient();
    private readonly FirebaseAuthConfig _config;

    public FirebaseAuthClient(FirebaseAuthConfig config)
    {
        _config = config ?? throw new ArgumentNullException(nameof(config));
    }

    public Task<UserCredential> SignInWithEmailAndPasswordAsync(string email, string password)
    {
        return PostAccountsAsync("accounts:signInWithPassword", email, password);
    }

    public Task<UserCredential> CreateUserWithEmailAndPasswordAsync(string email, string password)
    {
        return PostAccountsAsync("accounts:signUp", email, password);
    }

    private async Task<UserCredential> PostAccountsAsync(string action, string email, string password)
    {
        if (_config.Providers == null || !_config.Providers.OfType<EmailProvider>().Any())
            throw new InvalidOperationException("Email sign-in needs an EmailProvider in FirebaseAuthConfig.Providers.");

        string body = JsonConvert.SerializeObject(new { email, password, returnSecureToken = true });
        using (var response = await Http.PostAsync(
            IdentityToolkitRoot + action + "?key=" + Uri.EscapeDataString(_config.ApiKey ?? ""),
            new StringContent(body, Encoding.UTF8, "application/json")).ConfigureAwait(false))
        {
            string json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            JObject answer = null;
            try { answer = JObject.Parse(json); } catch (JsonException) { }

            if (!response.IsSuccessStatusCode)
            {
                string message = (string)answer?["error"]?["message"];
                // The service's error message becomes the exception message unchanged, whereas the
                // real library throws a FirebaseAuthHttpException that also carries the error
                // mapped to an AuthErrorReason.
                throw new FirebaseAuthException(message ?? ("HTTP " + (int)response.StatusCode + ": " + json));
            }

            string idToken = (string)answer?["idToken"];
            if (string.IsNullOrEmpty(idToken))
                throw new FirebaseAuthException("The sign-in answer carries no idToken.");

            return new UserCredential
            {
                User = new User
                {
                    Uid = (string)answer["localId"],
                    Credential = new FirebaseCredential
                    {
                        IdToken = idToken,
                        RefreshToken = (string)answer["refreshToken"]
                    }
                }
            };
        }
    }
}
