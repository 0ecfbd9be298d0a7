// Part of the quanoZa chat backend REPLACEMENT (stands in for https://chatbackend.example, which can't be had;
// not the real backend). The hub "chatHub" as the app's ChatServices calls it, and the chat state behind it:
// universities, users, tokens, private chats, group threads, group units, messages, unread counts, push devices.
// The seed (seed.json) is read at start; everything else is kept in memory. Wire names are the app's DTO names.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace QuanozaBackend;

/// <summary>
/// Holds the chat state in memory, filled from the seed, and answers the hub calls that
/// SignalRServer hands to Invoke, each under the lock L that the REST routes take too. Before most
/// methods work, a connection must be bound to a user, by Login with the password or by
/// ConnectMobile with the token; otherwise Me throws "Not signed in". All messages share one
/// running id. Each is stored under its chat's key: the thread id for a group, or the two user ids
/// in ordinal order joined by an underscore for a private chat. Sending stores the message, raises
/// the unread count of every recipient but the sender, and sends onMessage to every open connection
/// of each party, the sender's own too.
/// </summary>
public sealed class DomainRec { public int DomainID { get; set; } public string DomainTitle { get; set; } public bool IsPublic { get; set; } }

public sealed class UserRec
{
    public string Id { get; set; }
    public string Login { get; set; }
    public string Password { get; set; }
    public string Name { get; set; }
    public string Email { get; set; }
    public int DomainId { get; set; }
    public bool IsBot { get; set; }
    /// <summary>The sign-in token: derived from the id and the password, so it changes with the password and
    /// outlives a restart of this server (the app keeps it and signs in with it on every connect).</summary>
    public string Token => Password == null ? null : Convert.ToHexString(HMACSHA256.HashData(
        "quanoZa backend replacement"u8, Encoding.UTF8.GetBytes(Id + "\n" + Password))).ToLowerInvariant()[..40];
    public readonly HashSet<string> Privates = new();            // ids of users with a private chat
    public readonly Dictionary<string, int> Unread = new();      // chat id (as this user sees it) -> count
    public readonly HashSet<string> Devices = new();             // push device ids
}

public sealed class ThreadRec
{
    public string Id { get; set; }
    public string Title { get; set; }
    public bool IsBroadcast { get; set; }
    public string Paired { get; set; }
    public HashSet<string> Members { get; set; } = new();
}

public sealed class UnitRec { public string Id { get; set; } public string Title { get; set; } public int DomainId { get; set; } public List<string> Members { get; set; } = new(); }

public sealed record Msg(int Id, string From, string FromName, string To, bool IsGroup, string Text, DateTime Time);

public sealed class Seed
{
    public List<DomainRec> Domains { get; set; } = new();
    public List<UserRec> Users { get; set; } = new();
    public List<UnitRec> Units { get; set; } = new();
    public List<ThreadRec> Threads { get; set; } = new();
    public List<SeedMsg> Messages { get; set; } = new();
}

public sealed class SeedMsg { public string From { get; set; } public string To { get; set; } public string Text { get; set; } public DateTime Time { get; set; } }

public sealed class Hub
{
    public readonly object L = new();
    public readonly List<DomainRec> Domains;
    public readonly Dictionary<string, UserRec> Users = new(StringComparer.OrdinalIgnoreCase);
    public readonly Dictionary<string, ThreadRec> Threads = new(StringComparer.OrdinalIgnoreCase);
    public readonly List<UnitRec> Units;
    readonly Dictionary<string, List<Msg>> _msgs = new();
    int _lastMsgId;
    readonly SignalRServer _sr;

    public Hub(Seed seed, SignalRServer sr)
    {
        _sr = sr;
        Domains = seed.Domains;
        Units = seed.Units;
        foreach (var u in seed.Users) Users[u.Id] = u;
        foreach (var t in seed.Threads) Threads[t.Id] = t;
        foreach (var m in seed.Messages)
        {
            var from = Users[m.From];
            if (Threads.TryGetValue(m.To, out var t)) Store(from, t.Id, true, m.Text, m.Time);
            else { Link(from, Users[m.To]); Store(from, m.To, false, m.Text, m.Time); Bump(Users[m.To], from.Id); }
        }
        sr.Dispatch = Invoke;
        sr.Disconnected = OnDisconnected;
    }

    // ---- helpers shared with the REST side ----

    public static JsonElement? Prop(JsonElement e, string name)
    {
        if (e.ValueKind != JsonValueKind.Object) return null;
        foreach (var p in e.EnumerateObject())
            if (string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)) return p.Value;
        return null;
    }

    public static string Str(JsonElement? e) => e switch
    {
        null => null,
        { ValueKind: JsonValueKind.String } s => s.GetString(),
        { ValueKind: JsonValueKind.Null or JsonValueKind.Undefined } => null,
        var o => o.Value.GetRawText(),
    };

    public static int Int(JsonElement? e) =>
        e is { ValueKind: JsonValueKind.Number } n ? n.GetInt32() : int.TryParse(Str(e), out var i) ? i : 0;

    public static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(20)).ToLowerInvariant();

    public UserRec FindUser(string login, int domainId) => string.IsNullOrWhiteSpace(login) ? null :
        Users.Values.FirstOrDefault(u => u.DomainId == domainId &&
            (string.Equals(u.Login, login.Trim(), StringComparison.OrdinalIgnoreCase) ||
             string.Equals(u.Email, login.Trim(), StringComparison.OrdinalIgnoreCase)));

    public DomainRec Domain(int id) => Domains.FirstOrDefault(d => d.DomainID == id);

    static string PKey(string a, string b) => string.CompareOrdinal(a, b) < 0 ? $"{a}_{b}" : $"{b}_{a}";

    /// <summary>The storage container of a chat: the thread's id, or the two user ids in either order.</summary>
    public string Container(string container, string id1, string id2)
    {
        if (!string.IsNullOrEmpty(container)) return Threads.ContainsKey(container) ? container.ToLowerInvariant() : null;
        if (string.IsNullOrEmpty(id1) || string.IsNullOrEmpty(id2) || !Users.ContainsKey(id1) || !Users.ContainsKey(id2)) return null;
        return PKey(id1.ToLowerInvariant(), id2.ToLowerInvariant());
    }

    List<Msg> MsgsOf(string key) => _msgs.TryGetValue(key, out var l) ? l : _msgs[key] = new List<Msg>();

    string KeyOf(UserRec viewer, string chatId) =>
        Threads.TryGetValue(chatId, out var t) ? t.Id : PKey(viewer.Id, Users[chatId].Id);

    Msg Store(UserRec from, string to, bool group, string text, DateTime time)
    {
        var m = new Msg(++_lastMsgId, from.Id, from.Name, to, group, text, DateTime.SpecifyKind(time, DateTimeKind.Utc));
        MsgsOf(group ? to : PKey(from.Id, to)).Add(m);
        return m;
    }

    static void Link(UserRec a, UserRec b) { a.Privates.Add(b.Id); b.Privates.Add(a.Id); }

    static void Bump(UserRec u, string chatId) => u.Unread[chatId] = u.Unread.GetValueOrDefault(chatId) + 1;

    IEnumerable<SrConnection> ConnsOf(string userId) => _sr.Connections.Where(c => c.UserId == userId);

    bool Online(UserRec u) => ConnsOf(u.Id).Any();

    int LastId(string key) => _msgs.TryGetValue(key, out var l) && l.Count > 0 ? l[^1].Id : 0;

    // ---- the app's DTOs, by their wire names ----

    object PrivateView(UserRec viewer, UserRec o) => new
    {
        id = o.Id, userId = o.Id, userLogin = o.Login, userName = o.Name, title = o.Name,
        isGroup = false, isOnline = Online(o), isBroadcast = false, isBot = o.IsBot,
        lastMessageID = LastId(PKey(viewer.Id, o.Id)), pendingMsg = viewer.Unread.GetValueOrDefault(o.Id),
        contactKind = o.IsBot ? 11 : 10,
    };

    object ThreadView(UserRec viewer, ThreadRec t) => new
    {
        id = t.Id, threadId = t.Id, title = t.Title, isGroup = true, isOnline = false,
        isBroadcast = t.IsBroadcast, isBot = false, lastMessageID = LastId(t.Id),
        pendingMsg = viewer.Unread.GetValueOrDefault(t.Id), contactKind = t.IsBroadcast ? 21 : 20,
    };

    static object UnitView(UnitRec g) => new
    {
        userId = g.Id, userName = g.Title, title = g.Title, isGroup = true, isOnline = false,
        isBroadcast = false, isBot = false, lastMessageID = 0, pendingMsg = 0, contactKind = 30,
    };

    static object MsgView(Msg m, string viewerId) => new
    {
        msgId = m.Id, message = m.Text ?? "", timeUTC = m.Time,
        threadId = m.IsGroup || m.From == viewerId ? m.To : m.From,
        fromUserId = m.From, fromUserName = m.FromName, selfMsg = m.From == viewerId, isGroupThread = m.IsGroup,
    };

    /// <summary>The user's chats: private chats, then the group threads the user is in.</summary>
    IEnumerable<(string Id, object View, string Key, string Title, bool Group, bool Broadcast, bool Bot)> ChatsOf(UserRec u) =>
        u.Privates.Select(id => Users[id]).Select(o => (o.Id, PrivateView(u, o), PKey(u.Id, o.Id), o.Name, false, false, o.IsBot))
        .Concat(Threads.Values.Where(t => t.Members.Contains(u.Id))
            .Select(t => (t.Id, ThreadView(u, t), t.Id, t.Title, true, t.IsBroadcast, false)));

    // ---- the hub ----

    JsonElement? Invoke(SrConnection c, string method, JsonElement[] a)
    {
        string S(int i) => i < a.Length ? Str(a[i]) : null;
        int I(int i) => i < a.Length ? Int(a[i]) : 0;
        lock (L)
        {
            object r = method.ToLowerInvariant() switch
            {
                "login" => Login(c, S(0), S(1), I(2)),
                "connectmobile" => ConnectMobile(c, a.ElementAtOrDefault(0)),
                "sendprivatemessage" => SendPrivateMessage(c, S(0), S(1)),
                "messagedelivered" => MessageDelivered(c, S(0)),
                "getthreadhistory" => GetThreadHistory(c, S(0), I(1), I(2)),
                "searchcontact" => SearchContact(c, S(0), S(1)),
                "creategroupchat" => CreateGroupChat(c, S(0)),
                "addusertogroupthread" => AddUserToGroupThread(c, S(0), S(1)),
                "getusersingroupthread" => GetUsersInGroupThread(c, S(0)),
                "getgroupunitmembers" => GetGroupUnitMembers(c, S(0), S(1)),
                "removeuserfromgroupthread" => LeaveGroup(c, S(0)),
                "getcontactinfo" => GetContactInfo(c, S(0)),
                "findassignedthread" => FindAssignedThread(c, S(0)),
                "getnewmessages" => GetNewMessages(a.ElementAtOrDefault(0), a.ElementAtOrDefault(1)),
                "registerdevice4push" => RegisterDevice(c, S(0)),
                "deletedevice4push" => DeleteDevice(c, S(0)),
                _ => throw new HubException($"'{method}' method could not be resolved."),
            };
            return r == null ? null : JsonSerializer.SerializeToElement(r, SignalRServer.Json);
        }
    }

    UserRec Me(SrConnection c) =>
        c.UserId != null && Users.TryGetValue(c.UserId, out var u) ? u : throw new HubException("Not signed in");

    ThreadRec Member(SrConnection c, string threadId) =>
        threadId != null && Threads.TryGetValue(threadId, out var t) && t.Members.Contains(Me(c).Id)
            ? t : throw new HubException("Not a member of this group chat");

    void Bind(SrConnection c, UserRec u)
    {
        c.UserId = u.Id;
        if (c.PendingDevice != null) { AddDevice(u, c.PendingDevice); c.PendingDevice = null; }
    }

    object Login(SrConnection c, string login, string password, int domainId)
    {
        var u = FindUser(login, domainId);
        if (u == null || u.IsBot || u.Password == null || u.Password != password)
        {
            Console.WriteLine($"[hub] login refused for '{login}' in domain {domainId}");
            return new { State = 1 };
        }
        Bind(c, u);
        Console.WriteLine($"[hub] {u.Login} logged in");
        return new { State = 0, Guid = u.Id, Id = u.Id, Name = u.Name, Token = u.Token, Domain = u.DomainId, Email = u.Email };
    }

    UserRec Authenticate(JsonElement? dto)
    {
        var u = dto is { } d ? FindUser(Str(Prop(d, "Login")), Int(Prop(d, "DomainId"))) : null;
        string token = dto is { } e ? Str(Prop(e, "PswdToken")) : null;
        return u != null && u.Token != null && u.Token == token ? u : null;
    }

    object ConnectMobile(SrConnection c, JsonElement? dto)
    {
        var u = Authenticate(dto);
        if (u == null)
        {
            SignalRServer.Call(c, "onError", "AuthenticationError", "Invalid token");
            return null;
        }
        Bind(c, u);
        var chats = ChatsOf(u).ToList();
        string hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            string.Join(",", chats.Select(x => x.Id + ":" + LastId(x.Key)))))).Substring(0, 16);
        SignalRServer.Call(c, "onConnectedMobile", new { HashTag = hash, Contacts = chats.Select(x => x.View).ToList() });
        foreach (var o in u.Privates.Select(id => Users[id]))
            foreach (var oc in ConnsOf(o.Id))
                SignalRServer.Call(oc, "onNewUserConnected", PrivateView(o, u));
        Console.WriteLine($"[hub] {u.Login} connected ({chats.Count} chats)");
        return null;
    }

    object SendPrivateMessage(SrConnection c, string recepient, string text)
    {
        var me = Me(c);
        if (string.IsNullOrWhiteSpace(text)) throw new HubException("Empty message");
        if (recepient != null && Threads.TryGetValue(recepient, out var t))
        {
            Member(c, t.Id);
            var m = Store(me, t.Id, true, text, DateTime.UtcNow);
            foreach (var uid in t.Members)
            {
                if (uid != me.Id) Bump(Users[uid], t.Id);
                Deliver(Users[uid], m);
            }
            return null;
        }
        if (recepient == null || !Users.TryGetValue(recepient, out var to)) throw new HubException("Unknown recipient");
        if (to.Id == me.Id) throw new HubException("Cannot write to yourself");
        if (me.Privates.Add(to.Id))
        {
            to.Privates.Add(me.Id);
            foreach (var oc in ConnsOf(to.Id)) SignalRServer.Call(oc, "onNewThreadStarted", PrivateView(to, me));
            foreach (var mc in ConnsOf(me.Id).Where(x => x != c)) SignalRServer.Call(mc, "onNewThreadStarted", PrivateView(me, to));
        }
        var msg = Store(me, to.Id, false, text, DateTime.UtcNow);
        Bump(to, me.Id);
        Deliver(to, msg);
        Deliver(me, msg);
        return null;
    }

    // Every connection of the user gets it, the sender's own too: that echo gives the sender's copy its number.
    void Deliver(UserRec u, Msg m)
    {
        var conns = ConnsOf(u.Id).ToList();
        foreach (var uc in conns) SignalRServer.Call(uc, "onMessage", MsgView(m, u.Id));
        // With no connection open, each device of the recipient gets only a console line here, and
        // no push is sent to it.
        if (conns.Count == 0 && u.Id != m.From)
            foreach (var d in u.Devices) Console.WriteLine($"[push] to device {d} of {u.Login}: event=newmsg");
    }

    object MessageDelivered(SrConnection c, string chatId)
    {
        Me(c).Unread.Remove(chatId ?? "");
        return null;
    }

    object LeaveGroup(SrConnection c, string threadId)
    {
        var t = Member(c, threadId);
        t.Members.Remove(Me(c).Id);
        Me(c).Unread.Remove(t.Id);
        return null;
    }

    object GetThreadHistory(SrConnection c, string id, int before, int after)
    {
        var me = Me(c);
        IEnumerable<Msg> list = id == null ? [] :
            Threads.TryGetValue(id, out var t) ? (t.Members.Contains(me.Id) ? MsgsOf(t.Id) : []) :
            Users.ContainsKey(id) ? MsgsOf(KeyOf(me, id)) : [];
        var sel = before > 0 ? list.Where(m => m.Id < before).TakeLast(12)
            : after > 0 ? list.Where(m => m.Id > after) : list.TakeLast(12);
        SignalRServer.Call(c, "onGetHistory", sel.Select(m => MsgView(m, me.Id)).ToList());
        return null;
    }

    object SearchContact(SrConnection c, string query, string group)
    {
        var me = Me(c);
        string q = (query ?? "").Trim();
        bool Match(string s) => s != null && s.Contains(q, StringComparison.OrdinalIgnoreCase);
        var members = group != null && Threads.TryGetValue(group, out var t) ? t.Members : new HashSet<string>();
        var users = Users.Values
            .Where(u => u.DomainId == me.DomainId && !u.IsBot && u.Id != me.Id && !members.Contains(u.Id) && (Match(u.Name) || Match(u.Login)))
            .Select(u => PrivateView(me, u))
            .Concat(Units.Where(g => g.DomainId == me.DomainId && Match(g.Title)).Select(UnitView)).ToList();
        SignalRServer.Call(c, "onSearchResult", new { query, context = "", thread = group, users });
        return null;
    }

    object CreateGroupChat(SrConnection c, string name)
    {
        var me = Me(c);
        if (string.IsNullOrWhiteSpace(name)) throw new HubException("A group chat needs a name");
        var t = new ThreadRec { Id = Guid.NewGuid().ToString(), Title = name.Trim(), Members = { me.Id } };
        Threads[t.Id] = t;
        SignalRServer.Call(c, "onNewThreadCreated", t.Id, t.Title);
        return null;
    }

    object AddUserToGroupThread(SrConnection c, string threadId, string userId)
    {
        var t = Member(c, threadId);
        if (userId == null || !Users.TryGetValue(userId, out var u)) throw new HubException("Unknown user");
        if (t.Members.Add(u.Id))
            foreach (var uc in ConnsOf(u.Id)) SignalRServer.Call(uc, "onNewThreadStarted", ThreadView(u, t));
        return null;
    }

    object GetUsersInGroupThread(SrConnection c, string threadId)
    {
        var me = Me(c);
        if (threadId == null || !Threads.TryGetValue(threadId, out var t)) throw new HubException("Unknown group chat");
        return t.Members.Select(id => PrivateView(me, Users[id])).ToList();
    }

    object GetGroupUnitMembers(SrConnection c, string groupId, string context)
    {
        var me = Me(c);
        var g = Units.FirstOrDefault(x => string.Equals(x.Id, groupId, StringComparison.OrdinalIgnoreCase))
            ?? throw new HubException("Unknown group unit");
        return new { context = context ?? "", users = g.Members.Select(id => PrivateView(me, Users[id])).ToList() };
    }

    object GetContactInfo(SrConnection c, string id)
    {
        Me(c);
        if (id == null || !Users.TryGetValue(id, out var u)) return null;
        var d = Domain(u.DomainId);
        return new { userId = u.Id, userLogin = u.Login, userName = u.Name, chatDomain = d };
    }

    object FindAssignedThread(SrConnection c, string id)
    {
        var me = Me(c);
        if (id == null || !Threads.TryGetValue(id, out var t) || t.Paired == null || !Threads.TryGetValue(t.Paired, out var p))
            return null;
        p.Members.Add(me.Id);
        return ThreadView(me, p);
    }

    object GetNewMessages(JsonElement? dto, JsonElement? lastState)
    {
        var u = Authenticate(dto) ?? throw new HubException("AuthenticationError: Invalid token");
        var known = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        if (lastState is { ValueKind: JsonValueKind.Array } arr)
            foreach (var s in arr.EnumerateArray())
            {
                string id = Str(Prop(s, "threadId"));
                if (string.IsNullOrEmpty(id)) id = Str(Prop(s, "userId"));
                if (!string.IsNullOrEmpty(id)) known[id] = Int(Prop(s, "lastMessageID"));
            }
        var result = new List<object>();
        foreach (var x in ChatsOf(u).ToList())
        {
            bool listed = known.TryGetValue(x.Id, out int last);
            var msgs = MsgsOf(x.Key).Where(m => m.Id > last).TakeLast(100).Select(m => MsgView(m, u.Id)).ToList();
            if (msgs.Count == 0) continue;
            result.Add(new
            {
                id = x.Id, title = x.Title, pendingMsg = u.Unread.GetValueOrDefault(x.Id), isGroup = x.Group,
                isBroadcast = x.Broadcast, isBot = x.Bot, isNotLocalyCached = !listed, messages = msgs,
            });
        }
        return result;
    }

    void AddDevice(UserRec u, string device)
    {
        foreach (var o in Users.Values) o.Devices.Remove(device);
        u.Devices.Add(device);
        Console.WriteLine($"[push] device {device} registered for {u.Login}");
    }

    object RegisterDevice(SrConnection c, string device)
    {
        if (string.IsNullOrWhiteSpace(device)) throw new HubException("No device token");
        if (c.UserId != null && Users.TryGetValue(c.UserId, out var u)) AddDevice(u, device);
        else c.PendingDevice = device;
        return "ok";
    }

    object DeleteDevice(SrConnection c, string device)
    {
        bool removed = false;
        foreach (var u in Users.Values) removed |= u.Devices.Remove(device ?? "");
        if (device != null && c.PendingDevice == device) { c.PendingDevice = null; removed = true; }
        if (removed) Console.WriteLine($"[push] device {device} removed");
        return removed ? "ok" : "unknown";
    }

    void OnDisconnected(SrConnection c)
    {
        lock (L)
        {
            if (c.UserId == null || !Users.TryGetValue(c.UserId, out var u) || Online(u)) return;
            foreach (var o in u.Privates)
                foreach (var oc in ConnsOf(o)) SignalRServer.Call(oc, "onUserDisconnected", u.Id, u.Name);
            Console.WriteLine($"[hub] {u.Login} is offline");
        }
    }
}
