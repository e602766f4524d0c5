/*
 * Backs an ad detail page. It exposes the ad's contact and social fields with matching Has flags,
 * opens phone, mail and link handlers, and lets a logged-in user rate the ad once and send a
 * complaint. The constructor resolves the API service from the running app's services and starts a
 * login check without awaiting it, so CanRate and CanComplain stay false until the stored API key
 * has been read. Rating and complaint calls share one IsLoading flag and show a result message for
 * three seconds. The rating path recomputes the ad's average locally so the five star colors
 * refresh without a reload.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using RenbeMex.APIs;
using RenbeMex.Helpers;
using RenbeMex.Models;

namespace RenbeMex.Forms
{
    public class AdDetailViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Resolved in the constructor and used only by the rating and complaint methods.
        /// </summary>
        private readonly IApiService _apiService;
        /// <summary>
        /// Set after a successful rate call and never cleared, so each view model instance accepts
        /// at most one rating.
        /// </summary>
        private bool _hasRated = false;
        /// <summary>
        /// Zero until the user rates. A positive value lights every star up to it, whatever the
        /// ad's stored average is.
        /// </summary>
        private int _userRating = 0;
        /// <summary>
        /// Filled in asynchronously by CheckLoginStatus and reads as false until that check
        /// finishes.
        /// </summary>
        private bool _isLoggedIn = false;

        public event PropertyChangedEventHandler PropertyChanged;

        public Ad CurrentAd { get; }

        // Properties for messages
        private string _complaintText = string.Empty;
        private string _ratingMessage = string.Empty;
        private string _complaintMessage = string.Empty;
        private bool _showRatingMessage = false;
        private bool _showComplaintMessage = false;
        private bool _showLoginMessage = false;
        private bool _showComplaintLoginMessage = false;
        private bool _isLoading = false;

        public AdDetailViewModel(Ad ad)
        {
            CurrentAd = ad;

            // DEBUG: Confirm data received
            System.Console.WriteLine($"DEBUG: Ad loaded - Rate: {CurrentAd.Rate}, Count: {CurrentAd.Count}");

            // Needs Application.Current and its handler to be set before the view model is built.
            // GetService returns null when IApiService is not registered, and that would only
            // surface as an exception inside the rate or complaint try blocks.
            _apiService = Application.Current.Handler.MauiContext.Services.GetService<IApiService>();

            // Initialize rating command
            RateCommand = new Command<string>(async (rating) => await RateAdAsync(rating));
            SendComplaintCommand = new Command(async () => await SendComplaintAsync());

            // Check login status
            CheckLoginStatus();
        }

        #region Property getters
        /// <summary>
        /// These pass-through accessors never raise PropertyChanged, so the view only sees the
        /// values present when it binds.
        /// </summary>
        public string Title => CurrentAd.Title;
        public string Note => CurrentAd.Note;
        public string Phone => CurrentAd.Phone;
        public string Mobile => CurrentAd.Mobile;
        public string UEmail => CurrentAd.UEmail;
        public string GPS => CurrentAd.GPS;
        public string Facebook => CurrentAd.Facebook;
        public string Twitter => CurrentAd.Twitter;
        public string LinkedIn => CurrentAd.LinkedIn;
        public string Youtube => CurrentAd.Youtube;
        public string Instagram => CurrentAd.Instagram;

        // Availability properties
        public bool HasPhone => !string.IsNullOrWhiteSpace(CurrentAd?.Phone);
        public bool HasMobile => !string.IsNullOrWhiteSpace(CurrentAd?.Mobile);
        public bool HasEmail => !string.IsNullOrWhiteSpace(CurrentAd?.UEmail);
        public bool HasGps => !string.IsNullOrWhiteSpace(CurrentAd?.GPS);
        public bool HasFacebook => !string.IsNullOrWhiteSpace(CurrentAd?.Facebook);
        public bool HasTwitter => !string.IsNullOrWhiteSpace(CurrentAd?.Twitter);
        public bool HasLinkedIn => !string.IsNullOrWhiteSpace(CurrentAd?.LinkedIn);
        public bool HasYoutube => !string.IsNullOrWhiteSpace(CurrentAd?.Youtube);
        public bool HasInstagram => !string.IsNullOrWhiteSpace(CurrentAd?.Instagram);

        // Loading indicator
        public bool IsLoading
        {
            get => _isLoading;
            set
            {
                // Notifies only on an actual change. The message setters below notify on every
                // assignment, even when the value is the same.
                if (_isLoading != value)
                {
                    _isLoading = value;
                    OnPropertyChanged(nameof(IsLoading));
                }
            }
        }

        // Properties for rating and complaints
        public bool CanRate => _isLoggedIn && !_hasRated;
        public bool CanComplain => _isLoggedIn;

        public string RatingMessage
        {
            get => _ratingMessage;
            set
            {
                _ratingMessage = value;
                OnPropertyChanged(nameof(RatingMessage));
            }
        }

        public bool ShowRatingMessage
        {
            get => _showRatingMessage;
            set
            {
                _showRatingMessage = value;
                OnPropertyChanged(nameof(ShowRatingMessage));
            }
        }

        public bool ShowLoginMessage
        {
            get => _showLoginMessage;
            set
            {
                _showLoginMessage = value;
                OnPropertyChanged(nameof(ShowLoginMessage));
            }
        }

        public bool ShowComplaintLoginMessage
        {
            get => _showComplaintLoginMessage;
            set
            {
                _showComplaintLoginMessage = value;
                OnPropertyChanged(nameof(ShowComplaintLoginMessage));
            }
        }

        public string ComplaintText
        {
            get => _complaintText;
            set
            {
                _complaintText = value;
                OnPropertyChanged(nameof(ComplaintText));
            }
        }

        public string ComplaintMessage
        {
            get => _complaintMessage;
            set
            {
                _complaintMessage = value;
                OnPropertyChanged(nameof(ComplaintMessage));
            }
        }

        public bool ShowComplaintMessage
        {
            get => _showComplaintMessage;
            set
            {
                _showComplaintMessage = value;
                OnPropertyChanged(nameof(ShowComplaintMessage));
            }
        }

        /// <summary>
        /// Each star's color is recomputed on every read. RateAdAsync raises change events for all
        /// five after a rating so that bound views read them again.
        /// </summary>
        public Color Star1Color => GetStarColor(1);
        public Color Star2Color => GetStarColor(2);
        public Color Star3Color => GetStarColor(3);
        public Color Star4Color => GetStarColor(4);
        public Color Star5Color => GetStarColor(5);
        #endregion

        // Commands
        public ICommand RateCommand { get; }
        public ICommand SendComplaintCommand { get; }
        /// <summary>
        /// These command properties are expression-bodied, so every read creates a new Command.
        /// Each one does nothing when its Has flag is false, so blank fields never reach Launcher.
        /// </summary>
        public ICommand CallPhoneCommand => new Command(() => { if (HasPhone) Launcher.OpenAsync($"tel:{Phone}"); });
        public ICommand CallMobileCommand => new Command(() => { if (HasMobile) Launcher.OpenAsync($"tel:{Mobile}"); });
        public ICommand EmailCommand => new Command(() => { if (HasEmail) Launcher.OpenAsync($"mailto:{UEmail}"); });
        /// <summary>
        /// GPS and the social fields are handed to Launcher unchanged, so they need to hold a URI
        /// the platform can open, unlike phone and email, which get a tel or mailto scheme added.
        /// </summary>
        public ICommand OpenGpsCommand => new Command(() => { if (HasGps) Launcher.OpenAsync(GPS); });
        public ICommand OpenFacebookCommand => new Command(() => { if (HasFacebook) Launcher.OpenAsync(Facebook); });
        public ICommand OpenTwitterCommand => new Command(() => { if (HasTwitter) Launcher.OpenAsync(Twitter); });
        public ICommand OpenLinkedInCommand => new Command(() => { if (HasLinkedIn) Launcher.OpenAsync(LinkedIn); });
        public ICommand OpenYoutubeCommand => new Command(() => { if (HasYoutube) Launcher.OpenAsync(Youtube); });
        public ICommand OpenInstagramCommand => new Command(() => { if (HasInstagram) Launcher.OpenAsync(Instagram); });

        /// <summary>
        /// Runs fire-and-forget from the constructor. An empty or missing API key counts as logged
        /// out and turns on both login prompts. CanRate and CanComplain have no setters, so their
        /// change events are raised here by hand.
        /// </summary>
        private async void CheckLoginStatus()
        {
            var apiKey = await Helper.GetApiKeyAsync();
            _isLoggedIn = !string.IsNullOrEmpty(apiKey);
            ShowLoginMessage = !_isLoggedIn;
            ShowComplaintLoginMessage = !_isLoggedIn;
            OnPropertyChanged(nameof(CanRate));
            OnPropertyChanged(nameof(CanComplain));
        }

        /// <summary>
        /// Checks in priority order: the user's own rating, then a whole-star average, then a
        /// half-star threshold. Example with Rate 3.5 and no user rating: star 3 is gold since 3.5
        /// &gt;= 3, star 4 takes the hex color since 3.5 &gt;= 3.5, and star 5 is gray. A user
        /// rating of 5 makes all five gold.
        /// </summary>
        private Color GetStarColor(int starNumber)
        {
            if (_userRating >= starNumber)
                return Colors.Gold;

            if (CurrentAd.Rate >= starNumber)
                return Colors.Gold;

            if (CurrentAd.Rate >= (starNumber - 0.5m))
                return Color.FromArgb("#FFD700");  // Gold

            return Colors.Gray;
        }

        private async Task RateAdAsync(string ratingStr)
        {
            // The parameter arrives as text, such as "4". Anything non-numeric or outside 1 to 5
            // returns silently with no message.
            if (!int.TryParse(ratingStr, out int rating) || rating < 1 || rating > 5)
                return;

            // Both guards show their message for three seconds and return before IsLoading is
            // touched, so no API call happens.
            if (!_isLoggedIn)
            {
                RatingMessage = "يجب تسجيل الدخول لتقييم الإعلان";
                ShowRatingMessage = true;
                await Task.Delay(3000);
                ShowRatingMessage = false;
                return;
            }

            if (_hasRated)
            {
                RatingMessage = "لقد قمت بالتقييم مسبقاً!";
                ShowRatingMessage = true;
                await Task.Delay(3000);
                ShowRatingMessage = false;
                return;
            }

            try
            {
                IsLoading = true;
                // Device id and API key are fetched again here rather than reused from the login
                // check.
                var deviceId = await Helper.GetDeviceIdAsync();
                var apiKey = await Helper.GetApiKeyAsync();

                await _apiService.RateAsync(apiKey, deviceId, CurrentAd.AdId, rating);

                // Update local rating
                _userRating = rating;
                _hasRated = true;

                // Update displayed average
                decimal previousCount = CurrentAd.Count > 0 ? CurrentAd.Count : 1;
                // A non-positive stored rate counts as zero before it is weighted.
                decimal previousRate = CurrentAd.Rate > 0 ? CurrentAd.Rate : 0;
                // Incremented before the division so that the divisor already includes the new
                // vote.
                CurrentAd.Count++;

                CurrentAd.Rate =
                    ((previousRate * previousCount) + rating) / CurrentAd.Count;

                System.Console.WriteLine($"DEBUG: Rating updated - New Rate: {CurrentAd.Rate}, New Count: {CurrentAd.Count}");

                // CanRate now evaluates to false, and bindings to it update.
                OnPropertyChanged(nameof(CanRate));

                // Update star colors
                OnPropertyChanged(nameof(Star1Color));
                OnPropertyChanged(nameof(Star2Color));
                OnPropertyChanged(nameof(Star3Color));
                OnPropertyChanged(nameof(Star4Color));
                OnPropertyChanged(nameof(Star5Color));

                RatingMessage = $"شكراً لك! تم حفظ تقييمك ({rating}/5) بنجاح.";
                ShowRatingMessage = true;
                // IsLoading stays true during this three-second message, because finally runs only
                // after the delay ends; the error path behaves the same way.
                await Task.Delay(3000);
                ShowRatingMessage = false;
            }
            catch (Exception ex)
            {
                // Any failure ends up here, including one from the device id or key helpers, and
                // only the exception message is written to the console.
                System.Console.WriteLine("ERROR: Rating failed - " + ex.Message);
                RatingMessage = "حدث خطأ أثناء حفظ التقييم. حاول مرة أخرى.";
                ShowRatingMessage = true;
                await Task.Delay(3000);
                ShowRatingMessage = false;
            }
            finally
            {
                IsLoading = false;
            }
        }

        private async Task SendComplaintAsync()
        {
            if (!_isLoggedIn)
            {
                ComplaintMessage = "يجب تسجيل الدخول للإبلاغ عن مشكلة";
                ShowComplaintMessage = true;
                await Task.Delay(3000);
                ShowComplaintMessage = false;
                return;
            }

            // Whitespace-only text counts as empty and is rejected before any network call.
            if (string.IsNullOrWhiteSpace(ComplaintText))
            {
                ComplaintMessage = "الرجاء إدخال تفاصيل المشكلة";
                ShowComplaintMessage = true;
                await Task.Delay(3000);
                ShowComplaintMessage = false;
                return;
            }

            try
            {
                IsLoading = true;
                var deviceId = await Helper.GetDeviceIdAsync();
                var apiKey = await Helper.GetApiKeyAsync();

                await _apiService.ReportAsync(apiKey, deviceId, CurrentAd.AdId, ComplaintText);

                ComplaintMessage = "شكراً لك! تم إرسال شكواك بنجاح.";
                ShowComplaintMessage = true;
                // The text is cleared only after a successful send, so a failed send keeps it for
                // another attempt.
                ComplaintText = string.Empty;
                await Task.Delay(3000);
                ShowComplaintMessage = false;
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("ERROR: Complaint failed - " + ex.Message);
                ComplaintMessage = "حدث خطأ أثناء إرسال الشكوى. حاول مرة أخرى.";
                ShowComplaintMessage = true;
                await Task.Delay(3000);
                ShowComplaintMessage = false;
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// Reads no data; it only raises IsLoading around a short delay, so callers can await it
        /// without any side effect on the ad.
        /// </summary>
        public async Task LoadAdDetailsAsync()
        {
            try
            {
                IsLoading = true;
                // Simulate loading to ensure UI is ready
                await Task.Delay(100);
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// The setters here pass names explicitly; CallerMemberName supplies the caller's own name
        /// only when the argument is left out.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
