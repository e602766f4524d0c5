/*
 * Runs the sign-up form: it checks the typed fields in a fixed order, then sends them with a
 * device id to the injected API service and turns the returned code into a message. ErrorMessage
 * and SuccessMessage are the shared feedback labels, and CreateAccountButton.IsEnabled doubles as
 * a busy flag that the return-key handler reads before submitting. Return-key handlers move focus
 * field by field. The tap handlers and the back button lead out of the page by popping the
 * navigation stack when possible or by a Shell route otherwise.
 */
using System.Text.RegularExpressions;
using RenbeMex.APIs;
using RenbeMex.Controls;
using RenbeMex.Helpers;
using Microsoft.Maui.ApplicationModel;

namespace RenbeMex.Forms;

public partial class NewAccount : ContentPage
{
    /// <summary>
    /// Set once by the constructor and used only to create the account.
    /// </summary>
    private readonly IApiService _apiService;

    public NewAccount(IApiService apiService)
    {
        // Must run before the assignment and any handler, since it creates the named controls used
        // below.
        InitializeComponent();
        _apiService = apiService;
    }

    private async void CreateAccountButton_Clicked(object sender, EventArgs e)
    {
        // Reset messages
        ErrorMessage.IsVisible = false;
        // Both labels are hidden first so an earlier outcome does not linger. A validation failure
        // returns before the overlay, so the button is never disabled in that case.
        SuccessMessage.IsVisible = false;

        // Validate inputs
        if (!ValidateInputs())
            return;

        try
        {
            LoadingOverlay.Show();
            // From here the button stays disabled until the finally block, on every exit path,
            // including a success that has already navigated away.
            CreateAccountButton.IsEnabled = false;

            // Get the device ID
            string deviceId = await Helper.GetDeviceIdAsync();

            // Create new account
            var result = await _apiService.CreateNewAccountAsync(
                deviceId,
                UsernameEntry.Text.Trim(),
                FirstNameEntry.Text.Trim(),
                LastNameEntry.Text.Trim(),
                EmailEntry.Text.Trim().ToLower(),  // Normalize email to lowercase
                PasswordEntry.Text
            );

            // Any other code, for example -1 or 5, falls through to the generic error message.
            if (result == 0) // Success
            {
                SuccessMessage.Text = "تم إنشاء الحساب بنجاح! يمكنك الآن تسجيل الدخول.";
                SuccessMessage.IsVisible = true;

                // Clear form
                ClearForm();

                // The alert is awaited, so navigation waits until the user dismisses it.
                await DisplayAlert("نجاح", "تم إنشاء الحساب بنجاح!", "موافق");
               await ReturnToLoginPage();
            }
            else if (result == 1) // Username exists
            {
                ErrorMessage.Text = "اسم المستخدم موجود بالفعل. الرجاء اختيار اسم آخر.";
                ErrorMessage.IsVisible = true;
            }
            else if (result == 2) // Email exists
            {
                ErrorMessage.Text = "البريد الإلكتروني مسجل بالفعل.";
                ErrorMessage.IsVisible = true;
            }
            else
            {
                ErrorMessage.Text = "حدث خطأ غير متوقع أثناء إنشاء الحساب. حاول مرة أخرى.";
                ErrorMessage.IsVisible = true;
            }
        }
        catch (Exception ex)
        {
            // Catches failures from both the device id lookup and the API call, and shows the
            // exception text after a fixed prefix.
            ErrorMessage.Text = "حدث خطأ: " + ex.Message;
            ErrorMessage.IsVisible = true;
        }
        finally
        {
            LoadingOverlay.Hide();
            CreateAccountButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Stops at the first failing check, so only one message shows at a time. It returns true only
    /// when every check passes.
    /// </summary>
    private bool ValidateInputs()
    {
        // Check for empty fields
        if (string.IsNullOrWhiteSpace(UsernameEntry.Text))
        {
            ErrorMessage.Text = "الرجاء إدخال اسم المستخدم";
            ErrorMessage.IsVisible = true;
            return false;
        }

        // The length is that of the trimmed name that is sent, so " ab " fails.
        if (UsernameEntry.Text.Trim().Length < 3)
        {
            ErrorMessage.Text = "اسم المستخدم يجب أن يكون 3 أحرف على الأقل";
            ErrorMessage.IsVisible = true;
            return false;
        }

        if (string.IsNullOrWhiteSpace(FirstNameEntry.Text))
        {
            ErrorMessage.Text = "الرجاء إدخال الاسم الأول";
            ErrorMessage.IsVisible = true;
            return false;
        }

        if (string.IsNullOrWhiteSpace(LastNameEntry.Text))
        {
            ErrorMessage.Text = "الرجاء إدخال اسم العائلة";
            ErrorMessage.IsVisible = true;
            return false;
        }

        if (string.IsNullOrWhiteSpace(EmailEntry.Text))
        {
            ErrorMessage.Text = "الرجاء إدخال البريد الإلكتروني";
            ErrorMessage.IsVisible = true;
            return false;
        }

        if (!IsValidEmail(EmailEntry.Text))
        {
            ErrorMessage.Text = "البريد الإلكتروني غير صالح";
            ErrorMessage.IsVisible = true;
            return false;
        }

        if (string.IsNullOrWhiteSpace(PasswordEntry.Text))
        {
            ErrorMessage.Text = "الرجاء إدخال كلمة المرور";
            ErrorMessage.IsVisible = true;
            return false;
        }

        // Counts characters as typed, spaces included, because the password is sent untrimmed. For
        // example, "     a" has six characters and passes, while text made only of whitespace was
        // already rejected above.
        if (PasswordEntry.Text.Length < 6)
        {
            ErrorMessage.Text = "كلمة المرور يجب أن تكون 6 أحرف على الأقل";
            ErrorMessage.IsVisible = true;
            return false;
        }

        // An exact, case-sensitive comparison of the two fields.
        if (PasswordEntry.Text != ConfirmPasswordEntry.Text)
        {
            ErrorMessage.Text = "كلمتا المرور غير متطابقتين";
            ErrorMessage.IsVisible = true;
            return false;
        }

        if (!TermsCheckBox.IsChecked)
        {
            ErrorMessage.Text = "يجب الموافقة على الشروط والأحكام";
            ErrorMessage.IsVisible = true;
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
            // Any exception counts as an invalid address rather than reaching the caller.
            return false;
        }
    }

    /// <summary>
    /// Leaves both message labels alone, so the success message stays visible after the fields are
    /// cleared.
    /// </summary>
    private void ClearForm()
    {
        UsernameEntry.Text = string.Empty;
        FirstNameEntry.Text = string.Empty;
        LastNameEntry.Text = string.Empty;
        EmailEntry.Text = string.Empty;
        PasswordEntry.Text = string.Empty;
        ConfirmPasswordEntry.Text = string.Empty;
        TermsCheckBox.IsChecked = false;
    }

    private async void LoginLabel_Tapped(object sender, EventArgs e)
    {
        await ReturnToLoginPage();
    }

    private async Task ReturnToLoginPage()
    {
        try
        {
            // More than one entry means this page was pushed onto the stack, so popping returns to
            // the previous page.
            if (Navigation.NavigationStack.Count > 1)
            {
                // You're in a proper stack, so just pop
                await Navigation.PopAsync();
            }
            else
            {
                // This is likely a modal/absolute route, use Shell navigation
                await Shell.Current.GoToAsync("//LoginPage");
            }
        }
        catch (Exception ex)
        {
            // Fallback navigation using Shell
            System.Console.WriteLine($"Navigation error: {ex.Message}");
            // The last resort when navigation throws: it selects the first Shell item directly.
            Shell.Current.CurrentItem = Shell.Current.Items[0]; // Main tab
        }
    }

    private async void TermsLabel_Tapped(object sender, EventArgs e)
    {
        // Add some visual feedback during navigation
        if (sender is Label clickedLabel)
        {
            // Dims the label for 100 ms as tap feedback before the external page opens.
            clickedLabel.Opacity = 0.5;
            await Task.Delay(100);
            clickedLabel.Opacity = 1;
        }

        await Browser.OpenAsync("https://app-terms.example/Agreement");
    }
    /// <summary>
    /// Each Completed handler moves focus to the next field in form order.
    /// </summary>
    private void UsernameEntry_Completed(object sender, EventArgs e)
    {
        FirstNameEntry.Focus();
    }

    private void FirstNameEntry_Completed(object sender, EventArgs e)
    {
        LastNameEntry.Focus();
    }

    private void LastNameEntry_Completed(object sender, EventArgs e)
    {
        EmailEntry.Focus();
    }

    private void EmailEntry_Completed(object sender, EventArgs e)
    {
        PasswordEntry.Focus();
    }

    private void PasswordEntry_Completed(object sender, EventArgs e)
    {
        ConfirmPasswordEntry.Focus();
    }
    private void ConfirmPasswordEntry_Completed(object sender, EventArgs e)
    {
        // Pressing return in the confirmation field runs the full submit path, terms check
        // included, unless a submit is still awaited.
        if (CreateAccountButton.IsEnabled)
            CreateAccountButton_Clicked(sender, e);
    }

    /// <summary>
    /// Both branches return true, so the system back action is always replaced by this page's own
    /// navigation.
    /// </summary>
    protected override bool OnBackButtonPressed()
    {
        // If we're in a navigation stack, pop it
        if (Navigation.NavigationStack.Count > 1)
        {
            // Not awaited, because this override must return synchronously.
            Navigation.PopAsync();
            return true; // Handled
        }
        else
        {
            // Navigate to the main/home page using Shell
            MainThread.BeginInvokeOnMainThread(async () =>
            {
                if (Shell.Current != null)
                {
                    // Unlike ReturnToLoginPage, this path goes to the main route, and only when a
                    // Shell exists.
                    await Shell.Current.GoToAsync("//MainPage");
                }
            });
            return true; // Handled
        }
    }


}
