using Newtonsoft.Json;

namespace GarbeRa
{
    /// <summary>
    /// One open code editor as list_code_windows reports it, under the same keys that
    /// open_code_window returns.
    /// </summary>
    public class WindowInfo
    {
        [JsonProperty("window_id")]
        public string WindowId { get; set; }

        [JsonProperty("short_id")]
        public string ShortId { get; set; }

        [JsonProperty("title")]
        public string Title { get; set; }

        [JsonProperty("script_id")]
        public string ScriptId { get; set; }
    }
}
