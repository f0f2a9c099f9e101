/*
 * Builds, configures and rebuilds the single Netcode NetworkManager, and starts single-player, LAN
 * or Relay-backed online sessions on it. Each start path first calls Shutdown, then
 * EnsureFreshManager, and hosts also reset their ban list before the transport is configured. On
 * the host, connection approval reads each joiner's install id from the connect payload and
 * refuses installs it has kicked. On a client, the disconnect handler records the reason, marks
 * the manager for rebuilding, and remembers a kicking game so it cannot be rejoined.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using AlienGame.Core;
using Unity.Netcode.Transports.UTP;
using Unity.Services.Authentication;
using Unity.Services.Core;
using Unity.Services.Multiplayer;
using Unity.Services.Vivox;
using UnityEngine;

namespace AlienGame.Net
{

    /// <summary>
    /// Owns the lifecycle of a networked session.
    /// </summary>
    public static class NetBootstrap
    {
        public const int MaxPlayers = 5; // host + 4 aliens
        public const ushort LanPort = 7777;
        public const string KickReason = "You were removed from this co-op game by the host.";

        /// <summary>
        /// The one manager, created by Ensure and replaced by EnsureFreshManager.
        /// </summary>
        static Unity.Netcode.NetworkManager nm;
        /// <summary>
        /// Set when this client is disconnected; the next EnsureFreshManager destroys and rebuilds
        /// the manager.
        /// </summary>
        static bool needsFreshManager;
        /// <summary>
        /// Cached after the first successful init and sign-in, so later online calls skip both.
        /// </summary>
        static bool servicesReady;
        public static SessionMode Mode { get; private set; } = SessionMode.None;
        public static Unity.Netcode.NetworkManager Manager => nm;

        /// <summary>Relay code (online) or the host's LAN IP — what you share with a friend.</summary>
        public static string JoinCode { get; private set; }
        public static ISession Session { get; private set; }
        public static string LastError { get; private set; }
        public static bool IsPublic { get; private set; }

        public static event Action OnSessionEnded;

        /// <summary>
        /// Host side: the install id of each approved client, used by Kick to ban the install and
        /// removed on disconnect.
        /// </summary>
        static readonly Dictionary<ulong, string> clientInstall = new Dictionary<ulong, string>();
        /// <summary>
        /// Host side: banned install ids for the current hosted game, emptied by ResetHostState.
        /// </summary>
        static readonly HashSet<string> kicked = new HashSet<string>();
        /// <summary>
        /// Client side: uppercase join codes and session ids this install was kicked from. Nothing
        /// here removes entries, so they last until the process ends.
        /// </summary>
        static readonly HashSet<string> kickedFrom = new HashSet<string>();
        /// <summary>
        /// Set only by the join paths, since a host has no use for it.
        /// </summary>
        static string currentSessionId;
        static UnityTransport transport;

        /// <summary>
        /// Tear out a NetworkManager that has already shut down (a kick or dropped session) and
        /// make a new one.
        /// </summary>
        static void EnsureFreshManager()
        {
            // With no manager yet, one is simply created.
            if (!nm) { Ensure(null); return; }
            // A healthy manager is kept; only a flagged or still-shutting-down one is replaced.
            if (!needsFreshManager && !nm.ShutdownInProgress) return;
            needsFreshManager = false;
            if (nm.IsListening) nm.Shutdown(true);
            GameObject go = nm.gameObject;
            // Handlers are detached first so the static callbacks stop referring to the old
            // manager.
            nm.ConnectionApprovalCallback = null;
            nm.OnServerStarted -= OnServerStarted;
            nm.OnClientDisconnectCallback -= OnClientDisconnected;
            nm = null; transport = null;
            // DestroyImmediate removes the old object now rather than at end of frame, before
            // Ensure adds the replacement.
            UnityEngine.Object.DestroyImmediate(go);
            Ensure(null);
            Debug.Log("[Net] network manager rebuilt after a disconnect");
        }

        public static void Ensure(Transform parent)
        {
            // Returns without doing anything when a manager already exists.
            if (nm) return;
            var go = new GameObject("[Network]");
            go.SetActive(false); // inactive while components are added, so Awake runs once the config is set
            UnityEngine.Object.DontDestroyOnLoad(go);
            transport = go.AddComponent<UnityTransport>();
            nm = go.AddComponent<Unity.Netcode.NetworkManager>();
            // Approval is switched on so that Approve vets every connection; Netcode ticks 30
            // times a second.
            nm.NetworkConfig = new Unity.Netcode.NetworkConfig
            {
                NetworkTransport = transport,
                EnableSceneManagement = true,
                TickRate = 30,
                ConnectionApproval = true,
                ClientConnectionBufferTimeout = 15,
            };
            var p = Resources.Load<GameObject>("Net/NetPlayer");
            var g = Resources.Load<GameObject>("Net/NetGame");
            // The player prefab is both assigned as the player object and registered, and NetGame
            // is registered so OnServerStarted can spawn it.
            if (p) { nm.NetworkConfig.PlayerPrefab = p; nm.AddNetworkPrefab(p); }
            else Debug.LogError("[Net] Missing Resources/Net/NetPlayer prefab");
            if (g) nm.AddNetworkPrefab(g);
            else Debug.LogError("[Net] Missing Resources/Net/NetGame prefab");
            nm.ConnectionApprovalCallback = Approve;
            nm.OnServerStarted += OnServerStarted;
            nm.OnClientDisconnectCallback += OnClientDisconnected;
            go.SetActive(true);
        }

        static void Approve(Unity.Netcode.NetworkManager.ConnectionApprovalRequest req,
                            Unity.Netcode.NetworkManager.ConnectionApprovalResponse resp)
        {
            // The host is one of the connected ids. With the host plus four clients the count is
            // 5, so a sixth request is refused.
            bool full = nm.ConnectedClientsIds.Count >= MaxPlayers;
            // In single player, every client except id 0 is refused.
            bool wrongMode = Mode == SessionMode.SinglePlayer && req.ClientNetworkId != 0; // solo has no spare seat
            string install = "";
            try
            {
                // Only payloads of 1 to 128 bytes are decoded. Any other payload, or a decode
                // error, leaves install empty, and an empty id can never match a ban.
                if (req.Payload != null && req.Payload.Length > 0 && req.Payload.Length <= 128)
                    install = System.Text.Encoding.UTF8.GetString(req.Payload);
            }
            catch { }
            bool banned = install.Length > 0 && kicked.Contains(install);
            resp.Approved = !full && !wrongMode && !banned;
            resp.CreatePlayerObject = resp.Approved;
            // A ban reason takes precedence over a full game, which takes precedence over
            // single-player mode.
            resp.Reason = banned ? KickReason : full ? "The mothership is full (5 aliens max)." : wrongMode ? "This is a single-player game." : null;
            // Only approved clients are recorded, so Kick finds ids just for players who got in.
            if (resp.Approved) clientInstall[req.ClientNetworkId] = install;
        }

        static void OnServerStarted()
        {
            var prefab = Resources.Load<GameObject>("Net/NetGame");
            if (!prefab) return;
            var go = UnityEngine.Object.Instantiate(prefab);
            var no = go.GetComponent<Unity.Netcode.NetworkObject>();
            // NetGame is spawned once per server start and kept out of scene unloads, so it
            // outlives scene changes.
            no.Spawn();
            no.DestroyWithScene = false;
        }

        static void OnClientDisconnected(ulong clientId)
        {
            if (nm == null) return;
            if (nm.IsServer) clientInstall.Remove(clientId);
            // Only a remote client losing its own connection triggers the rebuild-and-leave path.
            if (!nm.IsServer && clientId == nm.LocalClientId)
            {
                // The server's reason string is kept, and the check below compares it to
                // KickReason.
                LastError = nm.DisconnectReason;
                needsFreshManager = true;
                // Remember the game that kicked us so it cannot be rejoined.
                if (LastError == KickReason)
                {
                    if (!string.IsNullOrEmpty(JoinCode)) kickedFrom.Add(JoinCode.ToUpperInvariant());
                    if (!string.IsNullOrEmpty(currentSessionId)) kickedFrom.Add(currentSessionId);
                }
                // Treated as unexpected, so the player is returned to the title screen with
                // LastError.
                EndSession(true);
            }
        }

        // ---------------- direct connect (LAN) ----------------

        /// <summary>
        /// Single player runs as a private loopback host.
        /// </summary>
        public static bool StartSinglePlayer()
        {
            Shutdown();
            EnsureFreshManager();
            ResetHostState();
            // Binding to an OS-chosen port keeps concurrent single-player runs on one machine from
            // clashing over a fixed port.
            transport.SetConnectionData("127.0.0.1", FreeLoopbackPort(), "127.0.0.1");
            Mode = SessionMode.SinglePlayer;
            JoinCode = null;
            bool ok = nm.StartHost();
            // Mode is rolled back so a failed start is not mistaken for a live session.
            if (!ok) { Mode = SessionMode.None; LastError = "Could not start the game (local port busy?)"; }
            return ok;
        }
        public static bool StartLanHost(string listenAddress = "0.0.0.0")
        {
            Shutdown();
            EnsureFreshManager();
            ResetHostState();
            transport.SetConnectionData(listenAddress, LanPort, listenAddress);
            Mode = SessionMode.LanHost;
            // For LAN hosts the shareable code is the machine's IPv4 address.
            JoinCode = LocalIPv4();
            bool ok = nm.StartHost();
            if (!ok) { Mode = SessionMode.None; LastError = "Could not host on port " + LanPort; }
            return ok;
        }

        /// <summary>Sends this install's id to the host with the connection request.</summary>
        static void SetJoinPayload()
        {
            string inst = GameManager.Instance ? GameManager.Instance.Save.installId : "";
            // An instance with no GameManager sends an empty id, which Approve can never ban.
            nm.NetworkConfig.ConnectionData = System.Text.Encoding.UTF8.GetBytes(inst ?? "");
        }

        static void ResetHostState()
        {
            kicked.Clear();
            clientInstall.Clear();
            IsPublic = false;
        }

        public static bool StartLanClient(string ip)
        {
            Shutdown();
            EnsureFreshManager();
            SetJoinPayload();
            // A blank address falls back to loopback; JoinCode keeps the text as the user typed
            // it.
            transport.SetConnectionData(string.IsNullOrWhiteSpace(ip) ? "127.0.0.1" : ip.Trim(), LanPort);
            Mode = SessionMode.LanClient;
            JoinCode = ip;
            bool ok = nm.StartClient();
            if (!ok) { Mode = SessionMode.None; LastError = "Could not connect to " + ip; }
            return ok;
        }

        // ---------------- online (Relay + Vivox voice) ----------------

        public static async Task<bool> EnsureServices()
        {
            // Returns immediately once services have been readied in this process.
            if (servicesReady) return true;
            try
            {
                if (UnityServices.State != ServicesInitializationState.Initialized)
                {
                    // Two instances on one machine can share a cached device id; `-profile x` keeps them apart.
                    InitializationOptions opts = new InitializationOptions();
                    var args = System.Environment.GetCommandLineArgs();
                    int i = System.Array.IndexOf(args, "-profile");
                    // Example: arguments ["game", "-profile", "b"] give index 1, so profile "b" is
                    // used. A trailing "-profile" with nothing after it is ignored.
                    if (i >= 0 && i + 1 < args.Length) opts.SetProfile(args[i + 1]);
                    opts.SetVivoxCredentials("https://unity.vivox.com/appconfig/YOUR_VIVOX_ISSUER",
                                             "YOUR_VIVOX_DOMAIN", "YOUR_VIVOX_ISSUER", "");
                    await UnityServices.InitializeAsync(opts);
                }
                // Anonymous sign-in is needed before any session call; a failure falls to the
                // catch and reports false.
                if (!AuthenticationService.Instance.IsSignedIn) await AuthenticationService.Instance.SignInAnonymouslyAsync();
                servicesReady = true;
                return true;
            }
            catch (Exception e) { LastError = "Online services unavailable: " + e.Message; Debug.LogWarning("[Net] " + LastError); return false; }
        }

        /// <summary>Create an online session and hand back a short join code to share.</summary>
        public static async Task<string> HostOnline(string playerName, bool isPublic = false)
        {
            Shutdown();
            EnsureFreshManager();
            ResetHostState();
            if (!await EnsureServices()) return null;
            try
            {
                // A blank name falls back to "Alien", so the session is named "Alien's
                // Mothership".
                string host = string.IsNullOrWhiteSpace(playerName) ? "Alien" : playerName.Trim();
                // Relay only.
                var opts = new SessionOptions { MaxPlayers = MaxPlayers, IsPrivate = !isPublic, Name = host + "'s Mothership" }
                    .WithRelayNetwork();
                var session = await MultiplayerService.Instance.CreateSessionAsync(opts);
                Session = session; Mode = SessionMode.OnlineHost; IsPublic = isPublic;
                // Unlike the join paths, hosting leaves currentSessionId unchanged.
                JoinCode = session.Code; AccountService.Poke(); HookSession(session);
                return JoinCode;
            }
            catch (Exception e) { LastError = "Could not create the game: " + e.Message; Debug.LogWarning("[Net] " + LastError); Mode = SessionMode.None; return null; }
        }

        public static async Task<bool> JoinOnline(string code)
        {
            Shutdown();
            EnsureFreshManager();
            if (string.IsNullOrWhiteSpace(code)) { LastError = "Enter a join code."; return false; }
            // The code is trimmed and uppercased the same way kickedFrom stored it, so a kicking
            // game is refused before any service call.
            if (kickedFrom.Contains(code.Trim().ToUpperInvariant())) { LastError = KickReason; return false; }
            if (!await EnsureServices()) return false;
            try
            {
                SetJoinPayload();
                // The payload is set before joining so the install id reaches Approve.
                var session = await MultiplayerService.Instance.JoinSessionByCodeAsync(code.Trim().ToUpperInvariant());
                Session = session; Mode = SessionMode.OnlineClient; JoinCode = session.Code; currentSessionId = session.Id;
                HookSession(session); AccountService.Poke();
                return true;
            }
            catch (Exception e) { LastError = "Could not join: " + e.Message; Debug.LogWarning("[Net] " + LastError); Mode = SessionMode.None; return false; }
        }

        public struct PublicGame
        {
            public string id, name;
            public int players, maxPlayers;
        }

        public static async Task<bool> JoinById(string sessionId)
        {
            Shutdown();
            EnsureFreshManager();
            // A null id is looked up as an empty string, which is never stored.
            if (kickedFrom.Contains(sessionId ?? "")) { LastError = KickReason; return false; }
            if (!await EnsureServices()) return false;
            try
            {
                SetJoinPayload();
                var s = await MultiplayerService.Instance.JoinSessionByIdAsync(sessionId); Session = s; Mode = SessionMode.OnlineClient;
                JoinCode = s.Code; currentSessionId = s.Id; HookSession(s); AccountService.Poke();
                return true;
            }
            catch (Exception e) { LastError = "Could not join: " + Friendly(e); Debug.LogWarning("[Net] " + LastError); Mode = SessionMode.None; return false; }
        }

        public static async Task<List<PublicGame>> QueryPublicGames()
        {
            if (!await EnsureServices()) return null;
            try
            {
                // At most 50 sessions are fetched, and the filters below can shrink that list.
                var results = await MultiplayerService.Instance.QuerySessionsAsync(new QuerySessionsOptions { Count = 50 });
                var list = new List<PublicGame>();
                foreach (var s in results.Sessions)
                {
                    if (s.IsLocked || s.HasPassword) continue;       // private / full-with-password stay hidden
                    if (s.AvailableSlots <= 0) continue;
                    // The player count is worked out from free slots: 5 max with 2 free gives 3
                    // players.
                    list.Add(new PublicGame { id = s.Id, name = s.Name, maxPlayers = s.MaxPlayers, players = s.MaxPlayers - s.AvailableSlots });
                }
                list.Sort((a, b) => b.players.CompareTo(a.players)); // busiest first
                return list;
            }
            catch (Exception e) { LastError = "Could not load public games: " + Friendly(e); Debug.LogWarning("[Net] " + LastError); return null; }
        }

        static string Friendly(Exception e)
        {
            string m = e.Message ?? "";
            // Case-insensitive substring checks turn common service errors into short messages;
            // anything else passes through unchanged.
            if (m.IndexOf("full", StringComparison.OrdinalIgnoreCase) >= 0) return "that game is full.";
            if (m.IndexOf("not found", StringComparison.OrdinalIgnoreCase) >= 0 || m.Contains("404")) return "that game has ended.";
            return m;
        }

        // ---------------- session control ----------------

        /// <summary>Remove a player from the current game (host only).</summary>
        public static void Kick(ulong clientId)
        {
            // Only a running server may kick, and the host's own id 0 is refused.
            if (nm == null || !nm.IsServer || clientId == NetworkManager_Server_Id) return;
            // Banning the install id makes Approve reject a reconnect from the same install for
            // the rest of this hosted game.
            if (clientInstall.TryGetValue(clientId, out string installId) && !string.IsNullOrEmpty(installId))
                kicked.Add(installId);
            var player = Net.GetPlayer(clientId);
            string name = player ? player.PlayerName.Value.ToString() : "A player";
            string authId = player ? player.AuthId.Value.ToString() : "";
            // Also remove the player from the online session so its player list stays in sync.
            if (Session != null && Session.IsHost && !string.IsNullOrEmpty(authId))
            {
                try { Session.AsHost().RemovePlayerAsync(authId); }
                catch (Exception e) { Debug.LogWarning("[Net] remove from session: " + e.Message); }
            }
            // KickReason is sent as the disconnect reason. The kicked client compares against it
            // to remember this game.
            nm.DisconnectClient(clientId, KickReason);
            Toasts.All(name + " was removed by the host.");
        }
        const ulong NetworkManager_Server_Id = 0;

        static void HookSession(ISession s)
        {
            // Both a deleted session and being removed from one end the game as unexpected.
            s.Deleted += () => EndSession(true);
            s.RemovedFromSession += () => EndSession(true);
        }

        public static void Shutdown()
        {
            // Session is cleared before leaving, so later calls see no session even if leaving
            // throws.
            if (Session != null) { var s = Session; Session = null; try { s.LeaveAsync(); } catch { } }
            // Stops a running manager, or one still shutting down, and resets mode and code for
            // every path.
            if (nm && (nm.IsListening || nm.ShutdownInProgress)) nm.Shutdown();
            Mode = SessionMode.None; JoinCode = null; IsPublic = false;
            AccountService.Poke();
        }

        /// <summary>Called by Net callbacks; unexpected ends return the title screen with a reason.</summary>
        public static void EndSession(bool unexpected)
        {
            // Captured before Shutdown resets Mode. Any mode except None counts, single player
            // included.
            bool wasOnline = Mode != SessionMode.None;
            Shutdown();
            if (wasOnline) OnSessionEnded?.Invoke();
            // The title screen shows the last recorded error, or a generic message when none is
            // set.
            if (unexpected && GameManager.Instance)
                GameManager.Instance.ReturnToTitleOffline(LastError ?? "Disconnected from the mothership.");
        }

        // -- addressing --
        /// <summary>A private OS-assigned port for every single-player run — see StartSinglePlayer.</summary>
        static ushort FreeLoopbackPort()
        {
            // Binding a UDP socket to port 0 lets the OS choose a free port, which is read back
            // and released. If that fails, a random port from 20000 to 59999 is used.
            try
            {
                using (var probe = new System.Net.Sockets.UdpClient(new System.Net.IPEndPoint(System.Net.IPAddress.Loopback, 0)))
                    return (ushort)((System.Net.IPEndPoint)probe.Client.LocalEndPoint).Port;
            }
            catch { return (ushort)UnityEngine.Random.Range(20000, 60000); }
        }

        /// <summary>The host's address on the LAN — what you share for code-less direct connect.</summary>
        public static string LocalIPv4()
        {
            try
            {
                foreach (var ip in System.Net.Dns.GetHostEntry(System.Net.Dns.GetHostName()).AddressList)
                {
                    if (ip.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork) continue;
                    if (System.Net.IPAddress.IsLoopback(ip)) continue;
                    return ip.ToString();
                }
            }
            catch { }
            return "127.0.0.1";
        }
    }
}
