using Newtonsoft.Json;

namespace GarbeRa
{
    /// <summary>
    /// The saved sign-in that PersistentAuthSessionStore keeps in auth_session.dat, serialized as
    /// camelCase JSON {"email","uid","refreshToken"} (the update checker reads the same names).
    /// </summary>
    public class PersistentAuthSession
    {
        [JsonProperty("email")]
        public string Email { get; set; }

        [JsonProperty("uid")]
        public string Uid { get; set; }

        [JsonProperty("refreshToken")]
        public string RefreshToken { get; set; }
    }
}
