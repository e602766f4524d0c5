using RenbeMex.Models;

namespace RenbeMex.APIs
{
    /// <summary>
    /// Client contract for the web backend. Most calls take the device id, and calls made for a
    /// signed-in user also take the session key returned by LoginAsync. A null result on a nullable
    /// return type means no data was obtained.
    /// </summary>
    public interface IApiService
    {
        /// <summary>
        /// נתיב GET: /api/city/GetCities
        /// מביא רשימת ערים
        /// </summary>
        Task<List<City>?> GetCitiesAsync(string deviceId, int? parentCityId = null);

        /// <summary>
        /// נתיב Get: /api/user/Login
        /// מבצע כניסת יוזר למערכת באמצעות מייל וסיסמא
        /// </summary>
        Task<string?> LoginAsync(string username, string password , string deviceId);

        /// <summary>
        /// נתיב Get: /api/user/Logout
        /// מנתק את היוזר מהמערכת
        /// </summary>
        Task LogoutAsync(string key, string deviceId);

        /// <summary>
        /// נתיב GET: /api/user/GetFast
        /// עבור לשונית "גלוי, חבר, אני מנויים" כדי להציג כמות מודעות מתאימה
        /// </summary>
        Task<Fast?> GetFastAsync(string key,string deviceId,int? id, string? search);

        /// <summary>
        /// נתיב GET: /api/ad/GetAds
        /// מקבל אובייקט AdRespons המכיל את מילות החיפוש שבהן נשתמש בשליפת המודעות
        /// </summary>
        Task<AdRespons?> GetAdsAsync(string key, string deviceId, int? cityId, string? search);

        /// <summary>
        /// נתיב GET: /api/ad/GetAd/{adId}
        /// שימוש:
        /// מהמאגר, אם קיים,
        /// במצב מודעה מועדפת, יצירת קשר, מודעות שלי
        /// </summary>
        Task<Ad?> GetAdAsync(string key,string deviceId, int adId);
        /// <summary>
        /// נתיב GET: /api/ad/GetAdByKey
        /// שימוש אוטומטי בהתחלת האפליקציה
        /// </summary>
        Task<Ad?> GetAdByKeyAsync(string key, string deviceId);

        /// <summary>
        /// נתיב GET: /api/ad/GetAhmad
        /// להביא את גוש מודעות "אחמד"
        /// </summary>
        Task<List<Ahmads>?> GetAhmadAsync(string key, string deviceId);

        /// <summary>
        /// נתיב POST: /api/user/CreateNewAccount
        /// יצירת משתמש וקבלת המפתח, במידה והמפתח תקין יופנה לחלון ראשי
        /// </summary>
        Task<int> CreateNewAccountAsync(
    string deviceId,
    string username,
    string firstname,
    string lastname,
    string email,
    string password);

        /// <summary>
        /// נתיב: POST /api/ad/AdEdit
        /// עריכת מודעה קיימת
        /// </summary>
        Task AdEditAsync(
            string key,
            string deviceId,
            Ad ad,
            string firstname,
            string lastname);

        /// <summary>
        /// נתיב: POST /api/user/Recovery
        /// שליחת מייל שחזור סיסמה
        /// </summary>
        Task<int> RecoveryAsync(string email, string deviceId);

        /// <summary>
        /// נתיב: POST /api/user/ChangePassword
        /// שינוי סיסמת המשתמש
        /// </summary>
        Task<int> ChangePasswordAsync(
            string key,
            string deviceId,
            string oldPassword,
            string newPassword);

        /// <summary>
        /// נתיב: POST /api/user/DeleteAccountByKey
        /// מחיקת משתמש לפי key
        /// </summary>
        Task<string?> DeleteAccountByKeyAsync(
            string key,
            string deviceId);

        /// <summary>
        /// נתיב: POST /api/user/Report
        /// דיווח על מודעה
        /// </summary>
        Task ReportAsync(
    string key,
    string deviceId,
    int adId,
    string note);

        /// <summary>
        /// נתיב: POST /api/user/Rate
        /// דירוג מודעה
        /// </summary>
        Task RateAsync(
    string key,
    string deviceId,
    int adId,
    int amount);

        /// <summary>
        /// נתיב: GET /api/user/CheckRecovery
        /// בדיקת recoveryKey (ששלחת במייל) על ידי המשתמש
        /// </summary>
        Task<int> CheckRecoveryAsync(string recoveryKey);

        /// <summary>
        /// נתיב: POST /api/user/SetNewPassword
        /// החלפת סיסמה לפי recoveryKey
        /// </summary>
        Task SetNewPasswordAsync(
            string recoveryKey,
            string newPassword);

        /// <summary>
        /// נתיב: GET /api/publicad/GetAllPublicAds
        /// השבת כל מודעות ה־PublicAd
        /// </summary>
        Task<List<PublicAddSmall>?> GetAllPublicAdsAsync(string deviceId);

        /// <summary>
        /// נתיב: GET /api/publicad/GetPublicAd/{publicAdId}
        /// השבת כמה פרטים על PublicAd לפי publicAdId
        /// </summary>
        Task<PublicAd?> GetPublicAdAsync(int publicAdId);

        /// <summary>
        /// נתיב: GET /api/publicad/AddPublicAd
        /// </summary>
        Task AddPublicAdAsync(
        string deviceId,
        string? facebook,
        string? gps,
        string? instagram,
        string? mobile,
        string? linkedIn,
        string? info,
        string? phone,
        string? title,
        string? twitter,
        string? youtube,
        int? cityId,
        string? email);

        /// <summary>
        /// ניהול
        /// </summary>
        Task<string?> GetMainComm(string deviceId);

    }
}
