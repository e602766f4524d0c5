/*
 * Runs a page where a signed-in user edits their one ad: its text, contact fields, keywords and
 * city, with a save and an account-deletion option. Each time the page appears, LoadData checks
 * sign-in, reads the stored key and device id, loads the top-level country list and then the ad.
 * SetAd copies the ad into CurrentAd, splits its keywords and starts a one-shot timer that selects
 * the stored country, which loads that country's cities, and then the stored city. The page is its
 * own BindingContext, and the wrapper properties read and write straight through CurrentAd. SaveAd
 * copies the picker's city and the joined keywords into the ad and sends it with the _key and
 * _deviceId that LoadData stored.
 */
using RenbeMex.APIs;
using RenbeMex.Controls;
using RenbeMex.Models;
using RenbeMex.Services;
using RenbeMex.ViewModels;
using System.Collections.ObjectModel;
using System.Text.Json;

namespace RenbeMex.Forms
{
    public partial class MyAd : ContentPage
    {
        /// <summary>
        /// Used for the country and city lists, fetching the ad, saving it and deleting the
        /// account.
        /// </summary>
        private readonly IApiService _apiService;
        /// <summary>
        /// Checked for sign-in in LoadData and used to log out after the account is deleted.
        /// </summary>
        private readonly IAuthService _authService;
        /// <summary>
        /// The ad being edited. Until LoadUserAd returns, the wrapper setters drop their values and
        /// the getters return empty text or false.
        /// </summary>
        private Ad? _currentAd;
        /// <summary>
        /// Read from secure storage under "user_key" in LoadData and passed to the ad fetch and the
        /// save, so both need LoadData to have run first.
        /// </summary>
        private string? _key;
        /// <summary>
        /// Set in LoadData and sent with every city request, the ad fetch and the save.
        /// </summary>
        private string? _deviceId;
        /// <summary>
        /// Working copy of the keywords, kept in step with CurrentAd.Keyword as a ';'-joined string
        /// by UpdateKeywordString.
        /// </summary>
        private ObservableCollection<string> _keywordsList = new ObservableCollection<string>();
        /// <summary>
        /// Chosen entry from the top-level list; its CityId is the parent id used to fetch the city
        /// list.
        /// </summary>
        private City? _selectedCountry;
        private City? _selectedCity;
        /// <summary>
        /// Text of the city stored on the ad, set once in SetAd and not changed when the picker
        /// changes.
        /// </summary>
        private string? _currentCityDisplay;

        /// <summary>
        /// Also raises IsValid, because validity is computed from the ad's title and note.
        /// </summary>
        public Ad? CurrentAd
        {
            get => _currentAd;
            set
            {
                _currentAd = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(IsValid));
            }
        }

        // Properties
        public string TitleText
        {
            // The title is one of the two required fields, so the setter also refreshes IsValid.
            get => CurrentAd?.Title ?? string.Empty;
            set
            {
                if (CurrentAd != null)
                {
                    CurrentAd.Title = value;
                    OnPropertyChanged();
                    OnPropertyChanged(nameof(IsValid));
                }
            }
        }

        /// <summary>
        /// Second required field, handled like TitleText.
        /// </summary>
        public string Note
        {
            get => CurrentAd?.Note ?? string.Empty;
            set
            {
                if (CurrentAd != null)
                {
                    CurrentAd.Note = value;
                    OnPropertyChanged();
                    OnPropertyChanged(nameof(IsValid));
                }
            }
        }

        /// <summary>
        /// This and the following contact properties use the same rule: empty text when no ad is
        /// loaded, and the setter does nothing until CurrentAd is set.
        /// </summary>
        public string Phone
        {
            get => CurrentAd?.Phone ?? string.Empty;
            set
            {
                if (CurrentAd != null)
                {
                    CurrentAd.Phone = value;
                    OnPropertyChanged();
                }
            }
        }

        public string Mobile
        {
            get => CurrentAd?.Mobile ?? string.Empty;
            set
            {
                if (CurrentAd != null)
                {
                    CurrentAd.Mobile = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// A flag on the ad, separate from the UEmail address text; it reads as false when no ad is
        /// loaded.
        /// </summary>
        public bool Email
        {
            get => CurrentAd?.Email ?? false;
            set
            {
                if (CurrentAd != null)
                {
                    CurrentAd.Email = value;
                    OnPropertyChanged();
                }
            }
        }

        public string Facebook
        {
            get => CurrentAd?.Facebook ?? string.Empty;
            set
            {
                if (CurrentAd != null)
                {
                    CurrentAd.Facebook = value;
                    OnPropertyChanged();
                }
            }
        }

        public string Twitter
        {
            get => CurrentAd?.Twitter ?? string.Empty;
            set
            {
                if (CurrentAd != null)
                {
                    CurrentAd.Twitter = value;
                    OnPropertyChanged();
                }
            }
        }

        public string LinkedIn
        {
            get => CurrentAd?.LinkedIn ?? string.Empty;
            set
            {
                if (CurrentAd != null)
                {
                    CurrentAd.LinkedIn = value;
                    OnPropertyChanged();
                }
            }
        }

        public string Youtube
        {
            get => CurrentAd?.Youtube ?? string.Empty;
            set
            {
                if (CurrentAd != null)
                {
                    CurrentAd.Youtube = value;
                    OnPropertyChanged();
                }
            }
        }

        public string GPS
        {
            get => CurrentAd?.GPS ?? string.Empty;
            set
            {
                if (CurrentAd != null)
                {
                    CurrentAd.GPS = value;
                    OnPropertyChanged();
                }
            }
        }

        public string Instagram
        {
            get => CurrentAd?.Instagram ?? string.Empty;
            set
            {
                if (CurrentAd != null)
                {
                    CurrentAd.Instagram = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// The raw ';'-separated keyword string. UpdateKeywordString rewrites it from KeywordsList,
        /// but a value set here does not change KeywordsList.
        /// </summary>
        public string Keyword
        {
            get => CurrentAd?.Keyword ?? string.Empty;
            set
            {
                if (CurrentAd != null)
                {
                    CurrentAd.Keyword = value;
                    OnPropertyChanged();
                }
            }
        }

        public string Firstname
        {
            get => CurrentAd?.Firstname ?? string.Empty;
            set
            {
                if (CurrentAd != null)
                {
                    CurrentAd.Firstname = value;
                    OnPropertyChanged();
                }
            }
        }

        public string Lastname
        {
            get => CurrentAd?.Lastname ?? string.Empty;
            set
            {
                if (CurrentAd != null)
                {
                    CurrentAd.Lastname = value;
                    OnPropertyChanged();
                }
            }
        }

        public string UEmail
        {
            get => CurrentAd?.UEmail ?? string.Empty;
            set
            {
                if (CurrentAd != null)
                {
                    CurrentAd.UEmail = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Whitespace counts as empty: with title "Car" and note "  " the result is false, and
        /// SaveAd then refuses to send.
        /// </summary>
        public bool IsValid => !string.IsNullOrWhiteSpace(TitleText) && !string.IsNullOrWhiteSpace(Note);

        /// <summary>
        /// Replacing the whole collection raises a change; SetAd and the keyword handlers instead
        /// change it in place.
        /// </summary>
        public ObservableCollection<string> KeywordsList
        {
            get => _keywordsList;
            set
            {
                _keywordsList = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Acts only when the value changes. It then refreshes IsCityPickerEnabled and starts
        /// LoadCities for the new country, and a null country empties the city list. LoadCities is
        /// async void, so this setter returns before the cities arrive.
        /// </summary>
        public City? SelectedCountry
        {
            get => _selectedCountry;
            set
            {
                if (_selectedCountry != value)
                {
                    _selectedCountry = value;
                    OnPropertyChanged();
                    OnPropertyChanged(nameof(IsCityPickerEnabled));
                    LoadCities(value?.CityId);
                }
            }
        }

        /// <summary>
        /// Set to null by LoadCities when the country changes, then read by SaveAd after it is
        /// refreshed from the picker.
        /// </summary>
        public City? SelectedCity
        {
            get => _selectedCity;
            set
            {
                if (_selectedCity != value)
                {
                    _selectedCity = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// The city picker is only usable once a country is chosen.
        /// </summary>
        public bool IsCityPickerEnabled => SelectedCountry != null;

        public string CurrentCityDisplay
        {
            get => _currentCityDisplay;
            set
            {
                _currentCityDisplay = value;
                OnPropertyChanged();
            }
        }


        /// <summary>
        /// Both lists are filled in place with Clear and Add, so bound pickers see each item
        /// change.
        /// </summary>
        public ObservableCollection<City> Countries { get; set; } = new ObservableCollection<City>();
        public ObservableCollection<City> Cities { get; set; } = new ObservableCollection<City>();
     

        /// <summary>
        /// The keyword item template receives this page, and BindingContext is the page itself, so
        /// the XAML bindings resolve to the properties above.
        /// </summary>
        public MyAd(IApiService apiService ,IAuthService authService )
        {
            InitializeComponent();
            KeywordsCollection.ItemTemplate = new DataTemplate(new KeywordItemTemplate(this).LoadDataTemplate);
            _apiService = apiService;
            _authService = authService;
            // Set binding context to self for simple properties
            BindingContext = this;
        }

        /// <summary>
        /// Runs on every appearance, so coming back to the page fetches the ad again and replaces
        /// any unsaved edits.
        /// </summary>
        protected override async void OnAppearing()
        {
            base.OnAppearing();
            await LoadData();
        }

        /// <summary>
        /// Order matters: countries are loaded before the ad so that TrySelectCity can find the
        /// ad's parent country in Countries. Any exception shows an error alert with its message
        /// and leaves the page.
        /// </summary>
        private async Task LoadData()
        {
            try
            {
                if (LoadingOverlay != null)
                    LoadingOverlay.IsVisible = true;
                LoadingOverlay.Show();

                // Check if user is authenticated
                if (!_authService.IsAuthenticated)
                {
                    // Returning inside the try still runs the finally block, so the overlay is
                    // hidden before the page closes.
                    await DisplayAlert("تنبيه", "يرجى تسجيل الدخول أولاً", "موافق");
                    await ReturnToMainPage();
                    return;
                }

                // Get user key from secure storage
                _key = await SecureStorage.GetAsync("user_key");
                // A missing key throws into the catch below, which shows the message and navigates
                // back.
                if (string.IsNullOrEmpty(_key))
                {
                    throw new Exception("لم يتم العثور على مفتاح المصادقة");
                }

                // Get device ID
                _deviceId = await Helpers.Helper.GetDeviceIdAsync();

                // Load countries first
                await LoadCountries();

                // Then load user's ad data
                await LoadUserAd();
            }
            catch (Exception ex)
            {
                await DisplayAlert("خطأ", "حدث خطأ في تحميل البيانات: " + ex.Message, "موافق");
                await ReturnToMainPage();
            }
            finally
            {
                LoadingOverlay.Hide();
                if (LoadingOverlay != null)
                    LoadingOverlay.IsVisible = false;
            }
        }

        /// <summary>
        /// Requests the list with a null parent, which gives the top-level entries shown as
        /// countries. Errors are only logged, so LoadData goes on with an empty Countries list, and
        /// TrySelectCity then selects nothing.
        /// </summary>
        private async Task LoadCountries()
        {
            try
            {
                // Send device ID to API
                var countriesData = await _apiService.GetCitiesAsync( _deviceId, null);

                Countries.Clear();
                foreach (var city in countriesData)
                {
                    Countries.Add(city);
                }
                // If there's only one country, select it
                if (Countries.Count == 1)
                {
                    SelectedCountry = Countries.First();
                }
                OnPropertyChanged(nameof(Countries));


            }
            catch (Exception ex)
            {
                // Handle error silently without showing popup to user
                Console.WriteLine($"Error loading countries: {ex.Message}");
            }
        }

        /// <summary>
        /// Called from the SelectedCountry setter. It clears Cities and SelectedCity first so a
        /// city from the previous country is not kept. With no parent id it leaves the list empty,
        /// and errors are only logged.
        /// </summary>
        private async void LoadCities(int? parentCityId)
        {
            LoadingOverlay.Show();
            try
            {
                // Clear cities list
                Cities.Clear();
                SelectedCity = null;

                if (parentCityId.HasValue)
                {
                    // Call API to get cities for the selected country
                    var citiesData = await _apiService.GetCitiesAsync( _deviceId, parentCityId);

                    foreach (var city in citiesData)
                    {
                        Cities.Add(city);
                    }
                }

                OnPropertyChanged(nameof(Cities));

            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error loading cities: {ex.Message}");
            }
            LoadingOverlay.Hide();
        }

        /// <summary>
        /// A cleared picker gives null, which the setter passes on as no parent, so the city list
        /// is emptied.
        /// </summary>
        private async void CountryPicker_SelectedIndexChanged(object sender, EventArgs e)
        {
            // The setter loads the cities only when the country changes, so a picker change that
            // the binding already passed on does not load the same list twice.
            SelectedCountry = (City)CountryPicker.SelectedItem;
        }

        /// <summary>
        /// A null ad throws, and LoadData catches it, shows the message and navigates back.
        /// </summary>
        private async Task LoadUserAd()
        {
            var ad = await _apiService.GetAdByKeyAsync( _key, _deviceId);
            if (ad != null)
            {
                SetAd(ad);
            }
            else
            {
                throw new Exception("لم يتم العثور على بيانات الإعلان");
            }
        }

        /// <summary>
        /// Copies a fetched ad into the page state: the city text, the keyword list, a delayed city
        /// selection and change notices for every wrapper property.
        /// </summary>
        private void SetAd(Ad ad)
        {
            CurrentAd = ad;

            // Set current city display
            CurrentCityDisplay = !string.IsNullOrEmpty(ad.City) ? ad.City : "لم يتم تحديد مدينة";

            // Load keywords from ad data
            KeywordsList.Clear();

            if (!string.IsNullOrEmpty(ad.Keyword))
            {
                // Example: "a; b;;c" splits into "a", " b", "c", and trimming gives "a", "b", "c".
                // Duplicates in the stored string are kept here, while AddKeyword refuses them.
                var keywords = ad.Keyword.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var keyword in keywords)
                {
                    KeywordsList.Add(keyword.Trim());
                }
            }

            if(ad.CityId.HasValue)
            {
                // Runs once after 500 ms because the callback returns false. Without a stored
                // CityId, no country or city is preselected.
                Device.StartTimer(TimeSpan.FromMilliseconds(500), () =>
                {
                    // These will be loaded after countries are loaded
                    TrySelectCity(ad.CityId.Value, ad.ParentCityId);
                    return false; // Don't repeat the timer
                });

            }

                // Check if ad is not shown (pending) and alert the user
                if (!ad.Show)
                {
                    // This alert is not awaited, so SetAd continues, and the warning check below
                    // runs while it is open.
                    DisplayAlert("حالة الإعلان", "إعلانك قيد المراجعة ولم يتم تأكيده بعد", "موافق");
                }

            // The CurrentAd setter only notifies CurrentAd and IsValid, so each wrapper is raised
            // here for its binding to show the new ad.
            OnPropertyChanged(nameof(TitleText));
            OnPropertyChanged(nameof(Note));
            OnPropertyChanged(nameof(Phone));
            OnPropertyChanged(nameof(Mobile));
            OnPropertyChanged(nameof(Email));
            OnPropertyChanged(nameof(Facebook));
            OnPropertyChanged(nameof(Twitter));
            OnPropertyChanged(nameof(LinkedIn));
            OnPropertyChanged(nameof(Youtube));
            OnPropertyChanged(nameof(GPS));
            OnPropertyChanged(nameof(Instagram));
            OnPropertyChanged(nameof(Keyword));
            OnPropertyChanged(nameof(Firstname));
            OnPropertyChanged(nameof(Lastname));
            OnPropertyChanged(nameof(UEmail));

            // Check if ad has warning conditions and show alert
            CheckAndShowWarningMessage();
        }

        /// <summary>
        /// After a 300 ms wait, checks the stored city text and seven contact fields; the Email
        /// flag and UEmail do not count. Example: City empty and Mobile "123" gives hasCity false
        /// and hasContactMethod true, so only the missing-city note appears.
        /// </summary>
        private async void CheckAndShowWarningMessage()
        {
            // Small delay to ensure UI is loaded
            await Task.Delay(300);

            bool hasCity = !string.IsNullOrEmpty(CurrentAd?.City);
            bool hasContactMethod = !string.IsNullOrEmpty(CurrentAd?.Phone) ||
                                 !string.IsNullOrEmpty(CurrentAd?.Mobile) ||
                                 !string.IsNullOrEmpty(CurrentAd?.Facebook) ||
                                 !string.IsNullOrEmpty(CurrentAd?.Twitter) ||
                                 !string.IsNullOrEmpty(CurrentAd?.LinkedIn) ||
                                 !string.IsNullOrEmpty(CurrentAd?.Youtube) ||
                                 !string.IsNullOrEmpty(CurrentAd?.Instagram);

            // Show different warning messages based on what's missing
            if (!hasCity && !hasContactMethod)
            {
                await DisplayAlert("ملاحظة مهمة",
                    "إعلانك الحالي لا يحتوي على:\n\n• مدينة محددة\n• وسيلة اتصال واحدة على الأقل\n\nلن يتم نشر إعلانك حتى تضيف هذه المعلومات.",
                    "موافق");
            }
            else if (!hasCity)
            {
                await DisplayAlert("ملاحظة",
                    "إعلانك الحالي لا يحتوي على مدينة محددة.\nلن يتم نشر إعلانك حتى تضيف المدينة.",
                    "موافق");
            }
            else if (!hasContactMethod)
            {
                await DisplayAlert("ملاحظة",
                    "إعلانك الحالي لا يحتوي على وسيلة اتصال واحدة على الأقل.\nلن يتم نشر إعلانك حتى تضيف وسيلة اتصال.",
                    "موافق");
            }
        }

        /// <summary>
        /// Selecting the country starts LoadCities without waiting for it. The city is found only
        /// if Cities was filled within the 300 ms wait. With no parent id, or a parent missing from
        /// Countries, nothing is selected.
        /// </summary>
        private async void TrySelectCity(int cityId, int? parentCityId)
        {
            try
            {
                // First try to find country (parent)
                if (parentCityId.HasValue)
                {
                    var parentCity = Countries.FirstOrDefault(c => c.CityId == parentCityId.Value);
                    if (parentCity != null)
                    {
                        SelectedCountry = parentCity;

                        // Wait a bit for Cities to load after country selection
                        await Task.Delay(300);

                        // Now find and select the actual city
                        var currentCity = Cities.FirstOrDefault(c => c.CityId == cityId);
                        if (currentCity != null)
                        {
                            SelectedCity = currentCity;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error selecting city: {ex.Message}");
            }
        }

        // Event handlers
        private async void OnSaveClicked(object sender, EventArgs e)
        {
            await SaveAd();
        }

        private async void OnCancelClicked(object sender, EventArgs e)
        {
            await Cancel();
        }

        private void OnAddKeywordClicked(object sender, EventArgs e)
        {
            // Text that is whitespace only does nothing. The entry is cleared after any attempt to
            // add, even when AddKeyword refuses a duplicate.
            if (!string.IsNullOrWhiteSpace(NewKeywordEntry?.Text))
            {
                AddKeyword(NewKeywordEntry.Text);
                NewKeywordEntry.Text = string.Empty;
            }
        }

        /// <summary>
        /// Pressing Enter in the entry takes the same path as the add button.
        /// </summary>
        private void OnKeywordAddCompleted(object sender, EventArgs e)
        {
            OnAddKeywordClicked(sender, e);
        }

        private void OnKeywordRemoveClicked(object sender, EventArgs e)
        {
            // Each remove button is bound to its keyword string through the item template.
            if (sender is Button button && button.BindingContext is string keyword)
            {
                RemoveKeyword(keyword);
            }
        }

        /// <summary>
        /// Trims before the duplicate check, so " Car " is stored as "Car". The comparison is
        /// case-sensitive, so "car" would be added as a separate keyword.
        /// </summary>
        private void AddKeyword(string keyword)
        {
            if (!string.IsNullOrWhiteSpace(keyword))
            {
                var trimmedKeyword = keyword.Trim();
                if (!KeywordsList.Contains(trimmedKeyword))
                {
                    KeywordsList.Add(trimmedKeyword);
                    UpdateKeywordString();
                }
            }
        }

        private void RemoveKeyword(string keyword)
        {
            if (!string.IsNullOrWhiteSpace(keyword))
            {
                // Removes only the first matching entry; the joined string is then rebuilt.
                KeywordsList.Remove(keyword);
                UpdateKeywordString();
            }
        }

        /// <summary>
        /// Example: keywords "a" and "b" give "a;b", and an empty list gives an empty string.
        /// </summary>
        private void UpdateKeywordString()
        {
            if (CurrentAd != null)
            {
                CurrentAd.Keyword = string.Join(";", KeywordsList);
                OnPropertyChanged(nameof(Keyword));
            }
        }

        /// <summary>
        /// Checks the required fields first. It then takes the city from the picker, sends the ad
        /// with the stored key and device id, and on success alerts and leaves the page. A failure
        /// shows the message and keeps the page open with its edits.
        /// </summary>
        private async Task SaveAd()
        {
            if (!IsValid)
            {
                await DisplayAlert("خطأ", "يرجى ملء الحقول المطلوبة (العنوان والنص)", "موافق");
                return;
            }

            try
            {


                LoadingOverlay.Show();

                // With nothing picked, SelectedCity becomes null and the ad keeps the city values
                // it already had.
                SelectedCity = CityPicker.SelectedItem as City;
                if (SelectedCity != null && CurrentAd != null)
                {
                    CurrentAd.CityId = SelectedCity.CityId;
                    CurrentAd.ParentCityId = SelectedCity.ParentCityId;
                    CurrentAd.City = SelectedCity.Name;
                }

                if (CurrentAd != null)
                {
                    CurrentAd.Keyword = Keyword;
                }
                // Send the updated ad data
                await _apiService.AdEditAsync(_key, _deviceId, CurrentAd, Firstname, Lastname);

                await DisplayAlert("نجاح", "تم حفظ التعديلات بنجاح", "موافق");
                await ReturnToMainPage();
            }
            catch (Exception ex)
            {
                await DisplayAlert("خطأ", "فشل في حفظ التعديلات: " + ex.Message, "موافق");
            }
            finally
            {
                LoadingOverlay.Hide();
            }
        }

        private async Task Cancel()
        {
            // Choosing yes leaves without sending anything; the edits remain only in the in-memory
            // CurrentAd.
            var result = await DisplayAlert("تأكيد", "هل تريد إلغاء التعديلات؟", "نعم", "لا");
            if (result)
            {
                await ReturnToMainPage();
            }
        }

        /// <summary>
        /// Pops the page when there is something to pop back to, and otherwise routes to the main
        /// shell page. If navigation throws, it falls back to the shell's first item.
        /// </summary>
        private async Task ReturnToMainPage()
        {
            try
            {
                // Go back to the main page
                if (Navigation.NavigationStack.Count > 1)
                {
                    await Navigation.PopAsync();
                }
                else
                {
                    // If not in a navigation stack, go to main page
                    await Shell.Current.GoToAsync("//MainPage", false);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Navigation error: {ex.Message}");
                // Fallback navigation
                Shell.Current.CurrentItem = Shell.Current.Items[0];
            }
        }

        private async void OnDeleteAccountClicked(object sender, EventArgs e)
        {
            // Runs only after the user confirms. Unlike the rest of the page, it reads the key and
            // device id through Helper.
            var result = await DisplayAlert("تأكيد الحذف",
                "هل أنت متأكد أنك تريد حذف حسابك؟\n\nسيتم حذف جميع بياناتك بما فيها جميع إعلاناتك بشكل نهائي ولا يمكن استرجاعها.",
                "نعم، احذف حسابي",
                "إلغاء");

            if (result)
            {
                try
                {
                    // Show loading indicator
                    LoadingOverlay.IsVisible = true;


                    // Call delete account API
                    // This path reads the key and device id from Helper again rather than the _key
                    // and _deviceId loaded for this page.
                    string key = await Helpers.Helper.GetApiKeyAsync();
                    string deviceId = await Helpers.Helper.GetDeviceIdAsync();
                    // Returning here still runs the finally block, which hides the overlay.
                    if (string.IsNullOrEmpty(key))
                    {
                        await DisplayAlert("خطأ", "لم يتم العثور على بيانات الجلسة، يرجى تسجيل الدخول مرة أخرى.", "حسناً");
                        return;
                    }

                    var response = await _apiService.DeleteAccountByKeyAsync( key,deviceId);

                    // Accept "done" as success response
                    if (response == "done")
                    {
                        // Clear user data using AuthService
                        await ClearUserData();
                        await DisplayAlert("تم الحذف", "تم حذف حسابك بنجاح. نأسف لرحيلك ونتمنى لك التوفيق.", "حسناً");

                        // Navigate to main page
                        await Shell.Current.GoToAsync("///MainPage");
                        // The shell keeps its own sign-in state, so its menu is refreshed here.
                        await ((AppShell)Shell.Current).UpdateAuthState();

                    }
                    else
                    {
                        await DisplayAlert("خطأ", "حدث خطأ أثناء محاولة حذف الحساب. يرجى المحاولة مرة أخرى.", "حسناً");
                    }
                }
                catch (Exception ex)
                {
                    await DisplayAlert("خطأ", "حدث خطأ غير متوقع: " + ex.Message, "حسناً");
                }
                finally
                {
                    LoadingOverlay.IsVisible = false;
                }
            }
        }

        /// <summary>
        /// Logout errors are only logged, so the deletion flow still shows its success alert and
        /// navigates away.
        /// </summary>
        private async Task ClearUserData()
        {
            try
            {
                // Use AuthService to logout and clear all user data
                await _authService.LogoutAsync();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error clearing user data: {ex.Message}");
            }
        }

        // The keyword template builds each item against this page.
        private sealed partial class KeywordItemTemplate
        {
            /// <summary>
            /// The page that each keyword item is built against.
            /// </summary>
            private readonly MyAd root;

            internal KeywordItemTemplate(MyAd root)
            {
                this.root = root;
            }
        }
    }
}
