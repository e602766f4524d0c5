using RenbeMex.APIs;
using RenbeMex.Classes;
using RenbeMex.Helpers;

namespace RenbeMex.Services;

/// <summary>
/// The session lives in secure storage through Helper, and the state and its event are shared, so
/// the instance that AppShell makes and the one the services hold see the same sign-in.
/// </summary>
public class AuthService : IAuthService
{
    private static bool _isAuthenticated;
    private static EventHandler _authenticationStateChanged;
    private readonly IApiService _apiService = new ApiService();

    public bool IsAuthenticated => _isAuthenticated;

    public event EventHandler AuthenticationStateChanged
    {
        add => _authenticationStateChanged += value;
        remove => _authenticationStateChanged -= value;
    }

    public async Task<bool> LoginAsync(string username, string password)
    {
        var key = await _apiService.LoginAsync(username, password, await Helper.GetDeviceIdAsync());
        if (string.IsNullOrEmpty(key))
        {
            return false;
        }

        await Helper.SetApiKeyAsync(key);
        SetAuthenticated(true);
        return true;
    }

    public async Task<bool> LogoutAsync()
    {
        var key = await Helper.GetCurrentUserKeyAsync();
        if (key != null)
        {
            try
            {
                await _apiService.LogoutAsync(key, await Helper.GetDeviceIdAsync());
            }
            catch (Exception ex)
            {
                // The local session ends even when the server cannot be told.
                Console.WriteLine($"Logout error: {ex.Message}");
            }
        }

        await Helper.ClearAuthAsync();
        SetAuthenticated(false);
        return true;
    }

    public Task<string?> GetCurrentKeyAsync() => Helper.GetCurrentUserKeyAsync();

    public async Task InitializeAsync()
    {
        _isAuthenticated = await Helper.IsUserLoggedInAsync();
    }

    private void SetAuthenticated(bool isAuthenticated)
    {
        _isAuthenticated = isAuthenticated;
        _authenticationStateChanged?.Invoke(this, EventArgs.Empty);
    }
}
