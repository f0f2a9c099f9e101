/*
 * Owns the single NetworkManager and starts or ends the four kinds of session. Ensure must run
 * first, because every start method uses the transport and manager it creates. Single-player and
 * LAN set UnityTransport addresses and call StartHost or StartClient directly. Online play signs
 * in to Unity Gaming Services and then creates or joins a Relay session by code. Every start
 * begins with Shutdown. On the server, connection approval limits the player count and turns away
 * joiners to a solo game. When a client is dropped or its session ends, EndSession shuts
 * everything down and sends the game back to the title.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using AlienGame.AI;
using AlienGame.Core;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using Unity.Services.Authentication;
using Unity.Services.Core;
using Unity.Services.Multiplayer;
using Unity.Services.Vivox;
using UnityEngine;

namespace AlienGame.Net
{
    /// <summary>
    /// Creates the shared NetworkManager and wires up the two transports:
    /// Unity Gaming Services Relay sessions for the online code game, or plain UDP on
    /// port 7777 for instant LAN play. When a session ends unexpectedly the client is
    /// returned to the title menu.
    /// </summary>
    public static class NetBootstrap
    {
        /// <summary>
        /// Counts the host, and is used both by connection approval and as the online session's
        /// player limit.
        /// </summary>
        public const int MaxPlayers = 5;
        public const ushort LanPort = 7777;

        /// <summary>
        /// Read by Net.IsMultiplayer and by Approve, so it must be set before StartHost runs.
        /// </summary>
        public static SessionMode Mode { get; private set; } = SessionMode.None;
        /// <summary>Online: join code. LAN: host IP address. Single-player: null.</summary>
        public static string JoinCode { get; private set; }
        public static ISession Session { get; private set; }
        public static string LastError { get; private set; }
        public static event Action OnSessionEnded;

        /// <summary>
        /// Created once by Ensure and kept for the life of the process.
        /// </summary>
        static NetworkManager nm;
        static UnityTransport transport;
        /// <summary>
        /// Set after the first successful sign-in, so later online starts skip initialisation.
        /// </summary>
        static bool servicesReady;

        public static NetworkManager Manager => nm;

        public static void Ensure(Transform parent)
        {
            if (nm) return;

            // Build inactive so components never see OnEnable before the config is assigned.
            var go = new GameObject("[Network]");
            go.SetActive(false);
            // Scene management is on, so the manager has to outlive scene loads.
            UnityEngine.Object.DontDestroyOnLoad(go);

            transport = go.AddComponent<UnityTransport>();
            nm = go.AddComponent<NetworkManager>();
            // ConnectionApproval must be true for Approve to be called; TickRate is 30 ticks per
            // second.
            nm.NetworkConfig = new NetworkConfig
            {
                NetworkTransport = transport,
                EnableSceneManagement = true,
                TickRate = 30,
                ConnectionApproval = true,
                ClientConnectionBufferTimeout = 15
            };

            // The player prefab becomes PlayerPrefab, so an approved connection gets one spawned.
            // NetGame is only registered here and is spawned in OnServerStarted.
            var playerPrefab = Resources.Load<GameObject>("Net/NetPlayer");
            var gameHost = Resources.Load<GameObject>("Net/NetGame");
            if (playerPrefab)
            {
                nm.NetworkConfig.PlayerPrefab = playerPrefab;
                nm.AddNetworkPrefab(playerPrefab);
            }
            else Debug.LogError("[Net] Missing Resources/Net/NetPlayer prefab");
            if (gameHost) nm.AddNetworkPrefab(gameHost);
            else Debug.LogError("[Net] Missing Resources/Net/NetGame prefab");

            nm.ConnectionApprovalCallback = Approve;
            nm.OnServerStarted += OnServerStarted;
            nm.OnClientDisconnectCallback += OnClientDisconnected;

            go.SetActive(true);
        }

        /// <summary>
        /// ConnectedClientsIds includes the host, so with 5 players connected a sixth is refused
        /// with the "full" reason. In single-player, every client except the host's own is refused.
        /// Reason is null when a client is approved.
        /// </summary>
        static void Approve(NetworkManager.ConnectionApprovalRequest req, NetworkManager.ConnectionApprovalResponse resp)
        {
            bool serverFull = nm.ConnectedClientsIds.Count >= MaxPlayers;
            bool soloHost = (Mode == SessionMode.SinglePlayer) && req.ClientNetworkId != NetworkManager.ServerClientId;
            resp.Approved = !serverFull && !soloHost;
            resp.CreatePlayerObject = resp.Approved;
            resp.Reason = serverFull ? "The mothership is full (5 aliens max)." : soloHost ? "This is a single-player game." : null;
        }

        /// <summary>
        /// Spawns one NetGame per server start. DestroyWithScene is false so it survives networked
        /// scene changes.
        /// </summary>
        static void OnServerStarted()
        {
            var prefab = Resources.Load<GameObject>("Net/NetGame");
            if (prefab)
            {
                var no = UnityEngine.Object.Instantiate(prefab).GetComponent<NetworkObject>();
                no.Spawn();
                no.DestroyWithScene = false;
            }
        }

        static void OnClientDisconnected(ulong clientId)
        {
            if (nm == null) return;
            // Only the client's own disconnect matters here. The server ignores departing clients,
            // and DisconnectReason, such as an approval refusal, is saved before Shutdown clears
            // the state.
            if (!nm.IsServer && clientId == nm.LocalClientId)
            {
                LastError = nm.DisconnectReason;
                EndSession(unexpected: true);
            }
        }

        // ------------------------------------------------------------------ starting

        public static bool StartSinglePlayer()
        {
            // Single-player still runs a real host, on a free loopback port, so it uses the same
            // code paths as multiplayer.
            Shutdown();
            transport.SetConnectionData("127.0.0.1", FreeLoopbackPort(), "127.0.0.1");
            Mode = SessionMode.SinglePlayer;
            JoinCode = null;
            bool ok = nm.StartHost();
            if (!ok) { Mode = SessionMode.None; LastError = "Could not start the game (local port busy?)"; }
            return ok;
        }

        public static bool StartLanHost(string listenAddress = "0.0.0.0")
        {
            Shutdown();
            transport.SetConnectionData(listenAddress, LanPort, listenAddress);
            Mode = SessionMode.LanHost;
            // For a LAN host, JoinCode is the address shown to others.
            JoinCode = LocalIPv4();
            bool ok = nm.StartHost();
            if (!ok) { Mode = SessionMode.None; LastError = $"Could not host on port {LanPort}"; }
            return ok;
        }

        public static bool StartLanClient(string ip)
        {
            Shutdown();
            // A blank address falls back to loopback, while JoinCode keeps the text exactly as the
            // player typed it.
            transport.SetConnectionData(string.IsNullOrWhiteSpace(ip) ? "127.0.0.1" : ip.Trim(), LanPort);
            Mode = SessionMode.LanClient;
            JoinCode = ip;
            bool ok = nm.StartClient();
            if (!ok) { Mode = SessionMode.None; LastError = "Could not connect to " + ip; }
            return ok;
        }

        /// <summary>
        /// Returns false and sets LastError on any failure, so callers only need to check the
        /// result.
        /// </summary>
        public static async Task<bool> EnsureServices()
        {
            if (servicesReady) return true;
            try
            {
                if (UnityServices.State != ServicesInitializationState.Initialized)
                {
                    var options = new InitializationOptions();
                    var args = Environment.GetCommandLineArgs();
                    // "-profile name" gives this process its own authentication profile, so
                    // several instances on one machine sign in as different anonymous players.
                    int i = Array.IndexOf(args, "-profile");
                    if (i >= 0 && i + 1 < args.Length) options.SetProfile(args[i + 1]);
                    options.SetVivoxCredentials(
                        "https://unity.vivox.com/appconfig/YOUR_VIVOX_APP_ID",
                        "YOUR_VIVOX_DOMAIN",
                        "YOUR_VIVOX_ISSUER",
                        "");
                    await UnityServices.InitializeAsync(options);
                }
                if (!AuthenticationService.Instance.IsSignedIn)
                    await AuthenticationService.Instance.SignInAnonymouslyAsync();
                servicesReady = true;
                return true;
            }
            catch (Exception e)
            {
                LastError = "Online services unavailable: " + e.Message;
                Debug.LogWarning("[Net] " + LastError);
                return false;
            }
        }

        /// <summary>Create an online Relay session; returns the join code.</summary>
        public static async Task<string> HostOnline(string playerName)
        {
            Shutdown();
            if (!await EnsureServices()) return null;
            try
            {
                // A private session can only be joined by its code; WithRelayNetwork asks the
                // session to use Relay for its connection.
                var options = new SessionOptions
                {
                    MaxPlayers = MaxPlayers,
                    IsPrivate = true,
                    Name = playerName + "'s Mothership"
                }.WithRelayNetwork();
                var s = await MultiplayerService.Instance.CreateSessionAsync(options);
                // Session, Mode and JoinCode are set only after creation succeeds; on failure Mode
                // returns to None.
                Session = s;
                Mode = SessionMode.OnlineHost;
                JoinCode = s.Code;
                HookSession(s);
                return JoinCode;
            }
            catch (Exception e)
            {
                LastError = "Could not create the game: " + e.Message;
                Debug.LogWarning("[Net] " + LastError);
                Mode = SessionMode.None;
                return null;
            }
        }

        /// <summary>Join an online Relay session by code.</summary>
        public static async Task<bool> JoinOnline(string code)
        {
            Shutdown();
            if (string.IsNullOrWhiteSpace(code)) { LastError = "Enter a join code."; return false; }
            if (!await EnsureServices()) return false;
            try
            {
                // Codes are trimmed and upper-cased, so "abc12 " and "ABC12" find the same
                // session.
                code = code.Trim().ToUpperInvariant();
                var s = await MultiplayerService.Instance.JoinSessionByCodeAsync(code);
                Session = s;
                Mode = SessionMode.OnlineClient;
                JoinCode = s.Code;
                HookSession(s);
                return true;
            }
            catch (Exception e)
            {
                LastError = "Could not join: " + e.Message;
                Debug.LogWarning("[Net] " + LastError);
                Mode = SessionMode.None;
                return false;
            }
        }

        static void HookSession(ISession s)
        {
            // Losing the session from outside counts as unexpected, so the player is sent to the
            // title.
            s.Deleted += () => EndSession(unexpected: true);
            s.RemovedFromSession += () => EndSession(unexpected: true);
        }

        public static void Shutdown()
        {
            if (Session != null)
            {
                // Session is cleared before leaving, so an EndSession triggered by the leave sees
                // no session and does not leave twice.
                var s = Session;
                Session = null;
                try { s.LeaveAsync(); } catch { }
            }
            // nm.Shutdown runs only while the manager is listening or already shutting down;
            // LastError is kept for EndSession to show.
            if (nm) { if (nm.IsListening || nm.ShutdownInProgress) nm.Shutdown(); }
            Mode = SessionMode.None;
            JoinCode = null;
        }

        public static void EndSession(bool unexpected)
        {
            // Captured before Shutdown resets Mode, so OnSessionEnded fires only when a session
            // was actually running.
            bool wasInSession = Mode != SessionMode.None;
            Shutdown();
            if (wasInSession) OnSessionEnded?.Invoke();
            // Falls back to a default message when no error was recorded.
            if (unexpected && GameManager.Instance)
                GameManager.Instance.ReturnToTitleOffline(LastError ?? "Disconnected from the mothership.");
        }

        // ------------------------------------------------------------------

        static ushort FreeLoopbackPort()
        {
            try
            {
                // Binding to port 0 lets the OS choose a free port; the socket is released when
                // disposed, so the host can bind the same port.
                using var l = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
                return (ushort)((IPEndPoint)l.Client.LocalEndPoint).Port;
            }
            catch { return (ushort)UnityEngine.Random.Range(20000, 60000); }
        }

        public static string LocalIPv4()
        {
            try
            {
                foreach (var ip in Dns.GetHostEntry(Dns.GetHostName()).AddressList)
                    if (ip.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(ip))
                        return ip.ToString();
            }
            catch { }
            return "127.0.0.1";
        }
    }
}
