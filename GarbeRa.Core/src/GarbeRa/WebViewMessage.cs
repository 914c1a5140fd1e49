using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GarbeRa
{
    /// <summary>
    /// A message the web page posts to the host: { "type": "...", "payload": ... }.
    /// </summary>
    public class WebViewMessage
    {
        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("payload")]
        public JToken Payload { get; set; }
    }
}
