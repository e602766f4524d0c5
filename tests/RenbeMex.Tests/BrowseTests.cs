/*
 * Checks browsing as a guest or a signed-in user: the home page, search, commercials, ad details,
 * rating, complaints and site links. Each check reads the screen, the opened links or the view
 * model, and compares with the backend store shared by the collection. Search in AppTest picks a
 * country and city, types the text, taps the search button and settles.
 */
using RenbeMex.Forms;
using Xunit;

namespace RenbeMex.Tests;

/// <summary>Start, browsing and search, the commercial, ad details and the site link.</summary>
public class BrowseTests : AppTest
{
    public BrowseTests(Backend backend) : base(backend)
    {
    }

    [Fact]
    public void Start_OpensHomeWithCountriesAndGuestMenu()
    {
        See("[CountryPicker] (اختر الدولة) of 2");
        var flyout = Phone.Flyout();
        Assert.Contains("//LoginPage", flyout);
        Assert.Contains("//NewAccount", flyout);
        Assert.DoesNotContain("//MyAd", flyout);

        // Assert.Equal compares in order, so the opened addresses must follow the order of the
        // taps.
        Phone.Tap("devstudio.example");
        Phone.Tap("\\uF09A");
        Phone.Tap("\\uF167");
        Wait(() => Phone.Opened.Count == 3);
        Assert.Equal(new[] { "https://devstudio.example", "https://www.facebook.com/examplepage", "https://www.youtube.com/@examplechannel" }, Phone.Opened);
    }

    [Fact]
    public void Search_ListsShownAdsOfTheCityByRank_AndScrollShowsGoTop()
    {
        Search("سوريا", "دمشق", "pizza");
        // Rank 8 before rank 5; the hidden ad and the other city's are left out.
        See("1. بيتزا روما");
        See("2. مطعم الشام");
        // GetAds keeps only shown ads of the chosen city whose title, note or keyword contains the
        // text ignoring case, highest Rank first.
        Assert.DoesNotContain("3.", Phone.Screen());

        SeeNot("GoTopButton");
        Phone.Scroll(300);
        See("[GoTopButton]");
    }

    [Fact]
    public void Search_WithEmptyTextSendsNothing_AndNoMatchShowsTheServerMessage()
    {
        // An empty text would match every shown ad of the city on the server, since Contains of an
        // empty string is true, so no results and no alert mean the app sent no request.
        Search("سوريا", "دمشق", "");
        SeeNot("1. ");
        Assert.Empty(Phone.Alerts);

        Phone.Type("SearchEntry", "zzz");
        Phone.Tap("بحث");
        Wait(() => Phone.Alerts.Contains("تنبيه: لا توجد نتائج مطابقة للبحث"));
    }

    [Fact]
    public void Commercial_FromHomeAndFromSearch_OpensItsTarget()
    {
        See("[CommercialImageButton]");
        Phone.Tap("✕ إغلاق");
        // A search in a city without a commercial leaves the home one tappable when it shows again.
        Search("سوريا", "حلب", "pizza");
        // GetAds gives a null commercial for a city without one; the home page shows the main one
        // from GetMainComm again.
        SeeNot("CommercialImageButton");
        Phone.Go("//LoginPage");
        Wait(() => Phone.CurrentPage is Forms.LoginPage);
        Phone.Go("//MainPage");
        See("[CommercialImageButton]");
        Phone.Tap("CommercialImageButton");
        Wait(() => Phone.Opened.Contains("https://ads.example/offer"));

        Search("سوريا", "دمشق", "pizza");
        See("[CommercialImageButton]");
        Phone.Tap("CommercialImageButton");
        Wait(() => Phone.Opened.Contains("https://ads.example/damascus-offer"));
    }

    [Fact]
    public void AdDetail_ContactsOpen_AndRatingIsRefusedToGuests()
    {
        Search("سوريا", "دمشق", "pizza");
        Phone.Select(2);
        See("PAGE AdDetail \"مطعم الشام\"");
        Phone.Tap("\\uF095");
        Phone.Tap("\\uF0E0");
        Phone.Tap("\\uF0AC");
        Wait(() => Phone.Opened.Count == 3);
        // The server fills UEmail only where the ad's Email flag is set, so the mail link needs
        // that flag on.
        Assert.Equal(new[] { "tel:0111234567", "mailto:ahmad@mail.example", "https://maps.example/?q=33.51,36.29" }, Phone.Opened);

        See("button \\uF005 4 (disabled)");
        See("يجب تسجيل الدخول للتقييم");
        See("يجب تسجيل الدخول للإبلاغ عن مشكلة");
    }

    [Fact]
    public void AdDetail_SignedInVoteMovesTheAverage_AndComplaintIsStored()
    {
        SignIn("ahmad", "secret1");
        Search("سوريا", "دمشق", "خبز");
        Phone.Select(1);
        See("PAGE AdDetail \"مخبز الحي\"");
        // Read before voting since the store lives across tests; Rate becomes (Rate × Count +
        // vote) / (Count + 1), e.g. 4.0 over 1 vote plus a 4 gives 4.0.
        var ad = Backend.Store.Ads.Single(a => a.AdId == 3);
        var (rate, count) = (ad.Rate, ad.Count);
        var model = (AdDetailViewModel)Phone.CurrentPage.BindingContext;

        Wait(() => model.CanRate);
        Phone.Tap("\\uF005 4");
        See("شكراً لك! تم حفظ تقييمك (4/5) بنجاح.");
        Assert.Equal((rate * count + 4) / (count + 1), ad.Rate);
        Assert.Equal(count + 1, ad.Count);
        // The user's own stars are gold whatever the average; one vote is all.
        Assert.Equal(Colors.Gold, Phone.Ui.Invoke(() => model.Star4Color));
        Assert.Equal(Colors.Gray, Phone.Ui.Invoke(() => model.Star5Color));
        See("button \\uF005 1 (disabled)");

        Phone.Tap("إرسال الشكوى");
        See("الرجاء إدخال تفاصيل المشكلة");
        Phone.Type("أدخل تفاصيل المشكلة...", "الهاتف لا يجيب");
        Phone.Tap("إرسال الشكوى");
        See("شكراً لك! تم إرسال شكواك بنجاح.");
        Assert.Contains(Backend.Store.Reports, r => r.AdId == 3 && r.Note == "الهاتف لا يجيب");
    }

    [Fact]
    public void StarColours_FollowTheAverageWithinHalfAPoint()
    {
        Search("سوريا", "دمشق", "pizza");
        Phone.Select(1);
        See("PAGE AdDetail \"بيتزا روما\"");
        var model = (AdDetailViewModel)Phone.CurrentPage.BindingContext;
        var rate = Backend.Store.Ads.Single(a => a.AdId == 2).Rate;
        Assert.Equal(3.5m, rate);
        // With an average of 3.5, star 4 lies half a point above and is still gold (#FFD700 is
        // Colors.Gold); star 5, 1.5 above, is gray.
        Assert.Equal(Colors.Gold, Phone.Ui.Invoke(() => model.Star3Color));
        Assert.Equal(Color.FromArgb("#FFD700"), Phone.Ui.Invoke(() => model.Star4Color));
        Assert.Equal(Colors.Gray, Phone.Ui.Invoke(() => model.Star5Color));
    }

    [Fact]
    public void SiteLink_SelectsCountryAndCityAndSearches()
    {
        See("[CountryPicker] (اختر الدولة) of 2");
        Phone.Link("https://ads.example/index/pizza/12");
        See("[CityPicker] حلب");
        See("[CountryPicker] سوريا");
        See("[SearchEntry] pizza");
        See("1. بيتزا حلب");

        // The link was handled once: coming back to the page does not run it again.
        Phone.Type("SearchEntry", "خبز");
        Phone.Go("//LoginPage");
        Wait(() => Phone.CurrentPage is LoginPage);
        Phone.Go("//MainPage");
        Wait(() => Phone.CurrentPage is MainPage);
        SeeNot("[SearchEntry] pizza");
    }
}
