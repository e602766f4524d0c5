/*
 * Declares an authentication contract: async login and logout, current-key lookup, an
 * authenticated flag, initialization, and a state-change event.
 */
namespace RenbeMex.Services;

public interface IAuthService
{
    Task<bool> LoginAsync(string username, string password);

    Task<bool> LogoutAsync();

    Task<string?> GetCurrentKeyAsync();

    bool IsAuthenticated { get; }

    Task InitializeAsync();

    event EventHandler AuthenticationStateChanged;
}
