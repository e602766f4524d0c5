// Backend stand-in: a small working replacement of the app's web backend, an ASP.NET Core minimal
// API over an in-memory store seeded from seed.json. Start:
//   dotnet run --project stubs/Server -- --urls http://127.0.0.1:5080
using RenbeMex.Server;

ServerApp.Build(args).Run();

public record NewAccountBody(string? DeviceId, string Username, string Firstname, string Lastname, string Email, string Password);
public record AdEditBody(string Key, string? DeviceId, Ad Ad, string? Firstname, string? Lastname);
public record RecoveryBody(string Email, string? DeviceId);
public record NewPasswordBody(string RecoveryKey, string NewPassword);
public record ChangePasswordBody(string Key, string? DeviceId, string OldPassword, string NewPassword);
public record KeyBody(string Key, string? DeviceId);
public record ReportBody(string Key, string? DeviceId, int AdId, string Note);
public record RateBody(string Key, string? DeviceId, int AdId, int Amount);

public static class ServerApp
{
    /// <summary>Builds the server from its command-line arguments (--urls among them).</summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var store = Store.Load(Path.Combine(AppContext.BaseDirectory, "seed.json"));
        builder.Services.AddSingleton(store);
        var app = builder.Build();

        // One request at a time reads or changes the store.
        var gate = new SemaphoreSlim(1, 1);
        app.Use(async (context, next) =>
        {
            await gate.WaitAsync();
            try { await next(); } finally { gate.Release(); }
        });

        app.MapGet("api/city/GetCities", (int? parentCityId) =>
            store.Cities.Where(c => c.ParentCityId == parentCityId).ToList());

        app.MapGet("api/user/Login", (string? username, string? password) =>
        {
            var user = store.Users.FirstOrDefault(u =>
                (string.Equals(u.Username, username, StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(u.Email, username, StringComparison.OrdinalIgnoreCase)) && u.Password == password);
            if (user == null) return Results.Unauthorized();
            var key = Store.NewKey();
            store.Sessions[key] = user.UserId;
            return Results.Json(key);
        });

        app.MapGet("api/user/Logout", (string? key) =>
            key != null && store.Sessions.Remove(key) ? Results.Ok() : Results.Unauthorized());

        app.MapGet("api/ad/GetAds", (int? cityId, string? search) =>
        {
            var text = search?.Trim() ?? "";
            var ads = store.Ads
                .Where(a => a.Show && (cityId == null || a.CityId == cityId))
                .Where(a => new[] { a.Title, a.Note, a.Keyword }.Any(f => f != null && f.Contains(text, StringComparison.OrdinalIgnoreCase)))
                .OrderByDescending(a => a.Rank)
                .Select(a => store.View(a))
                .ToList();
            var commercial = store.CityCommercials.FirstOrDefault(c => c.CityId == cityId);
            return new
            {
                ads,
                message = ads.Count == 0 ? "لا توجد نتائج مطابقة للبحث" : null,
                commImage = commercial?.ImageUrl,
                commURL = commercial?.TargetUrl
            };
        });

        app.MapGet("api/ad/GetAd/{adId:int}", (int adId) =>
        {
            var ad = store.Ads.FirstOrDefault(a => a.AdId == adId && a.Show);
            return ad == null ? Results.NotFound() : Results.Json(store.View(ad));
        });

        app.MapGet("api/ad/GetAdByKey", (string? key) =>
        {
            var user = store.UserOfKey(key);
            if (user == null) return Results.Unauthorized();
            var ad = store.Ads.FirstOrDefault(a => a.UserId == user.UserId);
            return ad == null ? Results.NotFound() : Results.Json(store.View(ad, forOwner: true));
        });

        app.MapGet("api/ad/GetMainComm", () =>
            store.MainCommercial == null ? Results.NotFound() : Results.Json($"{store.MainCommercial.ImageUrl};{store.MainCommercial.TargetUrl}"));

        app.MapPost("api/user/CreateNewAccount", (NewAccountBody body) =>
        {
            if (store.Users.Any(u => string.Equals(u.Username, body.Username, StringComparison.OrdinalIgnoreCase))) return 1;
            if (store.Users.Any(u => string.Equals(u.Email, body.Email, StringComparison.OrdinalIgnoreCase))) return 2;
            var user = new User
            {
                UserId = store.Users.Select(u => u.UserId).DefaultIfEmpty().Max() + 1,
                Username = body.Username, Firstname = body.Firstname, Lastname = body.Lastname,
                Email = body.Email, Password = body.Password
            };
            store.Users.Add(user);
            // Every account owns one ad, empty and not shown until it is reviewed.
            store.Ads.Add(new Ad { AdId = store.Ads.Select(a => a.AdId).DefaultIfEmpty().Max() + 1, UserId = user.UserId });
            return 0;
        });

        app.MapPost("api/ad/AdEdit", (AdEditBody body) =>
        {
            var user = store.UserOfKey(body.Key);
            var ad = store.Ads.FirstOrDefault(a => a.UserId == user?.UserId);
            if (user == null || ad == null) return Results.Unauthorized();
            var edit = body.Ad;
            (ad.Title, ad.Note, ad.Phone, ad.Mobile, ad.Email) = (edit.Title, edit.Note, edit.Phone, edit.Mobile, edit.Email);
            (ad.Facebook, ad.Twitter, ad.LinkedIn, ad.Youtube) = (edit.Facebook, edit.Twitter, edit.LinkedIn, edit.Youtube);
            (ad.GPS, ad.Instagram, ad.Keyword) = (edit.GPS, edit.Instagram, edit.Keyword);
            if (store.Cities.Any(c => c.CityId == edit.CityId && c.ParentCityId != null)) ad.CityId = edit.CityId;
            (user.Firstname, user.Lastname) = (body.Firstname, body.Lastname);
            return Results.Ok();
        });

        app.MapPost("api/user/Recovery", (RecoveryBody body) =>
        {
            var user = store.Users.FirstOrDefault(u => string.Equals(u.Email, body.Email, StringComparison.OrdinalIgnoreCase));
            if (user == null) return 0;
            var key = Store.NewKey();
            store.RecoveryKeys[key] = user.UserId;
            Console.WriteLine($"MAIL to {user.Email}: set a new password at https://ads.example/recovery?k={key}");
            return 1;
        });

        app.MapGet("api/user/CheckRecovery", (string? recoveryKey) =>
            recoveryKey != null && store.RecoveryKeys.ContainsKey(recoveryKey) ? 1 : 0);

        app.MapPost("api/user/SetNewPassword", (NewPasswordBody body) =>
        {
            if (!store.RecoveryKeys.Remove(body.RecoveryKey, out var userId)) return Results.BadRequest();
            store.Users.First(u => u.UserId == userId).Password = body.NewPassword;
            return Results.Ok();
        });

        app.MapPost("api/user/ChangePassword", (ChangePasswordBody body) =>
        {
            var user = store.UserOfKey(body.Key);
            if (user == null) return -1;
            if (user.Password != body.OldPassword) return 0;
            user.Password = body.NewPassword;
            return 1;
        });

        app.MapPost("api/user/DeleteAccountByKey", (KeyBody body) =>
        {
            var user = store.UserOfKey(body.Key);
            if (user == null) return Results.Unauthorized();
            store.Users.Remove(user);
            store.Ads.RemoveAll(a => a.UserId == user.UserId);
            foreach (var key in store.Sessions.Where(s => s.Value == user.UserId).Select(s => s.Key).ToList())
                store.Sessions.Remove(key);
            return Results.Json("done");
        });

        app.MapPost("api/user/Report", (ReportBody body) =>
        {
            var user = store.UserOfKey(body.Key);
            if (user == null) return Results.Unauthorized();
            if (store.Ads.All(a => a.AdId != body.AdId) || string.IsNullOrWhiteSpace(body.Note)) return Results.BadRequest();
            store.Reports.Add(new Report(user.UserId, body.AdId, body.Note));
            return Results.Ok();
        });

        app.MapPost("api/user/Rate", (RateBody body) =>
        {
            var ad = store.Ads.FirstOrDefault(a => a.AdId == body.AdId);
            if (store.UserOfKey(body.Key) == null) return Results.Unauthorized();
            if (ad == null || body.Amount < 1 || body.Amount > 5) return Results.BadRequest();
            ad.Rate = (ad.Rate * ad.Count + body.Amount) / (ad.Count + 1);
            ad.Count++;
            return Results.Ok();
        });

        return app;
    }
}
