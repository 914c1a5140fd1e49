namespace GarbeRa
{
    /// <summary>
    /// Base URL of the local session broker (GarbeRaBroker). The same address is pinned by
    /// HttpClientFactory and probed by CoreInitializer. Endpoints: /healthz, /response,
    /// /sessions/register and /sessions/{id}/heartbeat|next|unregister.
    /// </summary>
    public static class Server
    {
        public static readonly string BaseUrl = "https://127.0.0.1:51234";
    }
}
