/*
 * Runs a sign-in form: the login button and the Enter key check that both fields are non-blank,
 * call the injected auth service, and on success save the username if the remember box is ticked,
 * then navigate to the main page through Shell. Errors appear in a container that is pulsed when
 * shown and hidden again on appear, on disappear, at each new attempt, and after an authenticated
 * state change.
 */
using RenbeMex.Controls;
using RenbeMex.Services;

namespace RenbeMex.Forms;

public partial class LoginPage : ContentPage
{
    private readonly IAuthService _authService;
    private bool isPasswordVisible = false;
    /// <summary>
    /// The login reads RememberMeCheckbox.IsChecked directly, so this field only seeds the
    /// checkbox's starting state and then follows taps.
    /// </summary>
    bool _isRememberMe = true;
    public LoginPage(IAuthService authService)
    {
        InitializeComponent();
        _authService = authService;
        PasswordEntry.IsPassword = true;
        RememberMeCheckbox.IsChecked = _isRememberMe;
        _authService.AuthenticationStateChanged += OnAuthenticationStateChanged;

        UsernameEntry.Completed += (s, e) => PasswordEntry.Focus();
        // Pressing Enter in the password field goes through the same validation as the button,
        // and like the button it does nothing while a sign-in is still awaited.
        PasswordEntry.Completed += (s, e) => { if (LoginButton.IsEnabled) OnLoginClicked(s, e); };
       
    }

    private async void OnLoginClicked(object sender, EventArgs e)
    {
        if (string.IsNullOrWhiteSpace(UsernameEntry.Text))
        {
            ShowError("يرجى إدخال اسم المستخدم أو البريد الإلكتروني");
            UsernameEntry.Focus();
            return;
        }

        if (string.IsNullOrWhiteSpace(PasswordEntry.Text))
        {
            ShowError("يرجى إدخال كلمة المرور");
            PasswordEntry.Focus();
            return;
        }

        // The finally block restores the overlay and button after success, rejection or exception
        // alike.
        LoadingOverlay.IsVisible = true;
        LoginButton.IsEnabled = false;
        HideError();

        try
        {
            if (await _authService.LoginAsync(UsernameEntry.Text, PasswordEntry.Text))
            {
                if (RememberMeCheckbox.IsChecked)
                {
                    // Only the username is stored. Unticking the box does not remove a value saved
                    // earlier, so that value still fills the field on the next appearance.
                    Preferences.Set("LastUsername", UsernameEntry.Text);
                }

                // Under AppShell the page first broadcasts UserLoggedIn and then uses the
                // ///MainPage route, while any other shell gets //MainPage. Both paths close the
                // flyout afterwards.
                if (Shell.Current is AppShell)
                {
                    MessagingCenter.Send(this, "UserLoggedIn");
                    await Shell.Current.GoToAsync("///MainPage");
                }
                else
                    await Shell.Current.GoToAsync("//MainPage");
                Shell.Current.FlyoutIsPresented = false;
            }
            else
            {
                ShowError("اسم المستخدم أو كلمة المرور غير صحيحة");
                // A rejected sign-in clears only the password, so the username is kept for a
                // retry. An exception leaves both fields as typed.
                PasswordEntry.Text = string.Empty;
                PasswordEntry.Focus();
            }
        }
        catch (Exception ex)
        {
            ShowError("فشل تسجيل الدخول: " + ex.Message);
        }
        finally
        {
            LoadingOverlay.IsVisible = false;
            LoginButton.IsEnabled = true;
        }
    }

    private void TogglePasswordVisibility(object sender, EventArgs e)
    {
        isPasswordVisible = !isPasswordVisible;
        // IsPassword is the inverse of the flag, so the text is masked while the flag is false.
        PasswordEntry.IsPassword = !isPasswordVisible;
        TogglePasswordIcon.Text = isPasswordVisible
            ? "\uF06E"
            : "\uF070";
    }

    private void OnRememberMeTapped(object sender, EventArgs e)
    {
        _isRememberMe = !RememberMeCheckbox.IsChecked;
        RememberMeCheckbox.IsChecked = _isRememberMe;
    }

    private async void OnForgotPasswordClicked(object sender, EventArgs e)
    {
        await OpenRecoveryPassword();
    }

    private async void OnRegisterClicked(object sender, EventArgs e)
    {
        await OpenNewAccount();
    }

    private void ShowError(string message)
    {
        ErrorMessage.Text = message;
        ErrorMessageContainer.IsVisible = true;
       
        // Grows the container to 1.05 scale over 100 ms, then returns it to 1 over another 100 ms.
        ErrorMessageContainer.ScaleTo(1.05, 100)
            .ContinueWith(t => ErrorMessageContainer.ScaleTo(1, 100));
    }

    private void HideError()
    {
                 ErrorMessageContainer.IsVisible = false;
    }

    private void OnAuthenticationStateChanged(object sender, EventArgs e)
    {
        // Only a change to authenticated clears the form, and a sign-out leaves it untouched.
        if (_authService.IsAuthenticated)
        {
            Dispatcher.Dispatch(() =>
            {
                // Clear fields
                PasswordEntry.Text = string.Empty;
                HideError();
            });
        }
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        HideError();

        // A stored empty string fills an empty username and moves the focus nowhere.
        if (Preferences.ContainsKey("LastUsername"))
        {
            UsernameEntry.Text = Preferences.Get("LastUsername", string.Empty);
            // Focus password field after a short delay
            if (!string.IsNullOrEmpty(UsernameEntry.Text))
            {
                await Task.Delay(300);
                PasswordEntry.Focus();
            }
        }
        else
        {
            // Focus username field after a short delay
            await Task.Delay(300);
            UsernameEntry.Focus();
        }
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        HideError();
    }

    protected override bool OnBackButtonPressed()
    {
        // Navigation is started but not awaited. Returning true marks the press as handled, so the
        // default back action is skipped.
        Shell.Current.GoToAsync("//MainPage");
        return true;
    }

    private async Task<bool> OpenRecoveryPassword()
    {
        // The absolute route opens the recovery page also when this page was pushed onto a stack.
        MainThread.BeginInvokeOnMainThread(async () =>
        {
            if (Shell.Current != null)
            {
                await Shell.Current.GoToAsync("//RecoveryPassword", false);
            }
        });
        // True is returned as soon as navigation is queued, before it runs, and the navigation is
        // skipped if Shell.Current is null. Passing false turns off its animation.
        return true;

    }
    private async Task<bool> OpenNewAccount()
    {
        MainThread.BeginInvokeOnMainThread(async () =>
        {
            if (Shell.Current != null)
            {
                await Shell.Current.GoToAsync("//NewAccount", false);
            }
        });
        return true;

    }
}
