/*
 * A page lets the user pick a country and then a city from two pickers, type search text, and list
 * the matching ads from the API service. Choosing an ad opens its detail route. The country list
 * starts loading in the constructor, and picking a country fetches that country's cities while a
 * loading flag is set, which the deep-link path polls. Deep links arrive through MessagingCenter
 * and are either processed at once on the dispatcher or kept as pending for OnAppearing, which
 * first fetches and shows the commercial overlay. A link of the form /index/{text}/{id} is
 * resolved to a country or city, sets the pickers and search entry, and runs the same search as
 * the button.
 */
using System.Collections.ObjectModel;
using RenbeMex.Helpers;
using RenbeMex.Models;
using RenbeMex.APIs;
using System.Linq;

namespace RenbeMex
{
    public partial class MainPage : ContentPage
    {
        private readonly IApiService _apiService;
        /// <summary>
        /// Set by the country picker handler and by ProcessDeepLink; the handler compares it after
        /// its await to tell whether its answer is still current.
        /// </summary>
        private City _selectedCountry;
        /// <summary>
        /// Null after every country change until a city is picked; PerformSearch refuses to run
        /// without it unless the text starts with "b ".
        /// </summary>
        private City _selectedCity;
        /// <summary>
        /// Busy guard: a deep link that arrives while another is being processed is dropped, not
        /// queued, and the flag is cleared in ProcessDeepLink's finally.
        /// </summary>
        private bool _isProcessingDeepLink = false;
        /// <summary>
        /// True from the start of a country pick's city fetch until its list is filled;
        /// WaitForCitiesToLoad polls it.
        /// </summary>
        private bool _isLoadingCities = false;
        /// <summary>
        /// Filled by the message handler and consumed either there, when the page is loaded, or by
        /// the next OnAppearing.
        /// </summary>
        private Uri _pendingDeepLink = null;

        /// <summary>
        /// Bound through BindingContext = this; filled from GetCitiesAsync called with only the
        /// device id, sorted by name.
        /// </summary>
        public ObservableCollection<City> Countries { get; set; } = new();
        public ObservableCollection<City> Cities { get; set; } = new();
        public ObservableCollection<Ad> Ads { get; set; } = new();

        // إضافة متغيرات لرابط الإعلان ورابط الهدف
        private string _commercialImageUrl = "";
        /// <summary>
        /// Replaced in OnAppearing only when the API returns at least two semicolon-separated
        /// parts; otherwise the previous values go to the overlay again.
        /// </summary>
        private string _commercialTargetUrl = "";

        /// <summary>
        /// LoadCountries is not awaited, so the constructor returns while countries may still be
        /// loading; ProcessDeepLink reloads them if Countries is still empty when it runs.
        /// </summary>
        public MainPage(IApiService apiService)
        {
            InitializeComponent();
            _apiService = apiService;
            BindingContext = this;
            LoadCountries();

            // الاشتراك في حدث النقر على الإعلان
            CommercialOverlay.UrlClicked -= OnCommercialUrlClicked;
            // Removing before adding keeps at most one handler attached; PerformSearch repeats the
            // same pair before it shows a commercial.
            CommercialOverlay.UrlClicked += OnCommercialUrlClicked;

            // The close handler only logs.
            CommercialOverlay.Closed += OnCommercialClosed;

            // Subscribe to deep link events
            MessagingCenter.Subscribe<App, Uri>(this, "DeepLinkReceived", (sender, uri) =>
            {
                // Save the pending deep link
                _pendingDeepLink = uri;

                // If the page is already loaded, process immediately
                if (IsLoaded)
                {
                    // Runs on the dispatcher because the message can arrive off the UI thread, and
                    // ProcessDeepLink touches pickers and overlays. The link is handled here, so
                    // it is no longer pending for the next OnAppearing.
                    _pendingDeepLink = null;
                    Dispatcher.DispatchAsync(async () => await ProcessDeepLink(uri));
                }
            });
        }

        /// <summary>
        /// The steps run in order: refresh the commercial URLs from the API, await the overlay's
        /// check and display, then process any pending deep link. A failed API call only logs, and
        /// the overlay still gets the earlier URLs.
        /// </summary>
        protected override async void OnAppearing()
        {
            base.OnAppearing();

            Console.WriteLine("OnAppearing - Loading commercial from: " + _commercialImageUrl);

            // احصل على محتوى API
            try
            {
                string deviceId = await Helper.GetDeviceIdAsync();
                var apiComm = await _apiService.GetMainComm(deviceId);

                if (!string.IsNullOrEmpty(apiComm) && apiComm != "error")
                {
                    var parts = apiComm.Split(';');
                    if (parts.Length >= 2)
                    {
                        _commercialImageUrl = parts[0];
                        _commercialTargetUrl = parts[1];
                        Console.WriteLine($"Updated from API - Image: {_commercialImageUrl}, Target: {_commercialTargetUrl}");
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error getting commercial from API: {ex.Message}");
            }

            // الآن حمّل الإعلان
            await CommercialOverlay.CheckAndDisplayCommercial(_commercialImageUrl, _commercialTargetUrl);

            // If there's a pending deep link, process it now
            if (_pendingDeepLink != null)
            {
                // The link is cleared only after processing finishes.
                await ProcessDeepLink(_pendingDeepLink);
                _pendingDeepLink = null;
            }
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
        }

        /// <summary>
        /// Both paths return without doing anything; deep links are handled by the message handler
        /// and OnAppearing.
        /// </summary>
        protected override void OnNavigatedTo(NavigatedToEventArgs args)
        {
            base.OnNavigatedTo(args);

            // Check if we navigated here from a deep link
            if (Shell.Current.CurrentState.Location.OriginalString.Contains("deepLink"))
            {
                // We don't need to do anything here if OnAppearing is handling it
                return;
            }
        }

        /// <summary>
        /// The 300 ms wait comes before the busy check, so a link that reaches the check while
        /// another is running returns at once. Hosts other than the two accepted names, and paths
        /// not shaped like /index/{text}/{id}, are ignored without feedback.
        /// </summary>
        private async Task ProcessDeepLink(Uri uri)
        {
            await Task.Delay(300); // Give a little time for UI to settle

            // Prevent multiple concurrent processing
            if (_isProcessingDeepLink)
            {
                return;
            }
            _isProcessingDeepLink = true;

            try
            {
                Console.WriteLine($"MainPage processing deep link: {uri}");

                // Accept the site host with or without www
                if (uri.Host == "ads.example" || uri.Host == "www.ads.example")
                {
                    // Try to parse the format /index/1/32 (search text/city ID)
                    var segments = uri.AbsolutePath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);

                    if (segments.Length >= 3 && segments[0].ToLower() == "index")
                    {
                        string searchText = Uri.UnescapeDataString(segments[1]);

                        // A non-numeric id returns before the loader is shown, so nothing is left
                        // to hide.
                        if (!int.TryParse(segments[2], out int cityId))
                        {
                            Console.WriteLine($"Invalid city ID: {segments[2]}");
                            return;
                        }

                        // Every early return after this point hides the loader first.
                        LoadingOverlay.Show();

                        // First, ensure countries are loaded
                        if (Countries.Count == 0)
                        {
                            // Covers the case where the constructor's load has not yet filled the
                            // list.
                            await LoadCountries();
                        }

                        // Get the city
                        var city = await GetCityById(cityId);
                        if (city == null)
                        {
                            Console.WriteLine($"City not found: {cityId}");
                            LoadingOverlay.Hide();
                            return;
                        }

                        // Determine the country (parent city)
                        City country;
                        // An id with no parent is treated as a country with no city. The later
                        // search then runs with _selectedCity null, so PerformSearch proceeds only
                        // when the text starts with "b ".
                        if (city.ParentCityId == null)
                        {
                            // If there's no parent city, it could be a country itself
                            country = city;
                            city = null; // No city, only a country
                        }
                        else
                        {
                            // Find the parent country
                            country = Countries.FirstOrDefault(c => c.CityId == city.ParentCityId);

                            // When the parent is not in the loaded list, the top-level list is
                            // fetched again; Countries is replaced only if the parent is found in
                            // it.
                            if (country == null)
                            {
                                // If not in the loaded countries, retrieve it
                                var deviceId = await Helper.GetDeviceIdAsync();
                                var apiCountries = await _apiService.GetCitiesAsync(deviceId);

                                country = apiCountries.FirstOrDefault(c => c.CityId == city.ParentCityId);

                                if (country != null)
                                {
                                    // Add these countries to the list
                                    Countries.Clear();
                                    foreach (var countryItem in apiCountries.OrderBy(c => c.Name))
                                    {
                                        Countries.Add(countryItem);
                                    }
                                }
                            }
                        }

                        if (country == null)
                        {
                            Console.WriteLine("Country not found");
                            LoadingOverlay.Hide();
                            return;
                        }

                        // Select the country
                        CountryPicker.SelectedItem = country;
                        // Setting SelectedItem raises the picker's change handler, which clears
                        // _selectedCity, sets the loading flag and starts the city fetch that the
                        // next call waits for.
                        _selectedCountry = country;

                        // Wait until cities finish loading
                        await WaitForCitiesToLoad();

                        // Select the city (if it has a value)
                        if (city != null)
                        {
                            // Looked up by id in the freshly loaded list so the picker receives an
                            // item it contains; if none matches, no city is selected.
                            var cityInList = Cities.FirstOrDefault(c => c.CityId == city.CityId);
                            if (cityInList != null)
                            {
                                CityPicker.SelectedItem = cityInList;
                                _selectedCity = cityInList;
                            }
                        }

                        // Set the search text
                        SearchEntry.Text = searchText;

                        // Perform the search
                        await PerformSearch();
                        // Reached only on the full path. Search failures are handled inside
                        // PerformSearch, so this still runs after one.
                        LoadingOverlay.Hide();
                    }
                }
            }
            catch (Exception ex)
            {
                // Hides the loader that was shown before the failing step; the finally below frees
                // the busy guard.
                LoadingOverlay.Hide();
                Console.WriteLine($"Error processing deep link: {ex.Message}");
            }
            finally
            {
                _isProcessingDeepLink = false;
            }
        }

        /// <summary>
        /// Polls every 100 ms for up to 5000 ms, at most 50 checks, and returns silently on
        /// timeout, so the city lookup may then search a list that is still loading.
        /// </summary>
        private async Task WaitForCitiesToLoad()
        {
            // Wait until cities finish loading with a timeout
            int maxWaitTime = 5000;
            int waitedTime = 0;

            while (_isLoadingCities && waitedTime < maxWaitTime)
            {
                await Task.Delay(100);
                waitedTime += 100;
            }
        }

        /// <summary>
        /// Checks the loaded countries first, then requests each country's cities in list order
        /// until one holds the id. With 20 countries and the city in the last, that is 20 requests.
        /// Returns null when nothing matches or any request throws.
        /// </summary>
        async Task<City> GetCityById(int cityId)
        {
            try
            {
                // Search in the loaded countries first
                var country = Countries.FirstOrDefault(c => c.CityId == cityId);
                if (country != null)
                    return country;

                // If not found in countries, load all cities and search
                foreach (var countryItem in Countries)
                {
                    var cities = await _apiService.GetCitiesAsync(await Helper.GetDeviceIdAsync(), countryItem.CityId);
                    var city = cities.FirstOrDefault(c => c.CityId == cityId);
                    if (city != null)
                        return city;
                }

                return null;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"خطأ في الحصول على المدينة: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// A search needs a selected city and non-blank text, unless the lowercased text starts
        /// with "b ". For example, no city with "B shoes" searches with a null city id, and no city
        /// with "shoes" returns without a request.
        /// </summary>
        async Task PerformSearch()
        {
            if (SearchEntry.Text is null) return;
            if ((_selectedCity is null || string.IsNullOrWhiteSpace(SearchEntry.Text)) &&
                !SearchEntry.Text.ToLower().StartsWith("b ")) return;

            // Toggles IsVisible directly rather than Show/Hide. SearchButton_Clicked and
            // ProcessDeepLink also show and hide the same overlay around this call.
            LoadingOverlay.IsVisible = true;

            try
            {
                string apiKey = await Helper.GetApiKeyAsync();
                var deviceId = await Helper.GetDeviceIdAsync();
                var adsResponse = await _apiService.GetAdsAsync(
                    apiKey,
                    deviceId,
                    _selectedCity?.CityId, SearchEntry.Text);
                // الآن قائمة الإعلانات بها ترقيم اضافي تسلسلي مرة أخرى 
                adsResponse.Ads = adsResponse.Ads.OrderByDescending(a => a.Rank).ToList();

                // A server message is awaited as an alert before the commercial and ads are shown.
                if (!string.IsNullOrEmpty(adsResponse.Message))
                {
                    await DisplayAlert("تنبيه", adsResponse.Message, "موافق");
                }

                // عرض الإعلان إذا وجد
                if (!string.IsNullOrEmpty(adsResponse.commImage))
                {
                    // Same detach-then-attach pair as the constructor, so repeated searches do not
                    // stack click handlers.
                    CommercialOverlay.UrlClicked -= OnCommercialUrlClicked;
                    CommercialOverlay.UrlClicked += OnCommercialUrlClicked;
                    CommercialOverlay.ShowCommercial(
                        adsResponse.commImage,
                        adsResponse.commURL,
                        "إعلان تجاري - اضغط على الصورة لزيارة الموقع"
                    );
                }

                // Results replace the previous list; they are not appended.
                Ads.Clear();
                foreach (var ad in adsResponse.Ads)
                {
                    Ads.Add(ad);
                }
            }
            catch
            {
                // Any exception from the key, device id, request or sorting produces the same
                // network alert.
                await DisplayAlert("تنبيه", "يرجى التأكد من الاتصال بالشبكة", "موافق");
            }
            finally
            {
                LoadingOverlay.IsVisible = false;
            }
        }

        /// <summary>
        /// An empty result shows the network alert and still clears Countries. The loader is hidden
        /// after the list is rebuilt.
        /// </summary>
        async Task LoadCountries()
        {
            LoadingOverlay.Show();
            var countries = await _apiService.GetCitiesAsync(await Helper.GetDeviceIdAsync());
            if (countries.Count == 0)
            {
                await DisplayAlert("تنبيه", "يرجى التأكد من الاتصال بالشبكة", "موافق");
            }

            Countries.Clear();
            foreach (var country in countries.OrderBy(c => c.Name))
            {
                Countries.Add(country);
            }
            LoadingOverlay.Hide();
        }

        /// <summary>
        /// async void handler. A pick whose answer arrives after a newer pick returns early and
        /// leaves the flag and loader to that newer pick.
        /// </summary>
        private async void CountryPicker_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (CountryPicker.SelectedItem is City selectedCountry)
            {
                // Show loader
                LoadingOverlay.Show();

                // Set the flag for cities loading
                _isLoadingCities = true;

                _selectedCountry = selectedCountry;
                _selectedCity = null; // Clear selection when country changes
                var cities = await _apiService.GetCitiesAsync(await Helper.GetDeviceIdAsync(), selectedCountry.CityId);
                // An answer for a country that another pick has since replaced is dropped; that
                // pick fills the list, clears the flag and hides the loader.
                if (_selectedCountry != selectedCountry) return;
                if (cities.Count == 0)
                {
                    await DisplayAlert("تنبيه", "يرجى التأكد من الاتصال بالشبكة", "موافق");
                }

                Cities.Clear();
                foreach (var city in cities.OrderBy(c => c.Name))
                {
                    Cities.Add(city);
                }

                // Cities finished loading
                _isLoadingCities = false;

                // Always hide the loader when done
                LoadingOverlay.Hide();
            }
        }

        /// <summary>
        /// Only non-null City selections are copied, so clearing the picker leaves _selectedCity as
        /// the country handler set it, null.
        /// </summary>
        private void CityPicker_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (CityPicker.SelectedItem is City selectedCity)
            {
                _selectedCity = selectedCity;
            }
        }

        /// <summary>
        /// The loader is shown before the keyboard is dismissed and hidden after PerformSearch,
        /// which also toggles it itself.
        /// </summary>
        private async void SearchButton_Clicked(object sender, EventArgs e)
        {
            LoadingOverlay.Show();

            // Dismiss keyboard when search is clicked
            if (SearchEntry.IsFocused)
            {
                await SearchEntry.HideSoftInputAsync(CancellationToken.None);
            }

            await PerformSearch();
            LoadingOverlay.Hide();
        }

        private void GoTopButton_Clicked(object sender, EventArgs e)
        {
            // The scroll task is not awaited.
            MainScroll.ScrollToAsync(0, 0, true);
        }

        private void MainScroll_Scrolled(object sender, ScrolledEventArgs e)
        {
            // Show GoTopButton only when scrolled down
            GoTopButton.IsVisible = e.ScrollY > 100;
        }

        /// <summary>
        /// Clearing the selection after navigation lets the same ad be tapped again, since
        /// SelectionChanged fires only when the selection changes.
        /// </summary>
        private async void Ads_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.CurrentSelection.FirstOrDefault() is Ad selectedAd)
            {
                await Shell.Current.GoToAsync($"//AdDetail?AdId={selectedAd.AdId}");
                // Deselect the item after navigation
                if (sender is CollectionView collectionView)
                {
                    collectionView.SelectedItem = null;
                }
            }
        }

        #region Social Media Links

        private async void FacebookButton_Clicked(object sender, EventArgs e)
        {
            try
            {
                await Launcher.OpenAsync("https://www.facebook.com/examplepage");
            }
            catch (Exception ex)
            {
                await DisplayAlert("Error", $"Cannot open URL: {ex.Message}", "OK");
            }
        }

        private async void YoutubeButton_Clicked(object sender, EventArgs e)
        {
            try
            {
                await Launcher.OpenAsync("https://www.youtube.com/@examplechannel");
            }
            catch (Exception ex)
            {
                await DisplayAlert("Error", $"Cannot open URL: {ex.Message}", "OK");
            }
        }

        #endregion

        #region Commercial image

        private async void OnCommercialUrlClicked(object sender, string url)
        {
            Console.WriteLine($"OnCommercialUrlClicked event received with URL: {url}");
            try
            {
                if (Uri.TryCreate(url, UriKind.Absolute, out Uri uri))
                {
                    Console.WriteLine($"Opening URL: {url}");
                    await Microsoft.Maui.ApplicationModel.Launcher.Default.OpenAsync(uri);
                }
                else
                {
                    Console.WriteLine($"Invalid URL: {url}");
                    await DisplayAlert("خطأ", "رابط غير صالح", "موافق");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error opening URL: {ex.Message}");
                await DisplayAlert("خطأ", $"تعذر فتح الرابط: {ex.Message}", "موافق");
            }
        }

       
        /// <summary>
        /// Closing has no effect besides logging.
        /// </summary>
        private void OnCommercialClosed(object sender, EventArgs e)
        {
            Console.WriteLine("Commercial was closed by user");
        }

        #endregion
    }
}
