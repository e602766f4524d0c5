using RenbeMex.APIs;
using RenbeMex.Classes;
using RenbeMex.Helpers;

namespace RenbeMex.Services;

/// <summary>
/// The session key lives in secure storage through Helper, so every instance finds it; each
/// instance keeps its own IsAuthenticated, read from the key by InitializeAsync.
/// </summary>
public class AuthService : IAuthService
{
    private readonly IApiService _apiService = new ApiService();

    public bool IsAuthenticated { get; private set; }

    public event EventHandler AuthenticationStateChanged;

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
        IsAuthenticated = await Helper.IsUserLoggedInAsync();
    }

    private void SetAuthenticated(bool isAuthenticated)
    {
        IsAuthenticated = isAuthenticated;
        AuthenticationStateChanged?.Invoke(this, EventArgs.Empty);
    }
}
