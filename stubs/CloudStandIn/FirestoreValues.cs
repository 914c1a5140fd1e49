// Stand-in (test infrastructure, not product code): turns the stand-in's plain JSON document
// data into Firestore's REST value format (typed "fields") and back.
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CloudStandIn;

public static class FirestoreValues
{
    /// <summary>A timestamp is held in plain data as {"$timestamp": "..."}.</summary>
    public static JsonObject Timestamp(DateTime utc) => new() { ["$timestamp"] = FormatTime(utc) };

    public static string FormatTime(DateTime utc) =>
        utc.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss.ffffff'Z'", CultureInfo.InvariantCulture);

    public static JsonObject EncodeFields(JsonObject data)
    {
        var fields = new JsonObject();
        foreach (var (key, value) in data) fields[key] = Encode(value);
        return fields;
    }

    public static JsonNode Encode(JsonNode? value)
    {
        switch (value)
        {
            case null:
                return new JsonObject { ["nullValue"] = null };
            // Only null, string, boolean, number, map, array and the one-key $timestamp form are
            // produced. Firestore's bytesValue, referenceValue and geoPointValue never appear.
            case JsonObject obj when obj.Count == 1 && obj["$timestamp"] is JsonValue ts:
                return new JsonObject { ["timestampValue"] = ts.ToString() };
            case JsonObject obj:
                return obj.Count == 0
                    ? new JsonObject { ["mapValue"] = new JsonObject() }
                    : new JsonObject { ["mapValue"] = new JsonObject { ["fields"] = EncodeFields(obj) } };
            case JsonArray arr:
                if (arr.Count == 0) return new JsonObject { ["arrayValue"] = new JsonObject() };
                var values = new JsonArray();
                foreach (var item in arr) values.Add(Encode(item));
                return new JsonObject { ["arrayValue"] = new JsonObject { ["values"] = values } };
            default:
                var v = (JsonValue)value;
                switch (v.GetValueKind())
                {
                    case JsonValueKind.String: return new JsonObject { ["stringValue"] = v.GetValue<string>() };
                    case JsonValueKind.True: return new JsonObject { ["booleanValue"] = true };
                    case JsonValueKind.False: return new JsonObject { ["booleanValue"] = false };
                    case JsonValueKind.Number:
                        string text = v.ToJsonString();
                        if (long.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out long l))
                            return new JsonObject { ["integerValue"] = l.ToString(CultureInfo.InvariantCulture) };
                        return new JsonObject { ["doubleValue"] = double.Parse(text, CultureInfo.InvariantCulture) };
                    default: return new JsonObject { ["nullValue"] = null };
                }
        }
    }
}
