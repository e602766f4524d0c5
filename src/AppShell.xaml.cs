/*
 * Drives the shell's flyout from sign-in state. The constructor creates an auth service, listens
 * for a login message, and starts loading the stored state, which then shows either the sign-in
 * items or the account, ad and logout items. Later changes arrive through the service's
 * state-changed event, the login message or the public refresh call, and each one reads
 * IsAuthenticated before the flyout is updated. Navigating to the logout route asks for
 * confirmation, and account pages send signed-out users to the login page.
 */
using RenbeMex.Forms;
using RenbeMex.Services;
using Microsoft.Extensions.DependencyInjection;

namespace RenbeMex
{
    public partial class AppShell : Shell
    {
        private IAuthService _authService;

        public AppShell()
        {
            InitializeComponent();

            _authService = new AuthService();
            Routing.RegisterRoute("LogoutRoute", typeof(ContentPage));
            // The sender type and message name must match the Unsubscribe call in OnDisappearing.
            MessagingCenter.Subscribe<Forms.LoginPage>(this, "UserLoggedIn", (sender) =>
            {
                OnUserLoggedIn();
            });


            // This is async void, so the constructor does not wait for it; the flyout keeps its
            // default visibility until loading finishes, and errors are only logged.
            InitializeAuthState();

            Routing.RegisterRoute("SetNewPassword", typeof(SetNewPassword));


        }

        private async void InitializeAuthState()
        {
            try
            {
                await _authService.InitializeAsync();
                UpdateFlyoutVisibility(_authService.IsAuthenticated);

                // الاشتراك في التغييرات
                if (_authService is AuthService authService)
                {
                    // The handler is attached only when the service is the concrete AuthService.
                    // With any other IAuthService, no change notifications arrive.
                    authService.AuthenticationStateChanged += OnAuthStateChanged;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"InitializeAuthState error: {ex.Message}");
            }
        }


        private async void OnUserLoggedIn()
        {
            await _authService.InitializeAsync();
            UpdateFlyoutVisibility(_authService.IsAuthenticated);
        }

        private async void OnShellNavigating(object sender, ShellNavigatingEventArgs e)
        {
            if (e.Target.Location.OriginalString == "//LogoutRoute")
            {
                // Cancelling first means the placeholder page for the logout route is never shown,
                // whether or not the user confirms.
                e.Cancel();
                if (await DisplayAlert("تسجيل خروج", "هل أنت متأكد من تسجيل الخروج؟", "نعم", "لا"))
                {
                    await _authService.LogoutAsync();
                    await GoToAsync("///MainPage");
                }
            }
            else if (e.Target.Location.OriginalString.Contains("MyAccount"))
            {
                // This is a substring match, so any route containing MyAccount is guarded.
                if (!_authService.IsAuthenticated)
                {
                    e.Cancel();
                    await GoToAsync("///LoginPage");
                }
            }
        }


        private void OnAuthStateChanged(object sender, EventArgs e)
        {
            // The event may be raised off the UI thread, so the flyout items are changed on the
            // main thread.
            MainThread.BeginInvokeOnMainThread(() =>
            {
                UpdateFlyoutVisibility(_authService.IsAuthenticated);
            });
        }

        /// <summary>
        /// With isLoggedIn true, the login and new-account items are hidden and the account, logout
        /// and ad items are shown; false reverses all five.
        /// </summary>
        private void UpdateFlyoutVisibility(bool isLoggedIn)
        {
            // التحكم المباشر بالعناصر الجديدة
            LoginItem.IsVisible = !isLoggedIn;
            NewAccountItem.IsVisible = !isLoggedIn;

            MyAccountItem.IsVisible = isLoggedIn;
            LogoutItem.IsVisible = isLoggedIn;
            MyAdItem.IsVisible = isLoggedIn;



            Console.WriteLine($"Flyout updated: LoggedIn={isLoggedIn}");
        }





        // دالة public لتحديث حالة المصادقة من الخارج
        public async Task UpdateAuthState()
        {
            await _authService.InitializeAsync();
            UpdateFlyoutVisibility(_authService.IsAuthenticated);
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            if (_authService is AuthService authService)
            {
                authService.AuthenticationStateChanged -= OnAuthStateChanged;
            }
            MessagingCenter.Unsubscribe<Forms.LoginPage>(this, "UserLoggedIn");
        }
    }
}
