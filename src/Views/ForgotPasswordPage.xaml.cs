/*
 * Runs a two-stage password recovery screen. An email form posts to the forgot-password endpoint
 * and then shows a success panel, and a reset form posts a new password together with a token the
 * caller supplies. Only ShowSuccessMessage and ShowResetPasswordForm switch which of the three
 * frames is visible. Calling SetResetToken switches to the reset form, and the text-changed
 * handlers give live feedback that the submit handler checks again before calling the API.
 */
using Cyrirel.Services;
using System.Net.Mail;
using System.Text.RegularExpressions;

namespace Cyrirel.Views;

public partial class ForgotPasswordPage : ContentPage
{
    private readonly ApiService _apiService;
    /// <summary>
    /// Null until SetResetToken is called, and sent unchanged as the Token field of the reset
    /// request.
    /// </summary>
    private string _resetToken;

    public ForgotPasswordPage(ApiService apiService)
    {
        InitializeComponent();
        _apiService = apiService;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Check if we have a reset token
        if (!string.IsNullOrEmpty(_resetToken))
        {
            // Shows the reset form again each time the page reappears, as long as a token has been
            // set.
            ShowResetPasswordForm();
        }
    }

    public void SetResetToken(string token)
    {
        _resetToken = token;
        ShowResetPasswordForm();
    }

    private async void OnSendLinkClicked(object sender, EventArgs e)
    {
        // The handler is async void, so a second tap during the pending call could start another
        // request; the button is disabled for the call's duration and this guard drops such taps.
        if (!SendLinkButton.IsEnabled)
            return;

        // Validate email
        if (string.IsNullOrWhiteSpace(EmailEntry.Text))
        {
            await DisplayAlert("Error", "Please enter your email address", "OK");
            return;
        }

        if (!IsValidEmail(EmailEntry.Text))
        {
            await DisplayAlert("Error", "Please enter a valid email address", "OK");
            return;
        }

        // Disable button and show loading
        SendLinkButton.IsEnabled = false;
        SendLinkButton.Text = "Sending...";
        SendLinkLoadingIndicator.IsVisible = true;
        SendLinkLoadingIndicator.IsRunning = true;

        try
        {
            var request = new { Email = EmailEntry.Text };
            // The response is ignored. A failure is caught and shows the same success panel, so
            // the screen looks identical whether the call succeeded or threw.
            await _apiService.PostAsync<object, object>("/auth/forgot-password", request);
            
            // Show success message
            ShowSuccessMessage();
        }
        catch (Exception)
        {
            // Even if there's an error, show success message to prevent email enumeration
            ShowSuccessMessage();
        }
        finally
        {
            // Re-enable button and hide loading
            SendLinkButton.IsEnabled = true;
            // The finally block runs after ShowSuccessMessage, so the button is restored even
            // though its frame is already hidden.
            SendLinkButton.Text = "Send Reset Link";
            SendLinkLoadingIndicator.IsVisible = false;
            SendLinkLoadingIndicator.IsRunning = false;
        }
    }

    private void ShowSuccessMessage()
    {
        // Hide email form
        EmailFrame.IsVisible = false;
        
        // Show success message
        SuccessFrame.IsVisible = true;
        
        // Hide reset form if visible
        ResetPasswordFrame.IsVisible = false;
    }

    private void ShowResetPasswordForm()
    {
        // Hide other forms
        EmailFrame.IsVisible = false;
        SuccessFrame.IsVisible = false;
        
        // Show reset password form
        ResetPasswordFrame.IsVisible = true;
    }

    private async void OnResetPasswordClicked(object sender, EventArgs e)
    {
        if (!ResetPasswordButton.IsEnabled)
            return;

        // Validate passwords
        if (string.IsNullOrWhiteSpace(NewPasswordEntry.Text) || 
            string.IsNullOrWhiteSpace(ConfirmPasswordEntry.Text))
        {
            await DisplayAlert("Error", "Please fill in all fields", "OK");
            return;
        }

        // Checks run in order (empty fields, then strength, then match), and only the first
        // failure raises an alert.
        if (!IsPasswordValid(NewPasswordEntry.Text))
        {
            await DisplayAlert("Error", "Password must be at least 8 characters with 1 uppercase, 1 number, and 1 special character", "OK");
            return;
        }

        if (NewPasswordEntry.Text != ConfirmPasswordEntry.Text)
        {
            await DisplayAlert("Error", "Passwords do not match", "OK");
            return;
        }

        // Disable button and show loading
        ResetPasswordButton.IsEnabled = false;
        ResetPasswordButton.Text = "Resetting...";
        ResetPasswordLoadingIndicator.IsVisible = true;
        ResetPasswordLoadingIndicator.IsRunning = true;

        try
        {
            // ConfirmPassword is sent as well, even though the two fields were already compared
            // locally.
            var request = new 
            { 
                Token = _resetToken,
                NewPassword = NewPasswordEntry.Text,
                ConfirmPassword = ConfirmPasswordEntry.Text
            };
            
            await _apiService.PostAsync<object, object>("/auth/reset-password", request);
            
            // Navigation waits until the alert is dismissed. The finally block still resets the
            // button after PopToRootAsync.
            await DisplayAlert("Success", "Your password has been reset successfully!", "OK");
            
            // Navigate back to login
            await Navigation.PopToRootAsync();
        }
        catch (Exception)
        {
            // Every exception, including a network failure, gets this same expired-link message.
            await DisplayAlert("Error", "Failed to reset password. The link may have expired.", "OK");
        }
        finally
        {
            // Re-enable button and hide loading
            ResetPasswordButton.IsEnabled = true;
            ResetPasswordButton.Text = "Reset Password";
            ResetPasswordLoadingIndicator.IsVisible = false;
            ResetPasswordLoadingIndicator.IsRunning = false;
        }
    }

    private void OnNewPasswordTextChanged(object sender, TextChangedEventArgs e)
    {
        if (!string.IsNullOrEmpty(e.NewTextValue))
        {
            PasswordRequirementsLabel.IsVisible = true;
            
            // The requirements label changes only its colour. It stays visible whenever the field
            // is non-empty.
            if (IsPasswordValid(e.NewTextValue))
            {
                PasswordRequirementsLabel.TextColor = Color.FromArgb("#4CAF50"); // Green when valid
            }
            else
            {
                PasswordRequirementsLabel.TextColor = Color.FromArgb("#666666"); // Gray when invalid
            }
        }
        else
        {
            PasswordRequirementsLabel.IsVisible = false;
        }

        // Runs here too, so the match label updates when the first field is edited after the
        // confirmation has been typed.
        CheckPasswordMatch();
    }

    private void OnConfirmPasswordTextChanged(object sender, TextChangedEventArgs e)
    {
        CheckPasswordMatch();
    }

    private void CheckPasswordMatch()
    {
        // An empty confirmation hides the label. For example, "Abc1!" against "Abd1!" shows the
        // red mismatch text.
        if (!string.IsNullOrEmpty(ConfirmPasswordEntry.Text))
        {
            if (NewPasswordEntry.Text != ConfirmPasswordEntry.Text)
            {
                PasswordMatchLabel.Text = "Passwords do not match";
                PasswordMatchLabel.TextColor = Color.FromArgb("#FF3B30");
                PasswordMatchLabel.IsVisible = true;
            }
            else
            {
                PasswordMatchLabel.Text = "Passwords match ✓";
                PasswordMatchLabel.TextColor = Color.FromArgb("#4CAF50");
                PasswordMatchLabel.IsVisible = true;
            }
        }
        else
        {
            PasswordMatchLabel.IsVisible = false;
        }
    }

    /// <summary>
    /// For example, "Passw0rd!" passes (9 characters, with P, 0 and !). "password1!" fails because
    /// it has no uppercase letter, and "Passw0rd~" fails because ~ is not in the special-character
    /// class. [A-Z] matches ASCII letters only.
    /// </summary>
    private bool IsPasswordValid(string password)
    {
        if (string.IsNullOrEmpty(password))
            return false;

        // At least 8 characters
        if (password.Length < 8)
            return false;

        // Contains at least 1 uppercase letter
        if (!Regex.IsMatch(password, @"[A-Z]"))
            return false;

        // Contains at least 1 number
        if (!Regex.IsMatch(password, @"[0-9]"))
            return false;

        // Contains at least 1 special character
        if (!Regex.IsMatch(password, @"[!@#$%^&*()_+=\[{\]};:<>|./?,-]"))
            return false;

        // Reaching this line means every check passed. Whitespace counts toward the 8-character
        // length.
        return true;
    }

    private bool IsValidEmail(string email)
    {
        try
        {
            var addr = new MailAddress(email);
            return addr.Address == email;
        }
        catch
        {
            return false;
        }
    }

    private async void OnBackToLoginClicked(object sender, EventArgs e)
    {
        // This returns to the navigation root, the same destination as after a successful reset.
        await Navigation.PopToRootAsync();
    }
}
