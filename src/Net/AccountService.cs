using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using Unity.Netcode;
using AlienGame.Core;

namespace AlienGame.Net
{
    /// <summary>
    /// Talks to the alien network: sign-in, friends, co-op invites and credit gifts.
    ///
    /// The game NEVER does anything important from here: sign-in and friends need internet, and when
    /// that's missing the account panel just says so while the rest of the game runs as normal.
    /// </summary>
    public class AccountService : MonoBehaviour
    {
        public static AccountService Instance { get; private set; }

        // ----- local state the UI reads ----------------------------------------
        public static bool SignedIn => GameManager.Instance && !string.IsNullOrEmpty(GameManager.Instance.Save.accountToken);
        public static string Username => GameManager.Instance ? GameManager.Instance.Save.accountUser : "";
        static string Token => GameManager.Instance ? GameManager.Instance.Save.accountToken : "";
        public static bool IsAdmin => SignedIn && GameManager.Instance.Save.accountAdmin;

        /// <summary>Admins may run the dev cheats. Everyone else gets them switched off — and kept off,
        /// also when the server takes your admin status away.</summary>
        static void SetAdmin(bool admin)
        {
            var s = GameManager.Instance.Save;
            // Compare before assigning. EnforceNoCheats reads IsAdmin from the save, so
            // accountAdmin must hold the new value before it runs.
            bool changed = s.accountAdmin != admin;
            s.accountAdmin = admin;
            // This runs on every non-admin heartbeat, not just on a change, so cheats switched
            // back on locally are turned off again within one beat.
            if (!admin) EnforceNoCheats();
            if (changed)
            {
                GameManager.Instance.SaveGame();
                Changed?.Invoke();
            }
        }

        /// <summary>Switches off any cheat left on when this account isn't an admin — whether that's from a
        /// save, a local edit, or logging out.</summary>
        public static void EnforceNoCheats()
        {
            if (!GameManager.Instance || IsAdmin) return;
            var s = GameManager.Instance.Save.settings;
            if (!(s.devNoPolice || s.devNoFlee || s.devFreezeNPCs || s.devFly || s.devNoclip || s.devUnlockLevels)) return;
            s.devNoPolice = s.devNoFlee = s.devFreezeNPCs = s.devFly = s.devNoclip = s.devUnlockLevels = false;
            GameManager.Instance.SaveGame();
        }

        public static List<FriendInfo> Friends { get; private set; } = new List<FriendInfo>();
        public static List<string> Incoming { get; private set; } = new List<string>();
        public static List<string> Outgoing { get; private set; } = new List<string>();
        public static int PendingRequests { get; private set; }
        public static int FriendsOnline { get; private set; }
        public static bool Reachable { get; private set; } = true;   // could the last call reach the network

        /// <summary>Friend invites that arrived while you were here — the UI shows a pop-up for them.</summary>
        public static event Action<InviteInfo> InviteReceived;
        /// <summary>Money someone sent you arrived while you were here — the UI shows a notice for it.</summary>
        public static event Action<GiftInfo> GiftReceived;
        /// <summary>Anything above changed — friends, requests, account status.</summary>
        public static event Action Changed;

        static public string BaseUrl = "https://game-server.example/api";   // the game's own server, until `-api-url ...` overrides it
        readonly HashSet<int> seenInvites = new HashSet<int>();
        float heartbeatAt;                 // don't poke until then
        /// <summary>
        /// The first anonymous ping goes out 3 seconds after start, then one every 60 seconds while
        /// signed out.
        /// </summary>
        float pingAt = 3f;                 // (non-account players: one anonymous alive ping a minute)
        bool beating;

        // ------------------------------------------------------------------
        public static void Ensure()
        {
            if (Instance) return;
            // Point the whole game at a local server while testing:  Game.exe -api-url http://127.0.0.1:8081
            var args = Environment.GetCommandLineArgs();
            int apiArg = Array.IndexOf(args, "-api-url");
            if (apiArg >= 0 && apiArg + 1 < args.Length) BaseUrl = args[apiArg + 1].TrimEnd('/');
            var go = new GameObject("AccountService");
            DontDestroyOnLoad(go);
            Instance = go.AddComponent<AccountService>();
            EnforceNoCheats();
            // "Last seen in ..." — check in after a menu change rather than waiting for the next timer.
            UnityEngine.SceneManagement.SceneManager.sceneLoaded += (_, __) => Poke();
        }

        public static void Poke()
        {
            // Min only ever brings the next heartbeat forward, never pushes it back. With
            // heartbeatAt 30 and the time at 12, it becomes 12.5.
            if (Instance) Instance.heartbeatAt = Mathf.Min(Instance.heartbeatAt, Time.unscaledTime + 0.5f);
        }

        public const float HeartbeatSeconds = 10f;  // how often the game checks in when online

        void Update()
        {
            // Signed in: check in every 10 seconds. Not signed in: one anonymous alive ping a minute.
            if (!SignedIn && Time.unscaledTime >= pingAt) { pingAt = Time.unscaledTime + 60f; _ = Ping(); }
            if (!SignedIn) return;
            // beating blocks a second heartbeat while one is still awaiting the server. The timer
            // is re-armed before the call starts, so a slow reply doesn't cause bursts.
            if (beating || Time.unscaledTime < heartbeatAt) return;
            heartbeatAt = Time.unscaledTime + HeartbeatSeconds;
            _ = Heartbeat();
        }

        // "Installs since release" — one tiny call with this install's id. No account needed.
        static async Task Ping()
        {
            bool testing = Array.Exists(Environment.GetCommandLineArgs(), a => a == "-api-url");
            if (!GameManager.Instance) return;
            // Editor and batch runs send no ping unless -api-url points them at a test server.
            if ((Application.isEditor || Application.isBatchMode) && !testing) return;
            await Call("POST", "/ping", new PingBody
            {
                install = GameManager.Instance.Save.installId,
                version = Application.version,
                platform = Application.platform.ToString(),
                status = CurrentStatus()
            });
        }

        // ------------------------------------------------------------------ HTTP

        public struct Result
        {
            public bool ok;
            public long code;
            public string json;
            public string error;   // friendly message when !ok
        }

        [Serializable] class PingBody { public string install; public string version; public string platform; public string status; }
        [Serializable] class ErrorBody { public string error; }
        [Serializable] class Credentials { public string username; public string password; }
        [Serializable] class TokenReply { public string username; public string token; public bool admin; }
        [Serializable] class PresenceBody { public string status; public string joinCode; public bool joinable; public string install; public string version; public string platform; }
        [Serializable] class PresenceReply { public InviteInfo[] invites; public int requests; public int friendsOnline; public bool admin; public GiftInfo[] gifts; }
        [Serializable] class GiftBody { public string username; public int amount; }
        [Serializable] class ClaimBody { public int id; }
        [Serializable] class NameBody { public string username; }
        [Serializable] class FriendsReply { public FriendInfo[] friends; public string[] incoming; public string[] outgoing; }
        [Serializable] class AddReply { public string result; public string username; }
        [Serializable] class InviteReply { public int id; public bool accept; }

        public static async Task<Result> Call(string method, string path, object body = null, string token = null)
        {
            using var req = new UnityWebRequest(BaseUrl + path, method);
            if (body != null) req.uploadHandler = new UploadHandlerRaw(System.Text.Encoding.UTF8.GetBytes(JsonUtility.ToJson(body)));
            req.downloadHandler = new DownloadHandlerBuffer();
            req.SetRequestHeader("Content-Type", "application/json");
            if (!string.IsNullOrEmpty(token)) req.SetRequestHeader("Authorization", "Bearer " + token);
            req.timeout = 12;

            // Bridges the completed callback of the web request into a Task so callers can await
            // it. Continuations resume from Unity's callback.
            var tcs = new TaskCompletionSource<bool>();
            var op = req.SendWebRequest();
            op.completed += _ => tcs.TrySetResult(true);
            await tcs.Task;

            var result = new Result { code = req.responseCode, json = req.downloadHandler?.text ?? "" };
            // A response code of 0 means no HTTP reply came back at all. This is treated like a
            // connection error, and the Reachable flag the UI reads is set to false.
            if (req.result == UnityWebRequest.Result.ConnectionError || req.responseCode == 0)
            {
                Reachable = false;
                result.error = "Can't reach the alien network. Check your internet connection.";
                return result;
            }
            Reachable = true;
            result.ok = req.responseCode >= 200 && req.responseCode < 300;
            if (!result.ok)
            {
                string msg = null;
                // A body that isn't JSON, such as an HTML error page, can make JsonUtility throw.
                // The message then falls back to the status code, e.g. "Server error (502)."
                try { msg = JsonUtility.FromJson<ErrorBody>(result.json)?.error; } catch { }
                result.error = string.IsNullOrEmpty(msg) ? $"Server error ({req.responseCode})." : msg;
            }
            return result;
        }

        // ------------------------------------------------------------------ account

        /// <summary>Returns null on success or a friendly error message.</summary>
        public static Task<string> Register(string username, string password) =>
            SignIn("/register", username, password);
        public static Task<string> Login(string username, string password) =>
            SignIn("/login", username, password);

        static async Task<string> SignIn(string path, string username, string password)
        {
            var r = await Call("POST", path, new Credentials { username = (username ?? "").Trim(), password = password ?? "" });
            if (!r.ok) return r.error;
            var t = JsonUtility.FromJson<TokenReply>(r.json);

            var s = GameManager.Instance.Save;
            s.accountUser = t.username;
            s.accountToken = t.token;
            // The admin flag is stored before EnforceNoCheats for the same reason as in SetAdmin:
            // it reads IsAdmin.
            s.accountAdmin = t.admin;
            if (!t.admin) EnforceNoCheats();
            // The account name becomes the player name only when none is set. A name the player
            // chose is kept.
            if (string.IsNullOrWhiteSpace(s.settings.playerName)) s.settings.playerName = t.username;
            GameManager.Instance.SaveGame();
            // A new account starts with an empty invite memory, so its invites can pop up.
            // heartbeatAt 0 makes the next Update check in at once.
            if (Instance) { Instance.seenInvites.Clear(); Instance.heartbeatAt = 0; }

            // Already in a game? Tell the others who you really are.
            var p = Net.LocalPlayer;
            // Only written once the player object is spawned. Writing before that would have no
            // network object to carry the name.
            if (p && p.IsSpawned) p.AccountName.Value = t.username;

            await RefreshFriends();
            Changed?.Invoke();
            return null;
        }

        public static async Task Logout()
        {
            var tok = Token;
            if (!string.IsNullOrEmpty(tok))
            {
                // Both calls send the token. Whatever they return, ClearLocal runs, so logging out
                // works offline too.
                await Call("POST", "/offline", new Credentials(), tok);   // go grey right now
                await Call("POST", "/logout", new Credentials(), tok);    // and forget this game's copy of the login
            }
            ClearLocal();
        }

        static void ClearLocal()
        {
            var s = GameManager.Instance.Save;
            s.accountUser = "";
            s.accountToken = "";
            // Cleared first so that IsAdmin is false and EnforceNoCheats really resets the cheats.
            s.accountAdmin = false;
            EnforceNoCheats();
            GameManager.Instance.SaveGame();
            Friends = new List<FriendInfo>(); Incoming = new List<string>(); Outgoing = new List<string>();
            PendingRequests = 0; FriendsOnline = 0;
            var p = Net.LocalPlayer;
            if (p && p.IsSpawned) p.AccountName.Value = "";
            Changed?.Invoke();
        }

        // The server forgot us (signed out elsewhere / account banned) — put the game back in guest mode.
        static void HandleAuthFailure(Result r)
        {
            // 401 always drops the login. 403 drops it only when the server's error text mentions
            // "banned". Any other 403 leaves the account signed in.
            if (r.code != 401 && r.code != 403) return;
            if (!SignedIn) return;
            bool banned = r.code == 403 && (r.error ?? "").IndexOf("banned", StringComparison.OrdinalIgnoreCase) >= 0;
            if (r.code == 403 && !banned) return;   // some other refusal — don't touch the login
            ClearLocal();
            AlienGame.UI.InvitePopup.Notice(banned ? r.error : "You were signed out. Sign in again from FRIENDS.");
        }

        // ------------------------------------------------------------------ presence

        /// <summary>What the game is up to right now — used for "what are my friends doing?". Keep it short.</summary>
        public static string CurrentStatus()
        {
            string scene = SceneManager.GetActiveScene().name;
            string place;
            var m = AlienGame.Missions.MissionCatalog.GetByScene(scene);
            if (m != null) place = "On a mission: " + m.title;
            else if (scene == "Hub_UFO") place = "In the mothership";
            else place = "In the main menu";
            if (Net.IsMultiplayer)
                place += $" (co-op {Net.Players.Count}/{5})";
            return place;
        }

        // ------------------------------------------------------------------ friends

        /// <summary>The join code of the current online game, or empty when not in one.</summary>
        public static string ShareableCode(out bool joinable)
        {
            joinable = false;
            if (NetBootstrap.Mode != SessionMode.OnlineHost && NetBootstrap.Mode != SessionMode.OnlineClient) return "";
            string code = NetGame.CurrentCode;
            // A game is only joinable with a code and fewer than 5 players. It becomes false once
            // a fifth player is in.
            joinable = !string.IsNullOrEmpty(code) && Net.Players.Count < 5;
            return code ?? "";
        }

        async Task Heartbeat()
        {
            beating = true;
            try
            {
                string code = ShareableCode(out bool joinable);
                var r = await Call("POST", "/presence", new PresenceBody
                {
                    status = CurrentStatus(), joinCode = code, joinable = joinable,
                    install = GameManager.Instance.Save.installId,
                    version = Application.version, platform = Application.platform.ToString()
                }, Token);
                if (!r.ok) { HandleAuthFailure(r); return; }

                var reply = JsonUtility.FromJson<PresenceReply>(r.json);
                SetAdmin(reply.admin);
                // Computed before overwriting the counts, so Changed fires only when one of them
                // really moved.
                bool changed = reply.requests != PendingRequests || reply.friendsOnline != FriendsOnline;
                PendingRequests = reply.requests;
                FriendsOnline = reply.friendsOnline;

                if (reply.invites != null)
                    foreach (var inv in reply.invites)
                        if (seenInvites.Add(inv.id)) InviteReceived?.Invoke(inv);   // each one pops up once

                // Gifts are only claimed while you're in the main menu or the mothership, never mid-mission.
                if (reply.gifts != null && reply.gifts.Length > 0 && CanOpenGiftsHere())
                    foreach (var g in reply.gifts) if (claimingGifts.Add(g.id)) _ = ClaimGift(g);

                if (changed) Changed?.Invoke();
            }
            finally { beating = false; }
        }

        readonly HashSet<int> claimingGifts = new HashSet<int>();

        /// <summary>Gifts wait in the main menu and the mothership — popping one up mid-mission would be
        /// confusing, so money just sits until you're somewhere calm.</summary>
        public static bool CanOpenGiftsHere()
        {
            // No gifts during a scene change, even when the active scene is still Title or
            // Hub_UFO.
            if (!GameManager.Instance || GameManager.Instance.IsTransitioning) return false;
            string sc = SceneManager.GetActiveScene().name;
            return sc == "Title" || sc == "Hub_UFO";
        }

        async Task ClaimGift(GiftInfo g)
        {
            var r = await Call("POST", "/gifts/claim", new ClaimBody { id = g.id }, Token);
            // A 404 leaves the id in claimingGifts, so that gift is never requested again this
            // session. Any other failure frees the id, so the next heartbeat that still lists it
            // retries the claim.
            if (!r.ok) { HandleAuthFailure(r); if (r.code != 404) claimingGifts.Remove(g.id); return; }
            var got = JsonUtility.FromJson<GiftInfo>(r.json);
            // An empty reply or a zero or negative amount adds nothing, and no notice is shown.
            if (got == null || got.amount <= 0) return;
            // Falls back to the sender named in the heartbeat when the claim reply leaves it out.
            if (string.IsNullOrEmpty(got.from)) got.from = g.from;
            GameManager.Instance.Save.credits += got.amount;
            GameManager.Instance.SaveGame();
            GiftReceived?.Invoke(got);
            Changed?.Invoke();
        }

        /// <summary>Fire a gift notice with a given sender and amount — preview the pop-up without
        /// waiting for a real gift.</summary>
        public static void QAGift(GiftInfo g) => GiftReceived?.Invoke(g);

        public static async Task<(bool ok, string msg)> SendGift(string username, int amount)
        {
            if (!SignedIn) return (false, "Sign in first.");
            var save = GameManager.Instance.Save;
            if (amount <= 0) return (false, "Pick an amount first.");
            // This local check only saves a round trip. The amount is deducted after the reply.
            if (save.credits < amount) return (false, $"You only have {save.credits:N0} credits.");
            var r = await Call("POST", "/gift", new GiftBody { username = username, amount = amount }, Token);
            if (!r.ok) { HandleAuthFailure(r); return (false, r.error); }
            // Credits are taken only after the server accepts the gift. The clamp keeps them at 0
            // or above if the balance dropped during the await. Example: 500 credits, send 200,
            // leaves 300.
            save.credits = Mathf.Max(0, save.credits - amount);
            GameManager.Instance.SaveGame();
            AlienGame.Audio.AudioManager.PlayUI("purchase", 0.7f);
            Changed?.Invoke();
            return (true, $"Sent {amount:N0} credits to {username}! They'll get it next time they're in the menu or the mothership.");
        }

        public static async Task<string> RefreshFriends()
        {
            if (!SignedIn) return "Not signed in.";
            var r = await Call("GET", "/friends", null, Token);
            if (!r.ok) { HandleAuthFailure(r); return r.error; }
            var reply = JsonUtility.FromJson<FriendsReply>(r.json);
            // The lists are replaced, not changed in place. Code holding the old list keeps an
            // unchanged snapshot.
            Friends = new List<FriendInfo>(reply.friends ?? new FriendInfo[0]);
            Incoming = new List<string>(reply.incoming ?? new string[0]);
            Outgoing = new List<string>(reply.outgoing ?? new string[0]);
            // Recomputed from the full lists, which overrides the counts from the last heartbeat.
            PendingRequests = Incoming.Count;
            FriendsOnline = Friends.FindAll(f => f.online).Count;
            Changed?.Invoke();
            return null;
        }

        /// <summary>Returns (ok, message). Adding someone who already added you just makes you friends.</summary>
        public static async Task<(bool ok, string msg)> AddFriend(string username)
        {
            if (!SignedIn) return (false, "Sign in first.");
            var r = await Call("POST", "/friends/add", new NameBody { username = (username ?? "").Trim() }, Token);
            if (!r.ok) { HandleAuthFailure(r); return (false, r.error); }
            var reply = JsonUtility.FromJson<AddReply>(r.json);
            await RefreshFriends();
            // Any result other than "friends" or "already_friends" is reported as a sent request.
            return (true, reply.result == "friends" ? $"You and {reply.username} are now friends!"
                        : reply.result == "already_friends" ? $"You're already friends with {reply.username}."
                        : $"Friend request sent to {reply.username}.");
        }

        public static Task<string> Accept(string username) => Simple("/friends/accept", username);
        public static Task<string> Decline(string username) => Simple("/friends/decline", username);
        public static Task<string> Remove(string username) => Simple("/friends/remove", username);

        static async Task<string> Simple(string path, string username)
        {
            if (!SignedIn) return "Sign in first.";
            var r = await Call("POST", path, new NameBody { username = username }, Token);
            if (!r.ok) { HandleAuthFailure(r); return r.error; }
            await RefreshFriends();
            return null;
        }

        /// <summary>Send a friend an invite to YOUR current co-op game.</summary>
        public static async Task<string> Invite(string username)
        {
            if (!SignedIn) return "Sign in first.";
            // A fresh heartbeat goes out first so the server holds the current join code before
            // the invite. The timer is pushed a full interval out so Update doesn't send a second
            // one right away.
            if (Instance) { Instance.heartbeatAt = Time.unscaledTime + HeartbeatSeconds; await Instance.Heartbeat(); }
            var r = await Call("POST", "/invite", new NameBody { username = username }, Token);
            if (!r.ok) { HandleAuthFailure(r); return r.error; }
            return null;
        }

        public static async Task RespondInvite(InviteInfo inv, bool accept)
        {
            if (!SignedIn || inv == null) return;
            // The reply is ignored. Declining or accepting gives no error to the caller.
            await Call("POST", "/invites/respond", new InviteReply { id = inv.id, accept = accept }, Token);
        }

        /// <summary>Remember an account you just played with — newest first, at most 20.</summary>
        public static void RecordRecent(string account)
        {
            if (string.IsNullOrEmpty(account) || !GameManager.Instance) return;
            if (string.Equals(account, Username, StringComparison.OrdinalIgnoreCase)) return;   // not yourself
            var s = GameManager.Instance.Save;
            // Matching ignores case. An existing entry is removed and re-added at the front, so
            // the newest is first and there are no duplicates. Adding a 21st name drops the
            // oldest.
            s.recentPlayers.RemoveAll(x => string.Equals(x, account, StringComparison.OrdinalIgnoreCase));
            s.recentPlayers.Insert(0, account);
            // Trims the list back to 20 entries, keeping the newest first.
            if (s.recentPlayers.Count > 20) s.recentPlayers.RemoveRange(20, s.recentPlayers.Count - 20);
            GameManager.Instance.SaveGame();
        }

        public static bool IsFriend(string username)
        {
            foreach (var f in Friends) if (string.Equals(f.username, username, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }
        public static bool IsRequested(string username)
        {
            foreach (var f in Outgoing) if (string.Equals(f, username, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        // Tell the server we've gone so friends see you as "last seen" straight away.
        void OnApplicationQuit()
        {
            if (!SignedIn) return;
            try
            {
                var body = new UnityWebRequest(BaseUrl + "/offline", "POST")
                {
                    uploadHandler = new UploadHandlerRaw(System.Text.Encoding.UTF8.GetBytes("{}")),
                    timeout = 2
                };
                body.SetRequestHeader("Content-Type", "application/json");
                body.SetRequestHeader("Authorization", "Bearer " + Token);
                // The request is only started, not awaited. With a 2 second timeout, it may not
                // finish before the process exits.
                body.SendWebRequest();   // fire and forget — the process is on its way out
            }
            catch { }
        }
    }
}
