using System.Net.Http.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using RenbeMex.Device;
using RenbeMex.Server;
using Xunit;

namespace RenbeMex.Tests;

/// <summary>The backend stand-in, started once on loopback for every test; the app reads its address.</summary>
public sealed class Backend : IDisposable
{
    private readonly WebApplication _server;
    private int _users;

    public Backend()
    {
        // The test host and the test, waiting on the app, hold pool threads, while the app's
        // timers and awaits need the pool too: a pool sized to two cores then grows one thread at
        // a time and delays them by seconds.
        ThreadPool.SetMinThreads(32, 32);
        _server = ServerApp.Build(new[] { "--urls", "http://127.0.0.1:0" });
        _server.StartAsync().GetAwaiter().GetResult();
        Address = _server.Urls.First() + "/";
        Environment.SetEnvironmentVariable("RENBEMEX_API_URL", Address);
        Store = _server.Services.GetRequiredService<Store>();
    }

    public string Address { get; }
    public Store Store { get; }

    /// <summary>A new account through the backend's route, for a test that changes what it owns.</summary>
    public User NewUser()
    {
        var name = $"user{Interlocked.Increment(ref _users)}";
        using var http = new HttpClient();
        var body = new { username = name, firstname = "سامي", lastname = "حداد", email = $"{name}@mail.example", password = "secret1" };
        Assert.Equal(0, http.PostAsJsonAsync(Address + "api/user/CreateNewAccount", body).Result.Content.ReadFromJsonAsync<int>().Result);
        return Store.Users.Single(u => u.Username == name);
    }

    public void Dispose() => _server.StopAsync().GetAwaiter().GetResult();
}

[CollectionDefinition("app")]
public class AppCollection : ICollectionFixture<Backend>
{
}

/// <summary>Each test starts the app afresh on the device stand-in and drives it as a user.</summary>
[Collection("app")]
public abstract class AppTest
{
    protected AppTest(Backend backend)
    {
        Backend = backend;
        Phone = Phone.Start(TextWriter.Null);
    }

    protected Backend Backend { get; }
    protected Phone Phone { get; }

    protected void See(string text) =>
        Assert.True(Phone.WaitFor(() => Phone.Screen().Contains(text)), $"'{text}' not on screen:\n{Phone.Screen()}");

    protected void SeeNot(string text)
    {
        Phone.Settle();
        Assert.DoesNotContain(text, Phone.Screen());
    }

    protected void Wait(Func<bool> condition) =>
        Assert.True(Phone.WaitFor(condition), Phone.Screen() + "\nalerts: " + string.Join("\n", Phone.Alerts));

    protected void SignIn(string username, string password)
    {
        Phone.Go("//LoginPage");
        See("LoginButton");
        Phone.Type("UsernameEntry", username);
        Phone.Type("PasswordEntry", password);
        Phone.Tap("LoginButton");
        Wait(() => Phone.Flyout().Contains("//LogoutRoute") && Phone.CurrentPage is MainPage);
    }

    protected void Search(string country, string city, string text)
    {
        Phone.Pick("CountryPicker", country);
        Phone.Pick("CityPicker", city);
        Phone.Type("SearchEntry", text);
        Phone.Tap("بحث");
        Phone.Settle();
    }
}
