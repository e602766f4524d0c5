/*
 * Turns each backend call into one request on a static HttpClient that every instance shares. GET
 * routes build their query through Route, and POST routes serialize an anonymous object through
 * Post. Each answer then goes to one of three readers, all of which dispose the response:
 * ReadAsync and EnsureAsync throw on a non-success status, while ReadOrNullAsync gives null
 * instead. Both writing and reading use JsonOptions.
 */
using System.Net.Http.Json;
using System.Text.Json;
using RenbeMex.APIs;
using RenbeMex.Models;

namespace RenbeMex.Classes
{
    /// <summary>
    /// Plain HTTP calls on the backend's routes: GET takes query parameters, POST a JSON body. A
    /// non-success answer is null for a nullable result and an exception otherwise.
    /// </summary>
    public class ApiService : IApiService
    {
        /// <summary>
        /// Web defaults write camelCase names and read them ignoring case, so a reply key adId
        /// fills Ad.AdId.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

        // The backend's address comes from RENBEMEX_API_URL, so a run can point it at this machine.
        private static readonly HttpClient Http = new()
        {
            BaseAddress = new Uri(Environment.GetEnvironmentVariable("RENBEMEX_API_URL") ?? "https://ads.example/")
        };

        /// <summary>
        /// Leaves out null values; the device id from Helper is already escaped, the others are
        /// escaped here.
        /// </summary>
        private static string Route(string path, params (string Name, object? Value)[] parameters)
        {
            // A nullable int with no value boxes to null and is dropped like any other null. Other
            // values go through ToString and EscapeDataString, except the one named exactly
            // deviceId, which goes in as given. Example: ("search", "a b") gives search=a%20b.
            var query = parameters
                .Where(p => p.Value != null)
                .Select(p => $"{p.Name}={(p.Name == "deviceId" ? p.Value : Uri.EscapeDataString(p.Value.ToString()))}");
            // The "?" is added even when every value was dropped, so the path then ends in a bare
            // "?".
            return path + "?" + string.Join("&", query);
        }

        private static async Task<T> ReadAsync<T>(HttpResponseMessage response)
        {
            using (response)
            {
                // Throws HttpRequestException before the body is read, so a failed call never
                // yields a default int.
                response.EnsureSuccessStatusCode();
                return await response.Content.ReadFromJsonAsync<T>(JsonOptions);
            }
        }

        private static async Task<T?> ReadOrNullAsync<T>(HttpResponseMessage response) where T : class
        {
            using (response)
            {
                // On success the body must be JSON of type T, so a string result needs a quoted
                // JSON string. A JSON null body also gives null, so null alone does not prove that
                // the call failed.
                return response.IsSuccessStatusCode ? await response.Content.ReadFromJsonAsync<T>(JsonOptions) : null;
            }
        }

        private static async Task EnsureAsync(HttpResponseMessage response)
        {
            using (response)
            {
                // Only the status matters; any body is dropped unread along with the response.
                response.EnsureSuccessStatusCode();
            }
        }

        /// <summary>
        /// The relative path is resolved against BaseAddress, so a base address that has a path
        /// needs its trailing slash or it loses its last segment.
        /// </summary>
        private static Task<HttpResponseMessage> Post(string path, object body) => Http.PostAsJsonAsync(path, body, JsonOptions);

        public async Task<List<City>?> GetCitiesAsync(string deviceId, int? parentCityId = null) =>
            await ReadOrNullAsync<List<City>>(await Http.GetAsync(Route("api/city/GetCities", ("deviceId", deviceId), ("parentCityId", parentCityId))));

        /// <summary>
        /// A refused login gives null here, and AuthService.LoginAsync treats that, like an empty
        /// key, as a failed login.
        /// </summary>
        public async Task<string?> LoginAsync(string username, string password, string deviceId) =>
            await ReadOrNullAsync<string>(await Http.GetAsync(Route("api/user/Login", ("username", username), ("password", password), ("deviceId", deviceId))));

        /// <summary>
        /// A non-success status throws instead of returning, so callers must catch it to carry on.
        /// </summary>
        public async Task LogoutAsync(string key, string deviceId) =>
            await EnsureAsync(await Http.GetAsync(Route("api/user/Logout", ("key", key), ("deviceId", deviceId))));

        public async Task<Fast?> GetFastAsync(string key, string deviceId, int? id, string? search) =>
            await ReadOrNullAsync<Fast>(await Http.GetAsync(Route("api/user/GetFast", ("key", key), ("deviceId", deviceId), ("id", id), ("search", search))));

        public async Task<AdRespons?> GetAdsAsync(string key, string deviceId, int? cityId, string? search) =>
            await ReadOrNullAsync<AdRespons>(await Http.GetAsync(Route("api/ad/GetAds", ("key", key), ("deviceId", deviceId), ("cityId", cityId), ("search", search))));

        /// <summary>
        /// adId is part of the path, so only key and deviceId go in the query.
        /// </summary>
        public async Task<Ad?> GetAdAsync(string key, string deviceId, int adId) =>
            await ReadOrNullAsync<Ad>(await Http.GetAsync(Route($"api/ad/GetAd/{adId}", ("key", key), ("deviceId", deviceId))));

        public async Task<Ad?> GetAdByKeyAsync(string key, string deviceId) =>
            await ReadOrNullAsync<Ad>(await Http.GetAsync(Route("api/ad/GetAdByKey", ("key", key), ("deviceId", deviceId))));

        public async Task<List<Ahmads>?> GetAhmadAsync(string key, string deviceId) =>
            await ReadOrNullAsync<List<Ahmads>>(await Http.GetAsync(Route("api/ad/GetAhmad", ("key", key), ("deviceId", deviceId))));

        /// <summary>
        /// The anonymous object's member names become the JSON keys, so renaming a parameter
        /// changes what the backend receives.
        /// </summary>
        public async Task<int> CreateNewAccountAsync(string deviceId, string username, string firstname, string lastname, string email, string password) =>
            await ReadAsync<int>(await Post("api/user/CreateNewAccount", new { deviceId, username, firstname, lastname, email, password }));

        public async Task AdEditAsync(string key, string deviceId, Ad ad, string firstname, string lastname) =>
            await EnsureAsync(await Post("api/ad/AdEdit", new { key, deviceId, ad, firstname, lastname }));

        public async Task<int> RecoveryAsync(string email, string deviceId) =>
            await ReadAsync<int>(await Post("api/user/Recovery", new { email, deviceId }));

        public async Task<int> ChangePasswordAsync(string key, string deviceId, string oldPassword, string newPassword) =>
            await ReadAsync<int>(await Post("api/user/ChangePassword", new { key, deviceId, oldPassword, newPassword }));

        /// <summary>
        /// This POST is read as a nullable string, so a non-success status gives null rather than
        /// throwing.
        /// </summary>
        public async Task<string?> DeleteAccountByKeyAsync(string key, string deviceId) =>
            await ReadOrNullAsync<string>(await Post("api/user/DeleteAccountByKey", new { key, deviceId }));

        public async Task ReportAsync(string key, string deviceId, int adId, string note) =>
            await EnsureAsync(await Post("api/user/Report", new { key, deviceId, adId, note }));

        public async Task RateAsync(string key, string deviceId, int adId, int amount) =>
            await EnsureAsync(await Post("api/user/Rate", new { key, deviceId, adId, amount }));

        public async Task<int> CheckRecoveryAsync(string recoveryKey) =>
            await ReadAsync<int>(await Http.GetAsync(Route("api/user/CheckRecovery", ("recoveryKey", recoveryKey))));

        public async Task SetNewPasswordAsync(string recoveryKey, string newPassword) =>
            await EnsureAsync(await Post("api/user/SetNewPassword", new { recoveryKey, newPassword }));

        public async Task<List<PublicAddSmall>?> GetAllPublicAdsAsync(string deviceId) =>
            await ReadOrNullAsync<List<PublicAddSmall>>(await Http.GetAsync(Route("api/publicad/GetAllPublicAds", ("deviceId", deviceId))));

        /// <summary>
        /// The one route built without Route, so it carries no query string and no device id.
        /// </summary>
        public async Task<PublicAd?> GetPublicAdAsync(int publicAdId) =>
            await ReadOrNullAsync<PublicAd>(await Http.GetAsync($"api/publicad/GetPublicAd/{publicAdId}"));

        /// <summary>
        /// All fields travel in a GET query string, and Route drops each null one, so only the
        /// fields given reach the backend.
        /// </summary>
        public async Task AddPublicAdAsync(string deviceId, string? facebook, string? gps, string? instagram, string? mobile, string? linkedIn,
            string? info, string? phone, string? title, string? twitter, string? youtube, int? cityId, string? email) =>
            await EnsureAsync(await Http.GetAsync(Route("api/publicad/AddPublicAd", ("deviceId", deviceId), ("facebook", facebook), ("gps", gps),
                ("instagram", instagram), ("mobile", mobile), ("linkedIn", linkedIn), ("info", info), ("phone", phone), ("title", title),
                ("twitter", twitter), ("youtube", youtube), ("cityId", cityId), ("email", email))));

        public async Task<string?> GetMainComm(string deviceId) =>
            await ReadOrNullAsync<string>(await Http.GetAsync(Route("api/ad/GetMainComm", ("deviceId", deviceId))));
    }
}
