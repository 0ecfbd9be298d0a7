// Part of the quanoZa chat backend REPLACEMENT (stands in for https://chatbackend.example, which can't be had;
// not the real backend). The server side of the ASP.NET SignalR 2 wire protocol (not ASP.NET Core SignalR) as
// the Microsoft.AspNet.SignalR.Client 2.4.2 package speaks it: negotiate, connect, reconnect, poll, start, send,
// abort, ping; transports serverSentEvents and longPolling (negotiate turns WebSockets down); keep-alives;
// per-connection message cursors so a reconnect or a poll gets what it missed; timeouts end dead connections.
using System.Collections.Concurrent;
using Microsoft.AspNetCore.WebUtilities;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace QuanozaBackend;

/// <summary>An error that is sent to the client as the invocation's "E".</summary>
public sealed class HubException(string message) : Exception(message);

/// <summary>One SignalR connection: its queue of messages to the client and who signed in on it.</summary>
public sealed class SrConnection(string id, string token, string hubName)
{
    public string Id { get; } = id;
    public string Token { get; } = token;
    public string HubName { get; } = hubName;
    public string UserId;          // set by login / connectMobile
    public string PendingDevice;   // a push device registered before anyone signed in here
    public volatile bool Closed;

    readonly object _lock = new();
    readonly List<(long Id, string Json)> _log = new();
    long _lastId;
    TaskCompletionSource _changed = NewTcs();
    CancellationTokenSource _receiver;
    int _receivers;
    DateTime _lastSeen = DateTime.UtcNow;

    static TaskCompletionSource NewTcs() => new(TaskCreationOptions.RunContinuationsAsynchronously);

    public long LastId { get { lock (_lock) return _lastId; } }

    public void Enqueue(string json)
    {
        TaskCompletionSource t;
        lock (_lock)
        {
            if (Closed) return;
            _log.Add((++_lastId, json));
            if (_log.Count > 1000) _log.RemoveRange(0, _log.Count - 1000);
            t = _changed;
            _changed = NewTcs();
        }
        t.TrySetResult();
    }

    /// <summary>The client has everything up to id (its messageId); a cursor from before a restart moves ours on.</summary>
    public void Ack(long id)
    {
        lock (_lock)
        {
            _log.RemoveAll(e => e.Id <= id);
            if (id > _lastId) _lastId = id;
        }
    }

    public (List<string> Items, long Cursor, Task Changed) Take(long after)
    {
        lock (_lock)
        {
            var items = _log.Where(e => e.Id > after).Select(e => e.Json).ToList();
            return (items, items.Count > 0 ? _lastId : after, _changed.Task);
        }
    }

    public CancellationToken BeginReceive(CancellationToken aborted, CancellationToken stopping)
    {
        CancellationTokenSource old;
        var cts = CancellationTokenSource.CreateLinkedTokenSource(aborted, stopping);
        lock (_lock) { old = _receiver; _receiver = cts; _receivers++; _lastSeen = DateTime.UtcNow; }
        try { old?.Cancel(); } catch (ObjectDisposedException) { }
        return cts.Token;
    }

    public void EndReceive() { lock (_lock) { _receivers--; _lastSeen = DateTime.UtcNow; } }

    public void Touch() { lock (_lock) _lastSeen = DateTime.UtcNow; }

    public bool IdleSince(DateTime limit) { lock (_lock) return _receivers <= 0 && _lastSeen < limit; }

    public void Close()
    {
        CancellationTokenSource r;
        TaskCompletionSource t;
        lock (_lock) { Closed = true; r = _receiver; t = _changed; }
        try { r?.Cancel(); } catch (ObjectDisposedException) { }
        t.TrySetResult();
    }
}

public sealed class SignalRServer
{
    public static readonly JsonSerializerOptions Json = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        PropertyNameCaseInsensitive = true,
    };

    public const string HubName = "chatHub";
    static readonly TimeSpan KeepAlive = TimeSpan.FromSeconds(7);      // negotiate says KeepAliveTimeout 20
    static readonly TimeSpan DisconnectTimeout = TimeSpan.FromSeconds(30);
    static readonly TimeSpan PollHold = TimeSpan.FromSeconds(60);

    readonly ConcurrentDictionary<string, SrConnection> _conns = new();
    CancellationToken _stopping;

    /// <summary>Runs a hub method; returns its result already serialized (or null for none).</summary>
    public Func<SrConnection, string, JsonElement[], JsonElement?> Dispatch;
    public Action<SrConnection> Disconnected;

    public IEnumerable<SrConnection> Connections => _conns.Values.Where(c => !c.Closed);

    /// <summary>Calls a client-side method: {"H":hub,"M":method,"A":[...]}, delivered in order.</summary>
    public static void Call(SrConnection c, string method, params object[] args) =>
        c.Enqueue(JsonSerializer.Serialize(new { H = c.HubName, M = method, A = args }, Json));

    public void Map(WebApplication app)
    {
        // Only the connection actions are served; the real server also answers /signalr/hubs with
        // a JavaScript proxy, which here gets the missing-token 400.
        app.Map("/signalr/{action}", (HttpContext ctx, string action) => Handle(ctx, action.ToLowerInvariant()));
        _stopping = app.Lifetime.ApplicationStopping;   // end open streams and polls at once on shutdown
        _ = Task.Run(SweepAsync);
    }

    async Task Handle(HttpContext ctx, string action)
    {
        var q = ctx.Request.Query;
        string transport = q["transport"];
        switch (action)
        {
            case "negotiate": await Negotiate(ctx); return;
            case "ping": await WriteJson(ctx, "{\"Response\":\"pong\"}"); return;
        }
        string token = q["connectionToken"].FirstOrDefault() ?? q["connectionId"].FirstOrDefault();
        if (string.IsNullOrEmpty(token)) { await Fail(ctx, 400, "Protocol error: Missing connection token."); return; }
        if (action == "abort")
        {
            if (_conns.TryGetValue(token, out var gone)) Remove(gone, "abort");
            return;
        }
        if (action is not ("connect" or "reconnect" or "poll" or "send" or "start"))
        {
            await Fail(ctx, 400, "Protocol error: Unknown action.");
            return;
        }
        // An unknown token (say, after this server restarted) is taken up again, as SignalR 2 does with its
        // self-contained tokens; the client then reconnects and signs in anew.
        var conn = _conns.GetOrAdd(token, t => new SrConnection(t.Split(':')[0], t, HubOf(q["connectionData"])));
        conn.Touch();
        switch (action)
        {
            case "start": await WriteJson(ctx, "{\"Response\":\"started\"}"); return;
            case "send": await Send(ctx, conn); return;
        }
        if (transport == "serverSentEvents") await ServerSentEvents(ctx, conn, action);
        else if (transport == "longPolling") await LongPolling(ctx, conn, action);
        else await Fail(ctx, 400, "Protocol error: Unknown transport.");
    }

    async Task Negotiate(HttpContext ctx)
    {
        string data = ctx.Request.Query["connectionData"];
        foreach (var name in HubNames(data))
            if (!string.Equals(name, HubName, StringComparison.OrdinalIgnoreCase))
            {
                await Fail(ctx, 500, $"'{name}' Hub could not be resolved.");
                return;
            }
        string id = Guid.NewGuid().ToString();
        // The token is the id and a random hex part in plain text; the real server hands out the
        // connection id and user name protected by its data protector.
        var conn = new SrConnection(id, id + ":" + Guid.NewGuid().ToString("N"), HubOf(data));
        _conns[conn.Token] = conn;
        string protocol = ctx.Request.Query["clientProtocol"].FirstOrDefault() ?? "2.1";
        await WriteJson(ctx, JsonSerializer.Serialize(new
        {
            Url = "/signalr",
            ConnectionToken = conn.Token,
            ConnectionId = conn.Id,
            KeepAliveTimeout = 20.0,
            DisconnectTimeout = DisconnectTimeout.TotalSeconds,
            ConnectionTimeout = 110.0,
            TryWebSockets = false,
            ProtocolVersion = protocol,
            TransportConnectTimeout = 5.0,
            LongPollDelay = 0.0,
        }, Json));
    }

    static IEnumerable<string> HubNames(string connectionData)
    {
        if (string.IsNullOrEmpty(connectionData)) yield break;
        using var doc = JsonDocument.Parse(connectionData);
        foreach (var hub in doc.RootElement.EnumerateArray())
            yield return Hub.Prop(hub, "Name")?.GetString();
    }

    static string HubOf(string connectionData)
    {
        try { return HubNames(connectionData).FirstOrDefault() ?? HubName; }
        catch (JsonException) { return HubName; }
    }

    /// <summary>
    /// C is one plain message number here, where the real server's cursor packs an id for each
    /// message stream into one string.
    /// </summary>
    static string Persistent(long cursor, IEnumerable<string> items, bool init = false) =>
        $"{{\"C\":\"{cursor}\"{(init ? ",\"S\":1" : "")},\"M\":[{string.Join(",", items)}]}}";

    static long? MessageId(HttpContext ctx) =>
        long.TryParse(ctx.Request.Query["messageId"], out var m) ? m : null;

    async Task ServerSentEvents(HttpContext ctx, SrConnection conn, string action)
    {
        long? messageId = MessageId(ctx);
        if (messageId.HasValue) conn.Ack(messageId.Value);
        var res = ctx.Response;
        res.ContentType = "text/event-stream";
        res.Headers.CacheControl = "no-cache";
        var ct = conn.BeginReceive(ctx.RequestAborted, _stopping);
        async Task Write(string s) { await res.WriteAsync(s, ct); await res.Body.FlushAsync(ct); }
        try
        {
            await Write("data: initialized\n\n");
            long cursor = action == "connect" ? conn.LastId : messageId ?? conn.LastId;
            if (action == "connect") await Write("data: " + Persistent(cursor, [], init: true) + "\n\n");
            while (!ct.IsCancellationRequested)
            {
                var (items, last, changed) = conn.Take(cursor);
                if (items.Count > 0)
                {
                    await Write("data: " + Persistent(last, items) + "\n\n");
                    cursor = last;
                    continue;
                }
                var delay = Task.Delay(KeepAlive, ct);
                if (await Task.WhenAny(changed, delay) == delay && !ct.IsCancellationRequested)
                    await Write("data: {}\n\n");
            }
        }
        catch (Exception e) when (e is OperationCanceledException or IOException or ObjectDisposedException) { }
        finally { conn.EndReceive(); }
    }

    async Task LongPolling(HttpContext ctx, SrConnection conn, string action)
    {
        if (action == "connect")
        {
            await WriteJson(ctx, Persistent(conn.LastId, [], init: true));
            return;
        }
        long cursor = MessageId(ctx) ?? conn.LastId;
        conn.Ack(cursor);
        var ct = conn.BeginReceive(ctx.RequestAborted, _stopping);
        string body = null;
        try
        {
            var deadline = DateTime.UtcNow + (action == "poll" ? PollHold : TimeSpan.Zero);
            while (true)
            {
                var (items, last, changed) = conn.Take(cursor);
                if (items.Count > 0) { body = Persistent(last, items); break; }
                var left = deadline - DateTime.UtcNow;
                if (left <= TimeSpan.Zero || ct.IsCancellationRequested || conn.Closed) break;
                await Task.WhenAny(changed, Task.Delay(left, ct));
            }
            body ??= conn.Closed ? $"{{\"C\":\"{cursor}\",\"D\":1,\"M\":[]}}" : Persistent(cursor, []);
            if (!ctx.RequestAborted.IsCancellationRequested) await WriteJson(ctx, body);
        }
        catch (Exception e) when (e is OperationCanceledException or IOException or ObjectDisposedException) { }
        finally { conn.EndReceive(); }
    }

    async Task Send(HttpContext ctx, SrConnection conn)
    {
        // The client posts "data=<url-encoded JSON>", with or without a form content type.
        string body = await new StreamReader(ctx.Request.Body, Encoding.UTF8).ReadToEndAsync();
        string data = QueryHelpers.ParseQuery(body).TryGetValue("data", out var d) ? d.ToString() : ctx.Request.Query["data"];
        if (string.IsNullOrEmpty(data)) { await Fail(ctx, 400, "Protocol error: No data."); return; }
        JsonElement msg;
        try { msg = JsonDocument.Parse(data).RootElement; }
        catch (JsonException) { await Fail(ctx, 400, "Protocol error: Bad data."); return; }

        var idEl = Hub.Prop(msg, "I");
        string id = idEl is { ValueKind: JsonValueKind.String } ? idEl.Value.GetString() : idEl?.GetRawText() ?? "0";
        string hub = Hub.Prop(msg, "H")?.GetString() ?? "";
        string method = Hub.Prop(msg, "M")?.GetString() ?? "";
        var args = Hub.Prop(msg, "A") is { ValueKind: JsonValueKind.Array } a ? a.EnumerateArray().ToArray() : [];
        var result = new Dictionary<string, object> { ["I"] = id };
        try
        {
            if (!string.Equals(hub, HubName, StringComparison.OrdinalIgnoreCase))
                throw new HubException($"'{hub}' Hub could not be resolved.");
            var r = Dispatch(conn, method, args);
            if (r.HasValue) result["R"] = r.Value;
        }
        catch (HubException e) { result["E"] = e.Message; result["H"] = true; }
        catch (Exception e)
        {
            Console.Error.WriteLine($"[hub] {method} failed: {e}");
            // The exception's message is always added here; the real server adds it only when
            // detailed errors are enabled, and otherwise the text ends after the method name.
            result["E"] = $"There was an error invoking Hub method '{hub}.{method}'. {e.Message}";
        }
        await WriteJson(ctx, JsonSerializer.Serialize(result, Json));
    }

    void Remove(SrConnection conn, string why)
    {
        if (!_conns.TryRemove(conn.Token, out _)) return;
        conn.Close();
        Console.WriteLine($"[signalr] connection {conn.Id} ended ({why})");
        try { Disconnected?.Invoke(conn); }
        catch (Exception e) { Console.Error.WriteLine($"[signalr] on disconnect: {e}"); }
    }

    async Task SweepAsync()
    {
        while (true)
        {
            await Task.Delay(TimeSpan.FromSeconds(5));
            var limit = DateTime.UtcNow - DisconnectTimeout;
            foreach (var c in _conns.Values)
                if (c.IdleSince(limit)) Remove(c, "timeout");
        }
    }

    static Task WriteJson(HttpContext ctx, string json)
    {
        ctx.Response.ContentType = "application/json; charset=UTF-8";
        return ctx.Response.WriteAsync(json, Encoding.UTF8);
    }

    static Task Fail(HttpContext ctx, int status, string text)
    {
        Console.Error.WriteLine($"[signalr] {status} {ctx.Request.Method} {ctx.Request.Path}{ctx.Request.QueryString} {ctx.Request.ContentType}: {text}");
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = "text/plain; charset=UTF-8";
        return ctx.Response.WriteAsync(text);
    }
}
