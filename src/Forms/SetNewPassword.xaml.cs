/*
 * Lets a user set a new password with a recovery key that arrives either as the Shell query
 * parameter "key" or as a "RecoveryKeyReceived" message sent from App. Both paths store the key
 * and call OnRecoveryKeyReceived, which shows the key and focuses the password entry. Submitting
 * validates the inputs locally, asks the API to confirm the key, sets the password and then
 * returns to the login route. The message subscription is made in the constructor and removed when
 * the page disappears.
 */
using RenbeMex.APIs;
using System;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;

namespace RenbeMex.Forms;

[QueryProperty(nameof(RecoveryKey), "key")]
public partial class SetNewPassword : ContentPage
{
    private string _recoveryKey;
    private readonly IApiService _apiService;
    
    public string RecoveryKey
    {
        get { return _recoveryKey; }
        set
        {
            // Shell assigns this when navigating with a "key" query value, so setting it refreshes
            // the page at once.
            _recoveryKey = value;
            OnRecoveryKeyReceived();
        }
    }

    public SetNewPassword(IApiService apiService)
    {
        InitializeComponent();
        _apiService = apiService;

        // اشتراك في حدث استلام مفتاح الاستعادة
        MessagingCenter.Subscribe<App, string>(this, "RecoveryKeyReceived", (sender, key) =>
        {
            // Handled the same way as the query property; the newest key wins.
            _recoveryKey = key;
            OnRecoveryKeyReceived();
        });
    }

    private void OnRecoveryKeyReceived()
    {
        // A null or empty key leaves the label and focus unchanged.
        if (!string.IsNullOrEmpty(_recoveryKey))
        {
            // تحديث واجهة المستخدم من خلال الخيط الرئيسي
            MainThread.BeginInvokeOnMainThread(() =>
            {
                // Runs on the main thread because the key may arrive from a message or navigation
                // callback.
                RecoveryKeyLabel.Text = $"مفتاح الاستعادة: {_recoveryKey}";
                NewPasswordEntry.Focus();
            });
        }
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();

        // إلغاء الاشتراك عند مغادرة الصفحة
        MessagingCenter.Unsubscribe<App, string>(this, "RecoveryKeyReceived");
    }

    private void ToggleNewPasswordVisibility(object sender, EventArgs e)
    {
        NewPasswordEntry.IsPassword = !NewPasswordEntry.IsPassword;
        ToggleNewPasswordIcon.Text = NewPasswordEntry.IsPassword ? "\uf070" : "\uf06e";
    }

    private void ToggleConfirmPasswordVisibility(object sender, EventArgs e)
    {
        ConfirmPasswordEntry.IsPassword = !ConfirmPasswordEntry.IsPassword;
        ToggleConfirmPasswordIcon.Text = ConfirmPasswordEntry.IsPassword ? "\uf070" : "\uf06e";
    }

    private async void OnSetPasswordClicked(object sender, EventArgs e)
    {
        // إخفاء رسالة الخطأ السابقة
        ErrorMessageContainer.IsVisible = false;

        // التحقق من صحة المدخلات
        if (string.IsNullOrEmpty(_recoveryKey))
        {
            ShowError("مفتاح الاستعادة غير صالح");
            return;
        }

        // Length is counted in characters, so "abc12" (5) is rejected and "abc123" passes.
        if (string.IsNullOrEmpty(NewPasswordEntry.Text) || NewPasswordEntry.Text.Length < 6)
        {
            ShowError("كلمة المرور يجب أن تكون على الأقل 6 أحرف");
            return;
        }

        if (NewPasswordEntry.Text != ConfirmPasswordEntry.Text)
        {
            ShowError("كلمتا المرور غير متطابقتين");
            return;
        }

        // إظهار شاشة التحميل
        LoadingOverlay.Show();
        // Disabling the button while awaiting the API stops repeated submissions.
        SetPasswordButton.IsEnabled = false;

        try
        {
            // التحقق من صحة مفتاح الاستعادة
            var result = await _apiService.CheckRecoveryAsync(_recoveryKey);

            // Any result other than 1 counts as invalid or expired; the early return still runs
            // the finally block.
            if (result != 1)
            {
                ShowError("مفتاح الاستعادة غير صالح أو منتهي الصلاحية");
                return;
            }

            // تغيير كلمة المرور
            await _apiService.SetNewPasswordAsync(_recoveryKey, NewPasswordEntry.Text);

            // إظهار رسالة نجاح والعودة لشاشة تسجيل الدخول
            await DisplayAlert("نجاح", "تم تغيير كلمة المرور بنجاح", "موافق");
            // The "//" prefix makes this an absolute route to LoginPage.
            await Shell.Current.GoToAsync("//LoginPage");
        }
        catch (Exception ex)
        {
            // Exceptions from the check, the update, the alert or the navigation all appear here.
            ShowError($"فشل في تغيير كلمة المرور: {ex.Message}");
        }
        finally
        {
            // إخفاء شاشة التحميل
            LoadingOverlay.Hide();
            SetPasswordButton.IsEnabled = true;
        }
    }

    private async void OnCancelClicked(object sender, EventArgs e)
    {
        await Shell.Current.GoToAsync("//LoginPage");
    }

    private void ShowError(string message)
    {
        ErrorMessage.Text = message;
        ErrorMessageContainer.IsVisible = true;
    }
}
