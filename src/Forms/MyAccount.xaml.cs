/*
 * Lets a signed-in user change their password. The constructor stores the injected API service and
 * starts an async read of the user key from secure storage; if there is no key, the page shows an
 * alert and pops itself. The change handler clears old messages, runs local validation, then sends
 * the stored key, a device id and both passwords to the API, and turns the integer result into a
 * success or error message. The Entry Completed handlers move focus through the three fields and
 * submit from the last one. The back button pops the page or routes to the main Shell page.
 */
using RenbeMex.APIs;
using RenbeMex.Helpers;
using System;

namespace RenbeMex.Forms
{
    public partial class MyAccount : ContentPage
    {
        private readonly IApiService _apiService;
        /// <summary>
        /// Set by InitializePage after the constructor has returned, so it stays null until the
        /// secure-storage read completes.
        /// </summary>
        private string _userKey;

        public MyAccount(IApiService apiService)
        {
            InitializeComponent();
            _apiService = apiService;

            // Initialize page
            InitializePage();
        }

        /// <summary>
        /// Declared async void so the constructor can start it without awaiting it; every failure
        /// is handled inside, because a caller cannot observe an exception from an async void
        /// method.
        /// </summary>
        private async void InitializePage()
        {
            try
            {
                _userKey = await SecureStorage.GetAsync("user_key");
                if (string.IsNullOrEmpty(_userKey))
                {
                    await DisplayAlert("خطأ", "يجب تسجيل الدخول أولاً", "موافق");
                    // Leaves the page, since the password change cannot be sent without the stored
                    // key.
                    await Navigation.PopAsync();
                    return;
                }
            }
            catch (Exception ex)
            {
                await DisplayAlert("خطأ", "حدث خطأ: " + ex.Message, "موافق");
            }
        }

        private async void ChangePasswordButton_Clicked(object sender, EventArgs e)
        {
            // Clear previous messages
            ErrorMessage.IsVisible = false;
            SuccessMessage.IsVisible = false;
            // ValidateInputs writes and shows its own ErrorMessage, so returning here leaves that
            // message on screen.
            if (!ValidateInputs())
            {
                return;
            }
            LoadingOverlay.Show();

            try
            {
                LoadingOverlay.IsVisible = true;
                // While the call is awaited, the disabled button also blocks
                // ConfirmPasswordEntry_Completed from submitting a second request.
                ChangePasswordButton.IsEnabled = false;

                string deviceId = await Helper.GetDeviceIdAsync();

                //   Returns 1 if the password was changed successfully.Returns 0 if the current password is invalid.Returns -1 if an error occurred.
                int result = await _apiService.ChangePasswordAsync(_userKey, deviceId, CurrentPasswordEntry.Text, NewPasswordEntry.Text);

                // The code is matched exactly, so any value other than 1, 0 or -1 (for example 2)
                // falls through to the last branch.
                if (result == 1)
                {
                    // Success
                    SuccessMessage.Text = "تم تغيير كلمة المرور بنجاح";
                    SuccessMessage.IsVisible = true;

                    // Clear fields
                    CurrentPasswordEntry.Text = string.Empty;
                    // The fields are cleared only on success; on an error branch the typed
                    // passwords remain for another attempt.
                    NewPasswordEntry.Text = string.Empty;
                    ConfirmPasswordEntry.Text = string.Empty;

                    await DisplayAlert("نجاح", "تم تغيير كلمة المرور بنجاح", "موافق");
                }
                else if (result == 0)
                {
                    // Current password incorrect
                    ErrorMessage.Text = "كلمة المرور الحالية غير صحيحة";
                    ErrorMessage.IsVisible = true;
                }
                else if (result == -1)
                {
                    // General error
                    ErrorMessage.Text = "حدث خطأ أثناء تغيير كلمة المرور. حاول مرة أخرى";
                    ErrorMessage.IsVisible = true;
                }
                else
                {
                    // Unexpected response
                    ErrorMessage.Text = "استجابة غير معروفة من الخادم";
                    ErrorMessage.IsVisible = true;
                }
            }
            catch (Exception ex)
            {
                ErrorMessage.Text = "حدث خطأ: " + ex.Message;
                ErrorMessage.IsVisible = true;
            }
            finally
            {
                // Runs on every path, including when an exception is thrown, so the button is
                // always enabled again.
                LoadingOverlay.IsVisible = false;
                ChangePasswordButton.IsEnabled = true;
            }

            LoadingOverlay.Hide();
        }

        /// <summary>
        /// The checks run in order and the first failure sets the message and stops. For example, a
        /// new password "abc12" with a matching confirmation fails the length check (5 &lt; 6)
        /// before the match check is reached. Whitespace-only fields are rejected as empty.
        /// </summary>
        private bool ValidateInputs()
        {
            // Check if current password is entered
            if (string.IsNullOrWhiteSpace(CurrentPasswordEntry.Text))
            {
                ErrorMessage.Text = "الرجاء إدخال كلمة المرور الحالية";
                ErrorMessage.IsVisible = true;
                return false;
            }

            // Check if new password is entered
            if (string.IsNullOrWhiteSpace(NewPasswordEntry.Text))
            {
                ErrorMessage.Text = "الرجاء إدخال كلمة المرور الجديدة";
                ErrorMessage.IsVisible = true;
                return false;
            }

            // Check password length
            if (NewPasswordEntry.Text.Length < 6)
            {
                ErrorMessage.Text = "كلمة المرور الجديدة يجب أن تكون 6 أحرف على الأقل";
                ErrorMessage.IsVisible = true;
                return false;
            }

            // Check if passwords match
            if (NewPasswordEntry.Text != ConfirmPasswordEntry.Text)
            {
                ErrorMessage.Text = "كلمتا المرور غير متطابقتين";
                ErrorMessage.IsVisible = true;
                return false;
            }

            // Check if new password is different from current
            if (CurrentPasswordEntry.Text == NewPasswordEntry.Text)
            {
                ErrorMessage.Text = "كلمة المرور الجديدة يجب أن تختلف عن الحالية";
                ErrorMessage.IsVisible = true;
                return false;
            }

           
            // On success ErrorMessage keeps the hidden state that the caller set before
            // validation.
            return true;
        }

        private async void BackButton_Clicked(object sender, EventArgs e)
        {
            await ReturnToMainPage();
        }

        private void CurrentPasswordEntry_Completed(object sender, EventArgs e)
        {
            // Move focus to new password field
            NewPasswordEntry.Focus();
        }

        private void NewPasswordEntry_Completed(object sender, EventArgs e)
        {
            // Move focus to confirm password field
            ConfirmPasswordEntry.Focus();
        }

        /// <summary>
        /// Calls the click handler directly, which does not read sender, so it behaves the same as
        /// a button press.
        /// </summary>
        private void ConfirmPasswordEntry_Completed(object sender, EventArgs e)
        {
            // Trigger the change password button click, unless a change is still awaited
            if (ChangePasswordButton.IsEnabled)
                ChangePasswordButton_Clicked(sender, e);
        }

        private async Task ReturnToMainPage()
        {
            // If either kind of navigation throws, the catch falls back to selecting the first
            // Shell item.
            try
            {
                // A count above 1 means a page sits beneath this one on the navigation stack, so
                // popping returns to it.
                if (Navigation.NavigationStack.Count > 1)
                {
                    await Navigation.PopAsync();
                }
                else
                {
                    // Using the new Shell navigation approach
                    await Shell.Current.GoToAsync("//MainPage", false);
                }
            }
            catch (Exception ex)
            {
                // Log the error for debugging
                Console.WriteLine($"Navigation error: {ex.Message}");

                // Fallback: switch to tab
                Shell.Current.CurrentItem = Shell.Current.Items[0]; // Home tab
            }
        }

      
    }
}
