using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;

namespace GarbeRa.FlowEditor
{
    /// <summary>
    /// Reads the TOOL_META block a tool script carries at its top (the New Tool template):
    /// JSON commented out line by line between "# TOOL_META_START" and "# TOOL_META_END".
    /// </summary>
    public static class ToolMetaParser
    {
        private const string StartMarker = "# TOOL_META_START";
        private const string EndMarker = "# TOOL_META_END";

        /// <summary>
        /// The block's JSON object, or null when the code has no complete block or its JSON
        /// does not parse.
        /// </summary>
        public static JObject ExtractToolMeta(string code)
        {
            if (string.IsNullOrEmpty(code))
                return null;

            int start = code.IndexOf(StartMarker, StringComparison.Ordinal);
            if (start < 0)
                return null;
            start += StartMarker.Length;
            int end = code.IndexOf(EndMarker, start, StringComparison.Ordinal);
            if (end < 0)
                return null;

            var json = new StringBuilder();
            foreach (var line in code.Substring(start, end - start).Split(new[] { "\r\n", "\n" }, StringSplitOptions.None))
            {
                // Each JSON line is commented out: drop the leading "#".
                string text = line.TrimStart();
                if (text.StartsWith("#"))
                    text = text.Substring(1);
                json.AppendLine(text);
            }

            try
            {
                return JObject.Parse(json.ToString());
            }
            catch (Exception ex)
            {
                DebugLogger.Warn($"[ToolMetaParser] Invalid TOOL_META JSON: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// The "tags" strings of the block; empty for no block, no tags or a non-array value.
        /// </summary>
        public static List<string> GetTags(JObject meta)
        {
            if (!(meta?["tags"] is JArray tags))
                return new List<string>();
            return tags.Where(t => t.Type == JTokenType.String)
                .Select(t => (string)t)
                .Where(t => !string.IsNullOrWhiteSpace(t))
                .ToList();
        }
    }
}
