using RenbeMex.APIs;
using RenbeMex.Forms;
using RenbeMex.Services;

namespace RenbeMex
{
    public partial class App : Application
    {
        private readonly IAuthService _authService;

        // Static property to store pending recovery key from deep link
        public static string PendingRecoveryKey { get; set; }

        public App(IAuthService authService)
        {
            InitializeComponent();
            _authService = authService;
            MainPage = new AppShell();

#if ANDROID
            // Android-only handler tweak: clears the native underline on Picker, Entry and Editor;
            // controls whose native view is not AppCompatEditText are left unchanged.
            Microsoft.Maui.Handlers.PickerHandler.Mapper.AppendToMapping("RemoveLine", (handler, view) =>
            {
                var native = handler.PlatformView as AndroidX.AppCompat.Widget.AppCompatEditText;
                if (native != null)
                {
                    native.Background = null;
                    native.SetBackgroundColor(Android.Graphics.Color.Transparent);
                }
            });
            Microsoft.Maui.Handlers.EntryHandler.Mapper.AppendToMapping("RemoveLine", (handler, view) =>
            {
                var native = handler.PlatformView as AndroidX.AppCompat.Widget.AppCompatEditText;
                if (native != null)
                {
                    native.Background = null;
                    native.SetBackgroundColor(Android.Graphics.Color.Transparent);
                }
            });
            Microsoft.Maui.Handlers.EditorHandler.Mapper.AppendToMapping("RemoveLine", (handler, view) =>
            {
                var native = handler.PlatformView as AndroidX.AppCompat.Widget.AppCompatEditText;
                if (native != null)
                {
                    native.Background = null;
                    native.SetBackgroundColor(Android.Graphics.Color.Transparent);
                }
            });
#endif
        }

        /// <summary>
        /// async void because it overrides a void method; exceptions are caught inside
        /// InitializeAuthentication so they do not crash the app.
        /// </summary>
        protected override async void OnStart()
        {
            base.OnStart();
            await InitializeAuthentication();
        }
        private async Task InitializeAuthentication()
        {
            try
            {
                await _authService.InitializeAsync();
                // Short pause before navigating, giving Shell time to be ready after auth setup.
                await Task.Delay(100);
                await Shell.Current.GoToAsync("//MainPage");
            }
            catch (Exception ex)
            {
                System.Console.WriteLine($"Auth initialization error: {ex.Message}");
                // Navigation to MainPage happens whether or not auth initialization succeeds.
                await Shell.Current.GoToAsync("//MainPage");
            }
        }

        protected override async void OnAppLinkRequestReceived(Uri uri)
        {
            base.OnAppLinkRequestReceived(uri);

            System.Console.WriteLine($"App link received: {uri.Host}");

            var fullUrl = uri.ToString();

            // Check if this is a recovery URL with k= parameter
            var recoveryKey = ExtractRecoveryKey(fullUrl);
            // A recovery key takes priority over host matching, so any link with a k= parameter
            // opens SetNewPassword.
            if (!string.IsNullOrEmpty(recoveryKey))
            {
                System.Console.WriteLine("✅ Recovery key received");
                PendingRecoveryKey = recoveryKey;
                // The key is both stored statically and passed escaped in the route, so the page
                // can read either one.
                await Shell.Current.GoToAsync($"SetNewPassword?key={Uri.EscapeDataString(recoveryKey)}");
            }
            else if (uri.Host == "ads.example" || uri.Host == "www.ads.example")
            {
                // Regular URL - go to MainPage and send deep link data
                await Shell.Current.GoToAsync("//MainPage");
                // Delay gives MainPage time to appear and subscribe before the message is sent; if
                // it is not yet listening, the link data is lost.
                await Task.Delay(500);
                MessagingCenter.Send(this, "DeepLinkReceived", uri);
            }
            else
            {
                await Shell.Current.GoToAsync("//MainPage");
            }
        }

        // Simple extraction method
        private string ExtractRecoveryKey(string url)
        {
            // Look for the query parameter k= in the URL, not for k= inside another name or the path
            var keyIndex = url.IndexOf("?k=");
            if (keyIndex == -1) keyIndex = url.IndexOf("&k=");
            if (keyIndex != -1)
            {
                var startIndex = keyIndex + 3;
                var endIndex = url.IndexOf('&', startIndex);
                // No following '&' means the key runs to the end of the URL.
                if (endIndex == -1) endIndex = url.Length;

                return Uri.UnescapeDataString(url.Substring(startIndex, endIndex - startIndex));
            }

            // Null means no recovery key, which sends the link down the host-based branches.
            return null;
        }
    }
}
