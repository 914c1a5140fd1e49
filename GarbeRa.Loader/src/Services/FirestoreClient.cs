using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GarbeRa.Services
{
    /// <summary>
    /// Read-only Firestore REST client, authenticated with the signed-in user's ID token
    /// (SharedState.AuthToken). Documents come back as plain .NET values: strings, long for
    /// integers, bool, DateTime (UTC) for timestamps, List&lt;object&gt; for arrays,
    /// Dictionary&lt;string, object&gt; for maps, null for nulls and types no caller reads;
    /// "__name__" holds the full document name (projects/.../documents/{path}).
    /// </summary>
    public static class FirestoreClient
    {
        private const string BaseUrl = "https://firestore.googleapis.com/v1/projects/YOUR_FIREBASE_PROJECT_ID/databases/(default)/documents";

        private const int PageSize = 300;

        private static readonly HttpClient Client = HttpClientFactory.GetClient();

        /// <summary>
        /// All documents of a collection, following nextPageToken pages. Null means the read
        /// failed (HTTP error, network error or malformed body); an empty collection is an empty list.
        /// </summary>
        public static async Task<List<Dictionary<string, object>>> ListDocumentsAsync(string collectionPath)
        {
            try
            {
                var documents = new List<Dictionary<string, object>>();
                string pageToken = null;
                do
                {
                    string url = BaseUrl + "/" + collectionPath + "?pageSize=" + PageSize;
                    if (!string.IsNullOrEmpty(pageToken))
                        url += "&pageToken=" + Uri.EscapeDataString(pageToken);

                    using (var request = CreateRequest(url))
                    using (var response = await Client.SendAsync(request))
                    {
                        if (!response.IsSuccessStatusCode)
                        {
                            DebugLogger.Warn("[FirestoreClient] List " + collectionPath + " HTTP " + (int)response.StatusCode);
                            return null;
                        }

                        JObject body = ParseBody(await response.Content.ReadAsStringAsync());
                        if (body["documents"] is JArray items)
                        {
                            foreach (JObject item in items.OfType<JObject>())
                                documents.Add(DecodeDocument(item));
                        }
                        pageToken = (string)body["nextPageToken"];
                    }
                }
                while (!string.IsNullOrEmpty(pageToken));

                return documents;
            }
            catch (Exception ex)
            {
                DebugLogger.Warn("[FirestoreClient] List " + collectionPath + " failed: " + ex.GetType().Name + ": " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// One document, or null when it does not exist (404). Any other failure throws, so a
        /// caller never mistakes an error for a missing document.
        /// </summary>
        public static async Task<Dictionary<string, object>> GetDocumentAsync(string docPath)
        {
            using (var request = CreateRequest(BaseUrl + "/" + docPath))
            using (var response = await Client.SendAsync(request))
            {
                if (response.StatusCode == HttpStatusCode.NotFound)
                    return null;
                if (!response.IsSuccessStatusCode)
                {
                    DebugLogger.Warn("[FirestoreClient] Get " + docPath + " HTTP " + (int)response.StatusCode);
                    throw new HttpRequestException("Firestore read of '" + docPath + "' failed with HTTP " + (int)response.StatusCode + ".");
                }
                return DecodeDocument(ParseBody(await response.Content.ReadAsStringAsync()));
            }
        }

        private static HttpRequestMessage CreateRequest(string url)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, url);
            string token = SharedState.AuthToken;
            if (!string.IsNullOrEmpty(token))
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            return request;
        }

        /// <summary>
        /// Date-like strings stay strings, so a stringValue such as "2024-01-01T00:00:00Z" is not
        /// turned into a date and re-formatted.
        /// </summary>
        private static JObject ParseBody(string json)
        {
            using (var reader = new JsonTextReader(new StringReader(json)) { DateParseHandling = DateParseHandling.None })
            {
                return JObject.Load(reader);
            }
        }

        private static Dictionary<string, object> DecodeDocument(JObject document)
        {
            Dictionary<string, object> result = DecodeFields(document["fields"] as JObject);
            result["__name__"] = (string)document["name"];
            return result;
        }

        private static Dictionary<string, object> DecodeFields(JObject fields)
        {
            var result = new Dictionary<string, object>(StringComparer.Ordinal);
            if (fields == null) return result;
            foreach (var field in fields.Properties())
                result[field.Name] = DecodeValue(field.Value as JObject);
            return result;
        }

        /// <summary>Decodes one typed Firestore value, e.g. {"integerValue":"3"} to 3L.</summary>
        private static object DecodeValue(JObject value)
        {
            JProperty typed = value?.Properties().FirstOrDefault();
            if (typed == null) return null;
            JToken v = typed.Value;
            switch (typed.Name)
            {
                case "stringValue":
                    return (string)v;
                case "integerValue":
                    return long.Parse((string)v, CultureInfo.InvariantCulture);
                case "booleanValue":
                    return (bool)v;
                case "timestampValue":
                    return DateTime.Parse((string)v, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
                case "arrayValue":
                    return (v["values"] as JArray)?.Select(item => DecodeValue(item as JObject)).ToList() ?? new List<object>();
                case "mapValue":
                    return DecodeFields(v["fields"] as JObject);
                default:
                    // nullValue and any unknown type.
                    return null;
            }
        }
    }
}
