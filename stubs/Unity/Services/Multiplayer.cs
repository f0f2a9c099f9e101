// Stand-in for Unity Gaming Services' Unity.Services.Multiplayer sessions: only the members the game calls.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Unity.Netcode;

namespace Unity.Services.Multiplayer
{
    public class SessionOptions
    {
        public int MaxPlayers;
        public bool IsPrivate;
        public string Name;
        internal bool RelayNetwork;
    }

    public static class SessionOptionsExtensions
    {
        /// <summary>Marks the session to start the NetworkManager when it is created.</summary>
        public static T WithRelayNetwork<T>(this T options, string region = null) where T : SessionOptions
        {
            // The region is ignored, whereas the real extension uses it to choose the Relay
            // region.
            options.RelayNetwork = true;
            return options;
        }
    }

    public class JoinSessionOptions
    {
    }

    public class QuerySessionsOptions
    {
        public int Count = 100;
    }

    public class QuerySessionsResults
    {
        public List<ISessionInfo> Sessions = new List<ISessionInfo>();
    }

    /// <summary>A listed public session.</summary>
    public interface ISessionInfo
    {
        string Id { get; }
        string Name { get; }
        int MaxPlayers { get; }
        int AvailableSlots { get; }
        bool IsLocked { get; }
        bool HasPassword { get; }
    }

    public interface IReadOnlySession
    {
        string Id { get; }
        string Code { get; }
        bool IsHost { get; }
    }

    public interface ISession : IReadOnlySession
    {
        event Action Deleted;
        event Action RemovedFromSession;
        Task LeaveAsync();
        IHostSession AsHost();
    }

    public interface IHostSession : ISession
    {
        Task RemovePlayerAsync(string playerId);
    }

    /// <summary>Thrown when a session cannot be found or joined.</summary>
    public class SessionException : Exception
    {
        public SessionException(string message) : base(message) { }
    }

    public interface IMultiplayerService
    {
        Task<IHostSession> CreateSessionAsync(SessionOptions options);
        Task<ISession> JoinSessionByCodeAsync(string sessionCode, JoinSessionOptions options = null);
        Task<ISession> JoinSessionByIdAsync(string sessionId, JoinSessionOptions options = null);
        Task<QuerySessionsResults> QuerySessionsAsync(QuerySessionsOptions queryOptions);
    }

    /// <summary>
    /// Sessions in this process only: creating one hosts it locally with a generated join code (and
    /// starts the NetworkManager as host for a relay session); no other session exists, so joining
    /// fails with "not found" and queries list nothing.
    /// </summary>
    public static class MultiplayerService
    {
        public static IMultiplayerService Instance { get; } = new LocalMultiplayer();

        class LocalMultiplayer : IMultiplayerService
        {
            const string CodeChars = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
            readonly Random random = new Random();

            public Task<IHostSession> CreateSessionAsync(SessionOptions options)
            {
                var code = new char[6];
                for (int i = 0; i < code.Length; i++) code[i] = CodeChars[random.Next(CodeChars.Length)];
                // MaxPlayers, IsPrivate and Name are not kept, unlike the service, which stores
                // them with the session.
                var session = new LocalSession(Guid.NewGuid().ToString("N"), new string(code));
                var nm = NetworkManager.Singleton;
                if (options.RelayNetwork && (nm == null || !nm.StartHost()))
                    return Task.FromException<IHostSession>(new SessionException("Could not start the network host for the session."));
                return Task.FromResult<IHostSession>(session);
            }

            public Task<ISession> JoinSessionByCodeAsync(string sessionCode, JoinSessionOptions options = null)
                => Task.FromException<ISession>(new SessionException("Session not found: " + sessionCode));

            public Task<ISession> JoinSessionByIdAsync(string sessionId, JoinSessionOptions options = null)
                => Task.FromException<ISession>(new SessionException("Session not found: " + sessionId));

            public Task<QuerySessionsResults> QuerySessionsAsync(QuerySessionsOptions queryOptions)
                => Task.FromResult(new QuerySessionsResults());
        }

        class LocalSession : IHostSession
        {
            public string Id { get; }
            public string Code { get; }
            public bool IsHost => true;
            /// <summary>
            /// Neither event is ever raised here; the real session raises them when it is deleted
            /// or this player is removed.
            /// </summary>
            public event Action Deleted;
            public event Action RemovedFromSession;

            public LocalSession(string id, string code)
            {
                Id = id;
                Code = code;
            }

            public IHostSession AsHost() => this;
            /// <summary>
            /// Both finish at once and change nothing, whereas the service leaves the session or
            /// removes the player.
            /// </summary>
            public Task LeaveAsync() => Task.CompletedTask;
            public Task RemovePlayerAsync(string playerId) => Task.CompletedTask;
        }
    }
}
