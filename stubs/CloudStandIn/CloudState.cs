// Stand-in (test infrastructure, not product code): the in-memory state behind every server the
// cloud stand-in plays: sign-in users and their tokens, Firestore documents (accounts, workspaces,
// scripts, invites, user_workspaces, updates), Storage objects, and the backend's idempotency
// records. Seeded from seed.json beside the program; the requests change it.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace CloudStandIn;

public sealed class AuthUser
{
    public required string Uid { get; init; }
    public required string Email { get; set; }
    public required string Password { get; set; }
    public bool EmailVerified { get; set; }
    public bool Disabled { get; set; }
}

public sealed class StoredDoc
{
    public required JsonObject Data { get; set; }
    public DateTime Created { get; init; }
    public DateTime Updated { get; set; }
}

public sealed class StoredObject
{
    public required byte[] Data { get; set; }
    public string ContentType { get; set; } = "application/octet-stream";
    public bool RequiresAuth { get; set; }
}

public sealed class CloudState
{
    public const string StorageHostPrefix = "https://firebasestorage.googleapis.com/v0/b/";
    public static readonly TimeSpan TokenLifetime = TimeSpan.FromHours(1);

    /// <summary>One lock guards all cloud state; handlers hold it only for in-memory work.</summary>
    public readonly object Gate = new();

    public Dictionary<string, AuthUser> Users { get; } = new(StringComparer.Ordinal);
    public SortedDictionary<string, StoredDoc> Docs { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, StoredObject> Objects { get; } = new(StringComparer.Ordinal);
    private readonly Dictionary<string, (string Uid, DateTime Expires)> _idTokens = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> _refreshTokens = new(StringComparer.Ordinal);
    public Dictionary<string, (string BodyHash, int Status, string Body)> Idempotency { get; } = new(StringComparer.Ordinal);
    public HashSet<string> DeletedWorkspaces { get; } = new(StringComparer.Ordinal);
    public int DeletionChunkSize { get; private set; } = 2;

    // ── Seed ─────────────────────────────────────────────────────────

    /// <summary>Loads seed.json: users, documents and objects.</summary>
    public CloudState(string seedPath)
    {
        var seed = JsonNode.Parse(File.ReadAllText(seedPath))!.AsObject();
        DeletionChunkSize = (int?)seed["deletionChunkSize"] ?? 2;

        foreach (var u in seed["users"]?.AsArray() ?? new JsonArray())
        {
            var user = new AuthUser
            {
                Uid = (string)u!["uid"]!,
                Email = (string)u["email"]!,
                Password = (string)u["password"]!,
                EmailVerified = (bool?)u["emailVerified"] ?? true,
                Disabled = (bool?)u["disabled"] ?? false
            };
            Users[user.Uid] = user;
        }

        // Plain objects first, then manifests that describe other objects.
        var derived = new List<(string Bucket, string Name, JsonObject Spec)>();
        foreach (var (bucket, objects) in seed["storage"]?.AsObject() ?? new JsonObject())
        {
            foreach (var (name, specNode) in objects!.AsObject())
            {
                var spec = specNode!.AsObject();
                if (spec["$describes"] != null) { derived.Add((bucket, name, spec)); continue; }
                PutObject(bucket, name, ObjectBytes(spec), (string?)spec["contentType"], (bool?)spec["auth"] ?? false);
            }
        }
        foreach (var (bucket, name, spec) in derived)
        {
            var manifest = (spec["json"]?.DeepClone() as JsonObject) ?? new JsonObject();
            string target = (string)spec["$describes"]!;
            var described = GetObject(bucket, target) ?? throw new InvalidOperationException("seed: " + bucket + "/" + name + " describes missing object " + target);
            manifest["installerUrl"] = ObjectUrl(bucket, target);
            manifest["sha256"] = Sha256(described.Data);
            manifest["size"] = described.Data.Length;
            PutObject(bucket, name, Encoding.UTF8.GetBytes(manifest.ToJsonString()), (string?)spec["contentType"] ?? "application/json", (bool?)spec["auth"] ?? false);
        }

        foreach (var (path, dataNode) in seed["firestore"]?.AsObject() ?? new JsonObject())
            PutSeedDoc(path, dataNode!.AsObject());
        foreach (var uid in Users.Keys) SyncUserWorkspaces(uid);
    }

    /// <summary>Stores a document written in the seed's plain form: {"$timestamp":"now"} is the
    /// current time; "$blob": {bucket, object} adds downloadUrl, size and sha256 of that stored
    /// object.</summary>
    public void PutSeedDoc(string path, JsonObject plain)
    {
        var data = ResolveSeedValues(plain.DeepClone().AsObject(), DateTime.UtcNow);
        if (data["$blob"] is JsonObject blob)
        {
            data.Remove("$blob");
            string bucket = (string)blob["bucket"]!, obj = (string)blob["object"]!;
            var stored = GetObject(bucket, obj) ?? throw new InvalidOperationException(path + " names missing object " + bucket + "/" + obj);
            data["downloadUrl"] = ObjectUrl(bucket, obj);
            data["size"] = (long)stored.Data.Length;
            data["sha256"] = Sha256(stored.Data);
        }
        SetDoc(path, data);
    }

    private static byte[] ObjectBytes(JsonObject spec)
    {
        if (spec["base64"] is JsonValue b64) return Convert.FromBase64String((string)b64!);
        if (spec["json"] is JsonNode json) return Encoding.UTF8.GetBytes(json.ToJsonString());
        return Encoding.UTF8.GetBytes((string?)spec["text"] ?? "");
    }

    /// <summary>Seed values: {"$timestamp":"now"} becomes the start time.</summary>
    private static JsonObject ResolveSeedValues(JsonObject data, DateTime now)
    {
        foreach (var key in data.Select(p => p.Key).ToList())
        {
            var value = data[key];
            if (value is JsonObject o && o.Count == 1 && (string?)o["$timestamp"] == "now")
                data[key] = FirestoreValues.Timestamp(now);
            else if (value is JsonObject inner)
                ResolveSeedValues(inner, now);
        }
        return data;
    }

    // ── Storage ─────────────────────────────────────────────────────

    public static string ObjectKey(string bucket, string name) => bucket + "\n" + name;

    public static string ObjectUrl(string bucket, string name) =>
        StorageHostPrefix + bucket + "/o/" + Uri.EscapeDataString(name) + "?alt=media";

    public StoredObject? GetObject(string bucket, string name) =>
        Objects.TryGetValue(ObjectKey(bucket, name), out var o) ? o : null;

    public void PutObject(string bucket, string name, byte[] data, string? contentType, bool auth)
    {
        Objects[ObjectKey(bucket, name)] = new StoredObject
        {
            Data = data,
            ContentType = contentType ?? GuessType(name),
            RequiresAuth = auth
        };
    }

    private static string GuessType(string name) =>
        name.EndsWith(".json", StringComparison.OrdinalIgnoreCase) ? "application/json"
        : name.EndsWith(".txt", StringComparison.OrdinalIgnoreCase) ? "text/plain"
        : "application/octet-stream";

    public static string Sha256(byte[] data) => Convert.ToHexStringLower(SHA256.HashData(data));

    // ── Tokens ──────────────────────────────────────────────────────

    public (string IdToken, string RefreshToken) IssueTokens(string uid, string? refreshToken = null)
    {
        // The ID token is an opaque random string that only this in-memory table can resolve,
        // unlike Firebase Auth, whose ID tokens are signed JWTs that carry the uid and expiry and
        // can be checked without asking the issuer; the one-hour lifetime matches Firebase.
        string id = "idt_" + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(24));
        _idTokens[id] = (uid, DateTime.UtcNow + TokenLifetime);
        if (refreshToken == null)
        {
            refreshToken = "rft_" + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(24));
            _refreshTokens[refreshToken] = uid;
        }
        return (id, refreshToken);
    }

    public string? UidForRefreshToken(string token) => _refreshTokens.TryGetValue(token, out var uid) ? uid : null;

    /// <summary>The user behind a live ID token, or null (unknown, expired, user gone or disabled).</summary>
    public AuthUser? UserForIdToken(string? token)
    {
        if (string.IsNullOrEmpty(token) || !_idTokens.TryGetValue(token, out var entry)) return null;
        if (entry.Expires < DateTime.UtcNow) return null;
        return Users.TryGetValue(entry.Uid, out var user) && !user.Disabled ? user : null;
    }

    public static string? BearerToken(HttpRequest request)
    {
        string? header = request.Headers.Authorization;
        if (string.IsNullOrEmpty(header)) return null;
        return header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header["Bearer ".Length..].Trim() : null;
    }

    public AuthUser? UserByEmail(string email) =>
        Users.Values.FirstOrDefault(u => string.Equals(u.Email, email, StringComparison.OrdinalIgnoreCase));

    // ── Documents ───────────────────────────────────────────────────

    public JsonObject? Doc(string path) => Docs.TryGetValue(path, out var d) ? d.Data : null;

    public void SetDoc(string path, JsonObject data)
    {
        var now = DateTime.UtcNow;
        if (Docs.TryGetValue(path, out var existing)) { existing.Data = data; existing.Updated = now; }
        else Docs[path] = new StoredDoc { Data = data, Created = now, Updated = now };
    }

    public void DeleteDoc(string path) => Docs.Remove(path);

    /// <summary>Ids of the documents directly inside a collection, in id order.</summary>
    public List<string> ChildIds(string collectionPath)
    {
        string prefix = collectionPath + "/";
        return Docs.Keys.Where(k => k.StartsWith(prefix, StringComparison.Ordinal) && k.IndexOf('/', prefix.Length) < 0)
            .Select(k => k[prefix.Length..]).ToList();
    }

    public static string? RoleOf(JsonObject workspace, string uid) => (string?)workspace["members"]?[uid];

    /// <summary>Workspaces the user is a member of: personal first, then by creation time.</summary>
    public List<(string Id, JsonObject Data)> WorkspacesOf(string uid) =>
        ChildIds("workspaces")
            .Select(id => (Id: id, Doc: Docs["workspaces/" + id]))
            .Where(w => RoleOf(w.Doc.Data, uid) != null)
            .OrderBy(w => w.Id == uid ? 0 : 1).ThenBy(w => (string?)w.Doc.Data["createdAt"]?["$timestamp"] ?? "").ThenBy(w => w.Doc.Created).ThenBy(w => w.Id, StringComparer.Ordinal)
            .Select(w => (w.Id, w.Doc.Data)).ToList();

    /// <summary>Rewrites user_workspaces/{uid} from the workspaces' member maps.</summary>
    public void SyncUserWorkspaces(string uid)
    {
        var ids = new JsonArray();
        foreach (var (id, _) in WorkspacesOf(uid)) ids.Add(id);
        SetDoc("user_workspaces/" + uid, new JsonObject
        {
            ["uid"] = uid,
            ["workspaceIds"] = ids,
            ["updatedAt"] = FirestoreValues.Timestamp(DateTime.UtcNow)
        });
    }

    public static string NewId(string prefix) => prefix + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(8));
}
