// Backend stand-in: the in-memory store behind stubs/Server, seeded from seed.json beside it.
using System.Text.Json;

namespace RenbeMex.Server;

public class City
{
    public int CityId { get; set; }
    public int? ParentCityId { get; set; }
    public string Name { get; set; } = "";
}

public class User
{
    public int UserId { get; set; }
    public string Username { get; set; } = "";
    public string Email { get; set; } = "";
    public string Password { get; set; } = "";
    public string? Firstname { get; set; }
    public string? Lastname { get; set; }
}

/// <summary>The ad as the app reads it; UserId stays on the server.</summary>
public class Ad
{
    public int AdId { get; set; }
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault)]
    public int? UserId { get; set; }
    public string? Title { get; set; }
    public string? Note { get; set; }
    public string? Phone { get; set; }
    public string? Mobile { get; set; }
    public bool Email { get; set; }
    public string? Facebook { get; set; }
    public string? Twitter { get; set; }
    public string? LinkedIn { get; set; }
    public string? Youtube { get; set; }
    public string? GPS { get; set; }
    public string? Instagram { get; set; }
    public string? Keyword { get; set; }
    public string? Firstname { get; set; }
    public string? Lastname { get; set; }
    public string? UEmail { get; set; }
    public string? City { get; set; }
    public int? CityId { get; set; }
    public int? ParentCityId { get; set; }
    public bool Show { get; set; }
    public decimal Rate { get; set; }
    public int Count { get; set; }
    public int Rank { get; set; }
}

public record Commercial(int? CityId, string ImageUrl, string TargetUrl);

public record Report(int UserId, int AdId, string Note);

public class Store
{
    public List<City> Cities { get; set; } = new();
    public List<User> Users { get; set; } = new();
    public List<Ad> Ads { get; set; } = new();
    public Commercial? MainCommercial { get; set; }
    public List<Commercial> CityCommercials { get; set; } = new();
    public List<Report> Reports { get; } = new();
    public Dictionary<string, int> Sessions { get; } = new();
    public Dictionary<string, int> RecoveryKeys { get; } = new();

    public static Store Load(string path) =>
        JsonSerializer.Deserialize<Store>(File.ReadAllText(path), new JsonSerializerOptions(JsonSerializerDefaults.Web))!;

    public User? UserOfKey(string? key) =>
        key != null && Sessions.TryGetValue(key, out var userId) ? Users.FirstOrDefault(u => u.UserId == userId) : null;

    /// <summary>
    /// A copy for the app, with the owner's names, the city's name and country, and the owner's
    /// e-mail where the ad shows it or the owner asks for it.
    /// </summary>
    public Ad View(Ad ad, bool forOwner = false)
    {
        var owner = Users.FirstOrDefault(u => u.UserId == ad.UserId);
        var city = Cities.FirstOrDefault(c => c.CityId == ad.CityId);
        var copy = JsonSerializer.Deserialize<Ad>(JsonSerializer.Serialize(ad))!;
        copy.UserId = null;
        copy.Firstname = owner?.Firstname;
        copy.Lastname = owner?.Lastname;
        copy.UEmail = owner != null && (ad.Email || forOwner) ? owner.Email : null;
        copy.City = city?.Name;
        copy.ParentCityId = city?.ParentCityId;
        return copy;
    }

    public static string NewKey() => Guid.NewGuid().ToString("N");
}
