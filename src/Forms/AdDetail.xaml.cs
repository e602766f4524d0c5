/*
 * Displays one ad: Shell navigation sets AdId from the query string, and each appearance reads the
 * device id and API key, checks the service and id, fetches the ad and binds it through a view
 * model, showing an alert on any failure.
 */
using RenbeMex.APIs;
using RenbeMex.Helpers;
using RenbeMex.Models;

namespace RenbeMex.Forms;

[QueryProperty(nameof(AdId), nameof(AdId))]
public partial class AdDetail : ContentPage
{
    
    private readonly IApiService _apiService;
    private AdDetailViewModel _viewModel;

    /// <summary>
    /// Set from the same-named query parameter; zero or negative values stop loading with an alert.
    /// </summary>
    public int AdId { get; set; }

    public AdDetail(IApiService apiService)
    {
        InitializeComponent();
        _apiService = apiService;
    }
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        
        var deviceId = await Helper.GetDeviceIdAsync();
        var apiKey = await Helper.GetApiKeyAsync();

       
        if (_apiService == null)
        {
            await DisplayAlert("خطأ", "خدمة API غير متوفرة", "موافق");
            return;
        }

        if (AdId <= 0)
        {
            await DisplayAlert("خطأ", "معرّف الإعلان غير صالح", "موافق");
            return;
        }

       
        var ad = await _apiService.GetAdAsync(apiKey, deviceId, AdId);

     
        if (ad != null)
        {
            _viewModel = new AdDetailViewModel(ad);

            BindingContext = _viewModel;
        }
        else
        {
            await DisplayAlert("خطأ", "لم يتم العثور على الإعلان", "موافق");
        }





    }

    protected override bool OnBackButtonPressed()
    {
        Shell.Current.GoToAsync("//MainPage");
        // Returning true consumes the press so the default back navigation does not also run.
        return true; 
    }
}
