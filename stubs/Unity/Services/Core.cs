// Stand-in for Unity Gaming Services' Unity.Services.Core: only the members the game calls.
using System.Threading.Tasks;

namespace Unity.Services.Core
{
    public enum ServicesInitializationState { Uninitialized, Initialized }

    /// <summary>Options for initialising the services; the profile keeps two players on one machine apart.</summary>
    public class InitializationOptions
    {
        internal string Profile = "default";

        public InitializationOptions SetProfile(string profile)
        {
            Profile = profile;
            return this;
        }
    }

    /// <summary>Initialises the services locally.</summary>
    public static class UnityServices
    {
        public static ServicesInitializationState State { get; private set; }

        public static Task InitializeAsync(InitializationOptions options)
        {
            State = ServicesInitializationState.Initialized;
            return Task.CompletedTask;
        }
    }
}
