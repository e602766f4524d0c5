/*
 * Drives the app through a simulated phone against a test backend to check the signed-in user's ad
 * page: editing and saving, reloading the saved city, the cancel confirmation, deleting the
 * account, and the keyword list. Each test creates a fresh user, signs in with a fixed password
 * and opens the page through OpenMyAd. Assertions read both the rendered screen and the backend
 * store.
 */
using Xunit;

namespace RenbeMex.Tests;

/// <summary>The signed-in user's own ad, and deleting the account.</summary>
public class MyAdTests : AppTest
{
    public MyAdTests(Backend backend) : base(backend)
    {
    }

    [Fact]
    public void MyAd_EditsAndSavesTheAd_ReloadsItsCity_CancelsAndDeletesTheAccount()
    {
        var user = Backend.NewUser();
        SignIn(user.Username, "secret1");
        OpenMyAd();
        // A new account's ad is under review and lacks a city and a contact.
        Wait(() => Phone.Alerts.Contains("حالة الإعلان: إعلانك قيد المراجعة ولم يتم تأكيده بعد"));
        Wait(() => Phone.Alerts.Any(a => a.StartsWith("ملاحظة مهمة")));
        See("[UEmailEntry] " + user.Email);
        See("لم يتم تحديد مدينة");

        Phone.Type("TitleEntry", "حلاق سامي");
        Phone.Type("NoteEntry", "قص شعر");
        Phone.Type("PhoneEntry", "0110000000");
        Phone.Type("NewKeywordEntry", "حلاقة");
        Phone.Tap("إضافة");
        Phone.Pick("CountryPicker", "سوريا");
        // Picking a country must first refill the city picker with its three choices, or the city
        // pick could land on an empty or stale list.
        Wait(() => Phone.Screen().Contains("[CityPicker] (اختر المدينة) of 3"));
        Phone.Pick("CityPicker", "حمص");
        Phone.Tap("حفظ");
        Wait(() => Phone.CurrentPage is MainPage);
        var ad = Backend.Store.Ads.Single(a => a.UserId == user.UserId);
        Assert.Equal(("حلاق سامي", "قص شعر", "0110000000", "حلاقة", 13), (ad.Title, ad.Note, ad.Phone, ad.Keyword, ad.CityId));

        OpenMyAd();
        See("label حمص");
        See("[CityPicker] حمص of 3");
        See("[TitleEntry] حلاق سامي");
        // Declining the cancel confirmation must keep the user on MyAd; the second tap accepts it
        // and returns to MainPage.
        Phone.AnswerYes = false;
        Phone.Tap("إلغاء");
        Wait(() => Phone.Alerts.Contains("تأكيد: هل تريد إلغاء التعديلات؟"));
        See("PAGE MyAd");
        Phone.AnswerYes = true;
        Phone.Tap("إلغاء");
        Wait(() => Phone.CurrentPage is MainPage);

        OpenMyAd();
        See("[TitleEntry] حلاق سامي");
        Phone.Tap("حذف الحساب");
        // Deletion is checked in the store and in the flyout, which must drop MyAd and offer the
        // login page.
        Wait(() => Phone.Alerts.Any(a => a.StartsWith("تم الحذف")) && Phone.CurrentPage is MainPage);
        Assert.DoesNotContain(user, Backend.Store.Users);
        Assert.DoesNotContain(ad, Backend.Store.Ads);
        Wait(() => Phone.Flyout().Contains("//LoginPage") && !Phone.Flyout().Contains("//MyAd"));
    }

    /// <summary>Opens the page and lets it load the ad before the user acts.</summary>
    private void OpenMyAd()
    {
        Phone.Go("//MyAd");
        // Acting before loading ends would let the loaded ad overwrite what the test types.
        Wait(() => Phone.CurrentPage is Forms.MyAd && !Phone.Screen().Contains("(loading)"));
    }

    [Fact]
    public void Keywords_AreTrimmedAddedOnceAndRemovedByTap()
    {
        var user = Backend.NewUser();
        SignIn(user.Username, "secret1");
        OpenMyAd();
        Phone.Type("NewKeywordEntry", "  شاي  ");
        Phone.Enter("NewKeywordEntry");
        // The padded word and this exact repeat must give one entry, so trimming happens before
        // the duplicate check.
        Phone.Type("NewKeywordEntry", "شاي");
        Phone.Tap("إضافة");
        Phone.Type("NewKeywordEntry", "Tea");
        Phone.Tap("إضافة");
        See("1. شاي");
        See("2. Tea");
        SeeNot("3. ");
        See("[NewKeywordEntry] (أضف كلمة مفتاحية)");

        // Tapping an entry removes it and renumbers the rest.
        Phone.Tap("شاي");
        See("1. Tea");
        SeeNot("2. ");
    }
}
