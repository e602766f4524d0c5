// Device stand-in: what a phone gives the app through MAUI's Essentials, kept in memory. Launcher
// and Browser print the URL handed to the system (OPEN url) and report it opened.
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Storage;

namespace RenbeMex.Device;

public sealed class Essentials : IPreferences, ISecureStorage, IDeviceInfo, ILauncher, IBrowser
{
    private readonly Dictionary<string, object> _preferences = new();
    private readonly Dictionary<string, string> _secure = new();
    private readonly Action<string> _opened;

    public Essentials(Action<string> opened)
    {
        _opened = opened;
    }

    /// <summary>
    /// sharedName is ignored, so every named store shares one dictionary, unlike MAUI's
    /// Preferences, which keeps each shared name apart.
    /// </summary>
    public bool ContainsKey(string key, string sharedName = null) => _preferences.ContainsKey(key);
    public void Remove(string key, string sharedName = null) => _preferences.Remove(key);
    public void Clear(string sharedName = null) => _preferences.Clear();
    public void Set<T>(string key, T value, string sharedName = null) => _preferences[key] = value;
    public T Get<T>(string key, T defaultValue, string sharedName = null) =>
        _preferences.TryGetValue(key, out var value) ? (T)value : defaultValue;

    public Task<string> GetAsync(string key) => Task.FromResult(_secure.GetValueOrDefault(key));
    public Task SetAsync(string key, string value)
    {
        _secure[key] = value;
        return Task.CompletedTask;
    }
    public bool Remove(string key) => _secure.Remove(key);
    public void RemoveAll() => _secure.Clear();

    public string Model => "Stand-in Phone 1";
    public string Manufacturer => "Stand-in";
    public string Name => "stand-in";
    public string VersionString => "1.0";
    public Version Version => new(1, 0);
    public DevicePlatform Platform => DevicePlatform.Android;
    public DeviceIdiom Idiom => DeviceIdiom.Phone;
    public DeviceType DeviceType => DeviceType.Virtual;

    /// <summary>
    /// Every URI is reported as openable, unlike MAUI's Launcher, which asks the system whether an
    /// app can handle it.
    /// </summary>
    public Task<bool> CanOpenAsync(Uri uri) => Task.FromResult(true);
    public Task<bool> OpenAsync(Uri uri)
    {
        _opened(uri.OriginalString);
        return Task.FromResult(true);
    }
    public Task<bool> OpenAsync(OpenFileRequest request)
    {
        _opened(request.File.FullPath);
        return Task.FromResult(true);
    }
    public Task<bool> TryOpenAsync(Uri uri) => OpenAsync(uri);
    public Task<bool> OpenAsync(Uri uri, BrowserLaunchOptions options) => OpenAsync(uri);

    /// <summary>Hands this phone to MAUI's Essentials through their internal setters.</summary>
    public void Install(Func<bool> isMainThread, Action<Action> beginInvokeOnMainThread)
    {
        foreach (var type in new[] { typeof(Preferences), typeof(SecureStorage), typeof(Launcher), typeof(Browser) })
            Call(type, "SetDefault", this);
        Call(typeof(DeviceInfo), "SetCurrent", this);
        Call(typeof(MainThread), "SetCustomImplementation", isMainThread, beginInvokeOnMainThread);
    }

    private static void Call(Type type, string method, params object[] arguments) =>
        type.GetMethod(method, System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public)!
            .Invoke(null, arguments);
}
