// Stand-in for Unity Gaming Services' Unity.Services.Authentication: only the members the game calls.
using System;
using System.Threading.Tasks;

namespace Unity.Services.Authentication
{
    public class SignInOptions
    {
    }

    public interface IAuthenticationService
    {
        bool IsSignedIn { get; }
        string PlayerId { get; }
        Task SignInAnonymouslyAsync(SignInOptions options = null);
    }

    /// <summary>Signs in locally: an anonymous sign-in always succeeds with a generated player id.</summary>
    public static class AuthenticationService
    {
        public static IAuthenticationService Instance { get; } = new LocalAuthentication();

        class LocalAuthentication : IAuthenticationService
        {
            public bool IsSignedIn { get; private set; }
            public string PlayerId { get; private set; }

            public Task SignInAnonymouslyAsync(SignInOptions options = null)
            {
                PlayerId ??= Guid.NewGuid().ToString("N").Substring(0, 28);
                IsSignedIn = true;
                return Task.CompletedTask;
            }
        }
    }
}
