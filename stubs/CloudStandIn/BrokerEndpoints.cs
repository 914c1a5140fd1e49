// Stand-in (test infrastructure, not product code): the local session broker on
// https://127.0.0.1:51234 as Core calls it (CoreInitializer, PersistentListener, CommandExecutor):
// GET /healthz, POST /sessions/register, POST /sessions/{id}/heartbeat, GET /sessions/{id}/next
// ({"status":"idle"} or one command envelope), POST /sessions/{id}/unregister, POST /response.
// The assistant's side: POST /assistant/commands queues a command for a session and waits for
// that task's first response; GET /assistant/responses/{task_id}; GET /sessions lists sessions.
using System.Text.Json.Nodes;

namespace CloudStandIn;

public sealed class BrokerEndpoints
{
    private sealed class Session
    {
        public required string Id { get; init; }
        public JsonObject Metadata { get; set; } = new();
        public DateTime RegisteredAt { get; set; }
        public DateTime LastSeen { get; set; }
        public DateTime? LastPoll { get; set; }
        public long Order { get; set; }
        public bool Active { get; set; }
        public Queue<JsonObject> Queue { get; } = new();
    }

    private const int DefaultWaitSeconds = 30;
    private const int MaxWaitSeconds = 300;
    private readonly object _gate = new();
    private readonly Dictionary<string, Session> _sessions = new(StringComparer.Ordinal);
    private readonly Dictionary<string, JsonObject> _responses = new(StringComparer.Ordinal);
    private readonly Dictionary<string, TaskCompletionSource<JsonObject>> _waiters = new(StringComparer.Ordinal);
    private long _order;

    private static Task Error(HttpContext ctx, int status, string code, string message) =>
        Http.Json(ctx, status, new JsonObject { ["error"] = code, ["message"] = message });

    /// <summary>Answers a broker route; false when the path is not one of them.</summary>
    public async Task<bool> TryHandle(HttpContext ctx)
    {
        var seg = Http.Segments(Http.RawPath(ctx));
        string method = ctx.Request.Method.ToUpperInvariant();
        string route = method + " " + (seg.Length switch
        {
            1 => seg[0],
            2 when seg[0] == "assistant" && seg[1] == "commands" => "assistant/commands",
            2 when seg[0] == "sessions" && seg[1] == "register" => "sessions/register",
            2 when seg[0] == "sessions" => "sessions/*",
            3 when seg[0] == "sessions" => "sessions/*/" + seg[2],
            3 when seg[0] == "assistant" && seg[1] == "responses" => "assistant/responses/*",
            _ => "?"
        });
        switch (route)
        {
            case "GET healthz":
                int active;
                lock (_gate) active = _sessions.Values.Count(s => s.Active);
                await Http.Json(ctx, 200, new JsonObject { ["status"] = "ok", ["product"] = "garbera", ["protocol"] = 1, ["profile"] = "test", ["sessions"] = active });
                return true;
            case "POST sessions/register":
                await Presence(ctx, null);
                return true;
            case "POST sessions/*/heartbeat":
                await Presence(ctx, seg[1]);
                return true;
            case "GET sessions/*/next":
                await Next(ctx, seg[1]);
                return true;
            case "POST sessions/*/unregister":
                lock (_gate)
                {
                    if (_sessions.TryGetValue(seg[1], out var s)) { s.Active = false; s.LastSeen = DateTime.UtcNow; }
                }
                await Http.Json(ctx, 200, new JsonObject { ["status"] = "unregistered", ["session_id"] = seg[1] });
                return true;
            case "GET sessions":
                await Http.Json(ctx, 200, ListSessions());
                return true;
            case "GET sessions/*":
                JsonObject? one;
                lock (_gate) one = _sessions.TryGetValue(seg[1], out var s1) ? SessionJson(s1) : null;
                if (one == null) await Error(ctx, 404, "unknown_session", "No such session.");
                else await Http.Json(ctx, 200, one);
                return true;
            case "POST response":
                await Response(ctx);
                return true;
            case "POST assistant/commands":
                await Submit(ctx);
                return true;
            case "GET assistant/responses/*":
                await AwaitResponse(ctx, seg[2], null);
                return true;
        }
        return false;
    }

    private async Task Presence(HttpContext ctx, string? sessionId)
    {
        var body = Http.ParseObject(await Http.BodyText(ctx));
        if (body == null) { await Error(ctx, 400, "invalid_json", "The body is not a JSON object."); return; }
        sessionId ??= (string?)body["session_id"];
        if (string.IsNullOrWhiteSpace(sessionId)) { await Error(ctx, 400, "missing_session_id", "session_id is required."); return; }
        bool isNew;
        lock (_gate)
        {
            var now = DateTime.UtcNow;
            isNew = !_sessions.TryGetValue(sessionId, out var session);
            if (session == null)
            {
                session = new Session { Id = sessionId, RegisteredAt = now };
                _sessions[sessionId] = session;
            }
            if (!session.Active) session.Order = ++_order;
            session.Active = true;
            session.Metadata = body;
            session.LastSeen = now;
        }
        await Http.Json(ctx, 200, new JsonObject { ["status"] = isNew ? "registered" : "ok", ["session_id"] = sessionId });
    }

    private async Task Next(HttpContext ctx, string sessionId)
    {
        JsonObject? command = null;
        lock (_gate)
        {
            if (_sessions.TryGetValue(sessionId, out var session))
            {
                session.LastPoll = DateTime.UtcNow;
                if (session.Queue.Count > 0) command = session.Queue.Dequeue();
            }
        }
        await Http.Json(ctx, 200, command ?? new JsonObject { ["status"] = "idle" });
    }

    private async Task Response(HttpContext ctx)
    {
        var body = Http.ParseObject(await Http.BodyText(ctx));
        if (body == null) { await Error(ctx, 400, "invalid_json", "The body is not a JSON object."); return; }
        string? taskId = (string?)body["task_id"];
        if (string.IsNullOrWhiteSpace(taskId)) { await Error(ctx, 400, "missing_task_id", "task_id is required."); return; }
        bool first;
        lock (_gate)
        {
            first = !_responses.ContainsKey(taskId);
            if (first)
            {
                _responses[taskId] = body;
                if (_waiters.Remove(taskId, out var waiter)) waiter.TrySetResult(body);
            }
        }
        await Http.Json(ctx, 200, new JsonObject { ["status"] = first ? "accepted" : "duplicate", ["task_id"] = taskId });
    }

    private async Task Submit(HttpContext ctx)
    {
        var body = Http.ParseObject(await Http.BodyText(ctx));
        if (body == null) { await Error(ctx, 400, "invalid_json", "The body is not a JSON object."); return; }
        string? action = (string?)body["action"];
        if (string.IsNullOrWhiteSpace(action)) { await Error(ctx, 400, "missing_action", "action is required."); return; }
        string? sessionId = (string?)body["session_id"];
        string taskId = (string?)body["task_id"] is { Length: > 0 } t ? t : "task-" + Guid.NewGuid().ToString("N");

        lock (_gate)
        {
            Session? session;
            if (string.IsNullOrWhiteSpace(sessionId))
                session = _sessions.Values.Where(s => s.Active).OrderByDescending(s => s.Order).FirstOrDefault();
            else
                _sessions.TryGetValue(sessionId, out session);
            if (session == null) goto noSession;
            sessionId = session.Id;

            // Every field the caller sent goes into the envelope; the defaults fill the rest.
            var envelope = new JsonObject { ["status"] = "command" };
            foreach (var (key, value) in body)
                if (key != "session_id") envelope[key] = value?.DeepClone();
            envelope["action"] = action;
            envelope["task_id"] = taskId;
            if (!body.ContainsKey("parameters")) envelope["parameters"] = new JsonObject();
            if (!body.ContainsKey("target_session_id")) envelope["target_session_id"] = session.Id;
            session.Queue.Enqueue(envelope);
        }
        await AwaitResponse(ctx, taskId, sessionId);
        return;

        noSession:
        await Error(ctx, 404, "no_session", string.IsNullOrWhiteSpace(sessionId)
            ? "No Revit session is registered with the broker."
            : "No session '" + sessionId + "' is known to the broker.");
    }

    /// <summary>Waits up to ?timeout= seconds (default 30) for the task's first response:
    /// 200 {"status":"completed", task_id, session_id, response} or 202 {"status":"pending", ...}.</summary>
    private async Task AwaitResponse(HttpContext ctx, string taskId, string? sessionId)
    {
        int seconds = int.TryParse(ctx.Request.Query["timeout"], out var t) ? Math.Clamp(t, 0, MaxWaitSeconds) : DefaultWaitSeconds;
        Task<JsonObject>? wait = null;
        JsonObject? response;
        lock (_gate)
        {
            if (!_responses.TryGetValue(taskId, out response))
            {
                if (!_waiters.TryGetValue(taskId, out var tcs))
                    _waiters[taskId] = tcs = new TaskCompletionSource<JsonObject>(TaskCreationOptions.RunContinuationsAsynchronously);
                wait = tcs.Task;
            }
        }
        if (response == null && wait != null && seconds > 0)
        {
            try { response = await wait.WaitAsync(TimeSpan.FromSeconds(seconds), ctx.RequestAborted); }
            catch (TimeoutException) { }
            catch (OperationCanceledException) { return; }
        }
        var answer = new JsonObject
        {
            ["status"] = response != null ? "completed" : "pending",
            ["task_id"] = taskId,
            ["session_id"] = sessionId ?? (string?)response?["session_id"]
        };
        if (response != null) answer["response"] = response.DeepClone();
        await Http.Json(ctx, response != null ? 200 : 202, answer);
    }

    private JsonObject ListSessions()
    {
        var list = new JsonArray();
        lock (_gate)
            foreach (var s in _sessions.Values.OrderByDescending(s => s.Order)) list.Add(SessionJson(s));
        return new JsonObject { ["sessions"] = list };
    }

    private static JsonObject SessionJson(Session s) => new()
    {
        ["session_id"] = s.Id,
        ["active"] = s.Active,
        ["registered_at"] = FirestoreValues.FormatTime(s.RegisteredAt),
        ["last_seen"] = FirestoreValues.FormatTime(s.LastSeen),
        ["last_poll"] = s.LastPoll == null ? null : FirestoreValues.FormatTime(s.LastPoll.Value),
        ["queued"] = s.Queue.Count,
        ["metadata"] = s.Metadata.DeepClone()
    };
}
