/*
 * Sends a password-recovery request for an entered email and shows the outcome on this page. The
 * send button, or Enter in the email entry, hides old messages, checks the email with a simple
 * pattern, then sends the trimmed, lowercased address and a device ID to the API service. The
 * button stays disabled and the overlay stays up until the request ends. The login label and the
 * back button both leave through ReturnToLoginPage.
 */
using RenbeMex.APIs;
using RenbeMex.Helpers;
using System.Text.RegularExpressions;

namespace RenbeMex.Forms;

public partial class RecoveryPassword : ContentPage
{
    /// <summary>
    /// Injected through the constructor and used only for the recovery request.
    /// </summary>
    private readonly IApiService _apiService;

    public RecoveryPassword(IApiService apiService)
	{
		InitializeComponent();
        _apiService = apiService;
    }

    private async void SendRecoveryButton_Clicked(object sender, EventArgs e)
    {
        // Hiding both messages first ensures each attempt shows only its own outcome.
        ErrorMessage.IsVisible = false;
        SuccessMessage.IsVisible = false;

        // Validate email
        if (!ValidateEmail())
        {
            return;
        }

        try
        {
            LoadingOverlay.Show();
            // Kept disabled until finally, so repeated taps cannot start overlapping requests.
            SendRecoveryButton.IsEnabled = false;

            // Get device ID
            string deviceId = await Helper.GetDeviceIdAsync();

            // Send recovery request
            int response = await _apiService.RecoveryAsync(EmailEntry.Text.Trim().ToLower(), deviceId);

            // Only 1 and 0 have their own branches; any other code, such as -1 or 2, falls to the
            // generic error.
            if (response == 1)
            {
                // Success - Email sent
                SuccessMessage.Text = "تم إرسال رابط الاستعادة إلى بريدك الإلكتروني";
                SuccessMessage.IsVisible = true;
                // With the entry cleared, pressing Enter again fails validation instead of
                // resending.
                EmailEntry.Text = string.Empty;

                // Show success alert
                await DisplayAlert("تم الإرسال",
                    "تم إرسال رابط استعادة كلمة المرور إلى بريدك الإلكتروني.\n\n" +
                    "⚠ الرجاء ملاحظة:\n" +
                    "• ستفتح صفحة استعادة كلمة المرور في متصفح الويب\n" +
                    "• تحقق من مجلد الرسائل المزعجة (Spam) إذا لم تجد الرسالة\n" +
                    "• الرابط صالح لمدة محددة فقط",
                    "موافق");
            }
            else if (response == 0)
            {
                // Email not found
                ErrorMessage.Text = "البريد الإلكتروني غير مسجل في النظام";
                ErrorMessage.IsVisible = true;
            }
            else
            {
                // Other failure
                ErrorMessage.Text = "حدث خطأ أثناء إرسال رابط الاستعادة";
                ErrorMessage.IsVisible = true;
            }
        }
        catch (Exception ex)
        {
            // Device-ID or network failures land here, with the exception text appended to the
            // message.
            ErrorMessage.Text = "حدث خطأ: " + ex.Message;
            ErrorMessage.IsVisible = true;
        }
        finally
        {
            // Runs after success, failure and exceptions alike; an invalid email returns before
            // the overlay is shown.
            LoadingOverlay.Hide();
            SendRecoveryButton.IsEnabled = true;
        }
    }

    private bool ValidateEmail()
    {
        // Text can be null before any input, and ?. passes that null on for IsNullOrWhiteSpace to
        // reject.
        string email = EmailEntry.Text?.Trim();

        if (string.IsNullOrWhiteSpace(email))
        {
            ErrorMessage.Text = "الرجاء إدخال البريد الإلكتروني";
            ErrorMessage.IsVisible = true;
            EmailEntry.Focus();
            return false;
        }

        if (!IsValidEmail(email))
        {
            ErrorMessage.Text = "صيغة البريد الإلكتروني غير صحيحة";
            ErrorMessage.IsVisible = true;
            EmailEntry.Focus();
            return false;
        }

        return true;
    }

    private bool IsValidEmail(string email)
    {
        try
        {
            var regex = new Regex(@"^[^@\s]+@[^@\s]+\.[^@\s]+$");
            return regex.IsMatch(email);
        }
        catch
        {
            return false;
        }
    }

    private async void LoginLabel_Tapped(object sender, EventArgs e)
    {
        await ReturnToLoginPage();
    }

    private void EmailEntry_Completed(object sender, EventArgs e)
    {
        // Trigger send recovery on Enter key, unless a request is still awaited
        if (SendRecoveryButton.IsEnabled)
            SendRecoveryButton_Clicked(sender, e);
    }

    protected override bool OnBackButtonPressed()
    {
        // Pops when pushed, else goes to the login route; either way the back press is handled.
        _ = ReturnToLoginPage();
        // The returned task is discarded, so errors are caught only inside ReturnToLoginPage.
        return true;
    }

    private async Task ReturnToLoginPage()
    {
        try
        {
            // A count above 1 means another page lies beneath this one.
            if (Navigation.NavigationStack.Count > 1)
            {
                await Navigation.PopAsync();
            }
            else
            {
                await Shell.Current.GoToAsync("//LoginPage", false);
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine("Navigation error: " + ex.Message);
            // If navigation throws, the Shell's first item is selected instead.
            Shell.Current.CurrentItem = Shell.Current.Items[0];
        }
    }
}
