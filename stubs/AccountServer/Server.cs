// Stand-in for the game's account server: accounts, friends, presence, invites and gifts kept in memory.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace AccountServer
{
    /// <summary>
    /// Answers what the game's AccountService and UpdateCheck send, on 127.0.0.1, from the accounts, friend
    /// requests, presence, invites and gifts that the requests themselves make. Requests are served one at a time.
    /// </summary>
    public sealed class Server : IDisposable
    {
        /// <summary>The version GET /version answers; null answers the game's own Application.version.</summary>
        public string Latest;
        /// <summary>The account name that is admin, and the one that is banned.</summary>
        public string Admin, Ban;
        /// <summary>The install ids that have pinged: the installs since release.</summary>
        public readonly ConcurrentDictionary<string, bool> Installs = new ConcurrentDictionary<string, bool>();

        sealed class Account
        {
            public string Name, Password, Status = "", JoinCode = "";
            public bool Joinable;
            public DateTime Seen;
            public readonly HashSet<Account> Friends = new HashSet<Account>();
        }

        sealed class Invite { public int Id; public Account From, To; public string JoinCode; public DateTime Until; }
        sealed class Gift { public int Id; public Account From, To; public int Amount; }

        readonly HttpListener listener = new HttpListener();
        readonly Dictionary<string, Account> accounts = new Dictionary<string, Account>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, Account> tokens = new Dictionary<string, Account>();
        readonly List<(Account from, Account to)> requests = new List<(Account, Account)>();
        readonly List<Invite> invites = new List<Invite>();
        readonly List<Gift> gifts = new List<Gift>();
        int nextId = 1;

        /// <summary>The address the game's -api-url takes.</summary>
        public string Url { get; private set; }

        /// <summary>Listens on 127.0.0.1 at the port and answers on a background thread.</summary>
        public Server Start(int port)
        {
            Url = "http://127.0.0.1:" + port;
            listener.Prefixes.Add(Url + "/");
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
            return this;
        }

        public void Dispose() => listener.Close();

        void Serve()
        {
            while (listener.IsListening)
            {
                try { Reply(listener.GetContext()); }
                catch (Exception) when (!listener.IsListening) { return; }
                // The caller went away, or the listener answered the request itself (such as a POST with no length).
                catch (Exception e) when (e is HttpListenerException || e is ObjectDisposedException) { }
            }
        }

        void Reply(HttpListenerContext ctx)
        {
            var req = ctx.Request;
            string text = new StreamReader(req.InputStream).ReadToEnd();
            string auth = req.Headers["Authorization"] ?? "";
            (int code, object reply) answer;
            try
            {
                using var body = JsonDocument.Parse(text.Trim().Length > 0 ? text : "{}");
                answer = Answer(req.HttpMethod + " " + req.Url.AbsolutePath, auth.StartsWith("Bearer ") ? auth.Substring(7) : "", body.RootElement);
            }
            catch (JsonException) { answer = Fail(400, "That request isn't JSON."); }
            var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(answer.reply));
            ctx.Response.StatusCode = answer.code;
            ctx.Response.ContentType = "application/json";
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }

        static (int, object) Ok(object reply) => (200, reply);
        static (int, object) Fail(int code, string error) => (code, new { error });

        static JsonElement Field(JsonElement body, string name) =>
            body.ValueKind == JsonValueKind.Object && body.TryGetProperty(name, out var v) ? v : default;
        static string Str(JsonElement body, string name) =>
            Field(body, name).ValueKind == JsonValueKind.String ? Field(body, name).GetString() : "";
        static int Int(JsonElement body, string name) =>
            Field(body, name).ValueKind == JsonValueKind.Number && Field(body, name).TryGetInt32(out int n) ? n : 0;

        static bool Is(Account a, string name) => string.Equals(a.Name, name, StringComparison.OrdinalIgnoreCase);
        static bool Online(Account a) => DateTime.UtcNow - a.Seen < TimeSpan.FromSeconds(30);

        (int, object) SignIn(Account a)
        {
            string token = Guid.NewGuid().ToString("N");
            tokens[token] = a;
            return Ok(new { username = a.Name, token, admin = Is(a, Admin) });
        }

        (int, object) Answer(string call, string token, JsonElement body)
        {
            var now = DateTime.UtcNow;
            string name = Str(body, "username").Trim();
            accounts.TryGetValue(name, out var named);
            switch (call)
            {
                case "GET /version": return Ok(new { latest = Latest ?? UnityEngine.Application.version });
                case "POST /ping":
                    Installs[Str(body, "install")] = true;
                    return Ok(new { });
                case "POST /register":
                    if (name.Length < 3 || name.Length > 16 || !name.All(c => char.IsLetterOrDigit(c) || c == '_'))
                        return Fail(400, "Usernames are 3-16 letters, numbers or underscores.");
                    if (Str(body, "password").Length < 6) return Fail(400, "Passwords need 6 or more characters.");
                    if (named != null) return Fail(409, "That username is taken.");
                    return SignIn(accounts[name] = new Account { Name = name, Password = Str(body, "password") });
                case "POST /login":
                    if (named == null || named.Password != Str(body, "password")) return Fail(401, "Wrong username or password.");
                    return SignIn(named);
            }

            if (!tokens.TryGetValue(token, out var me)) return Fail(401, "You're not signed in.");
            if (Is(me, Ban)) return Fail(403, "This account is banned.");
            invites.RemoveAll(i => i.Until <= now);
            switch (call)
            {
                case "POST /presence":
                    me.Status = Str(body, "status");
                    me.JoinCode = Str(body, "joinCode");
                    me.Joinable = Field(body, "joinable").ValueKind == JsonValueKind.True;
                    me.Seen = now;
                    return Ok(new
                    {
                        invites = invites.Where(i => i.To == me).Select(i => new { id = i.Id, from = i.From.Name, joinCode = i.JoinCode, secondsLeft = (int)Math.Ceiling((i.Until - now).TotalSeconds) }),
                        requests = requests.Count(r => r.to == me),
                        friendsOnline = me.Friends.Count(Online),
                        admin = Is(me, Admin),
                        gifts = gifts.Where(g => g.To == me).Select(g => new { id = g.Id, from = g.From.Name, amount = g.Amount })
                    });
                case "GET /friends":
                    return Ok(new
                    {
                        friends = me.Friends.Select(f => new { username = f.Name, online = Online(f), status = Online(f) ? f.Status : "", joinCode = Online(f) && f.Joinable ? f.JoinCode : "" }),
                        incoming = requests.Where(r => r.to == me).Select(r => r.from.Name),
                        outgoing = requests.Where(r => r.from == me).Select(r => r.to.Name)
                    });
                case "POST /invites/respond":
                    invites.RemoveAll(i => i.Id == Int(body, "id") && i.To == me);
                    return Ok(new { });
                case "POST /gifts/claim":
                    var gift = gifts.Find(g => g.Id == Int(body, "id") && g.To == me);
                    if (gift == null) return Fail(404, "That gift was already claimed.");
                    gifts.Remove(gift);
                    return Ok(new { id = gift.Id, from = gift.From.Name, amount = gift.Amount });
                case "POST /offline":
                    me.Seen = default;
                    return Ok(new { });
                case "POST /logout":
                    tokens.Remove(token);
                    return Ok(new { });
                case "POST /friends/add": case "POST /friends/accept": case "POST /friends/decline": case "POST /friends/remove":
                case "POST /invite": case "POST /gift":
                    if (named == null) return Fail(404, $"There's no player called {name}.");
                    return Between(call, me, named, body, now);
            }
            return Fail(404, "Not found.");
        }

        /// <summary>The calls by which the signed-in player acts on another account.</summary>
        (int, object) Between(string call, Account me, Account other, JsonElement body, DateTime now)
        {
            switch (call)
            {
                case "POST /friends/add":
                    if (other == me) return Fail(403, "You can't add yourself.");
                    string result = "requested";
                    if (me.Friends.Contains(other)) result = "already_friends";
                    else if (requests.Remove((other, me))) { result = "friends"; me.Friends.Add(other); other.Friends.Add(me); }
                    else if (!requests.Contains((me, other))) requests.Add((me, other));
                    return Ok(new { result, username = other.Name });
                case "POST /friends/accept":
                    if (!requests.Remove((other, me))) return Fail(404, $"{other.Name} hasn't asked to be your friend.");
                    me.Friends.Add(other);
                    other.Friends.Add(me);
                    return Ok(new { });
                case "POST /friends/decline":
                    requests.RemoveAll(r => r == (other, me) || r == (me, other));
                    return Ok(new { });
                case "POST /friends/remove":
                    me.Friends.Remove(other);
                    other.Friends.Remove(me);
                    return Ok(new { });
            }
            if (!me.Friends.Contains(other)) return Fail(400, $"{other.Name} isn't your friend.");
            if (call == "POST /invite")
            {
                invites.Add(new Invite { Id = nextId++, From = me, To = other, JoinCode = me.JoinCode, Until = now.AddMinutes(2) });
                return Ok(new { });
            }
            if (Int(body, "amount") <= 0) return Fail(400, "Pick an amount first.");
            gifts.Add(new Gift { Id = nextId++, From = me, To = other, Amount = Int(body, "amount") });
            return Ok(new { });
        }
    }
}
