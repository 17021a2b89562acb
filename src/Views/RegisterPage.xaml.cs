/*
 * Runs the sign-up screen: it collects profile fields, checks them, builds a RegisterRequest and
 * posts it to "/auth/register" through ApiService. The state picker fills the city picker from
 * LocationService, and the chosen city and state later give the coordinates that go into the
 * request. A picked photo is held as base64 in a field until registration sends it. On success the
 * token and user id are saved to secure storage, set on ApiService, and the page pushes
 * DisclaimerPage. Password hint labels update as the user types.
 */
using System.Text.RegularExpressions;
using Cyrirel.Behaviors;
using Cyrirel.Models;
using Cyrirel.Services;

namespace Cyrirel.Views;

public partial class RegisterPage : ContentPage
{
    /// <summary>
    /// Comes from the constructor and receives the new auth token after a successful registration.
    /// </summary>
    private readonly ApiService _apiService;
    /// <summary>
    /// Created by this page and used for the state list, the city lists and the coordinates of the
    /// chosen city.
    /// </summary>
    private readonly LocationService _locationService;
    /// <summary>
    /// Stays null until a photo is read, so the photo is optional and PhotoBase64 is sent as null
    /// without one; a later pick replaces it.
    /// </summary>
    private string? _photoBase64;
    /// <summary>
    /// Starts false to match a collapsed social media section and flips on each tap of the toggle.
    /// </summary>
    private bool _socialMediaExpanded;

    public RegisterPage(ApiService apiService)
    {
        // Must run before the picker setup below, which uses controls created by the XAML.
        InitializeComponent();
        _apiService = apiService;
        _locationService = new LocationService();
        
        InitializeYearPicker();
        InitializeStatePicker();
    }

    private void InitializeYearPicker()
    {
        var currentYear = DateTime.Now.Year;
        var years = new List<string>();
        // Lists birth years from 18 to 100 years before the current year, newest first, 83 entries
        // in all; only the year is checked, so exact age is not.
        for (int year = currentYear - 18; year >= currentYear - 100; year--)
        {
            years.Add(year.ToString());
        }
        YearPicker.ItemsSource = years;
    }

    private void InitializeStatePicker()
    {
        var states = _locationService.GetStates();
        StatePicker.ItemsSource = states;
    }

    private void OnStateSelected(object sender, EventArgs e)
    {
        // The else branch handles a cleared selection: the city picker is emptied and disabled so
        // no city can be picked without a state.
        if (StatePicker.SelectedItem is string selectedState)
        {
            var cities = _locationService.GetCitiesForState(selectedState);
            CityPicker.ItemsSource = cities;
            CityPicker.IsEnabled = true;
            // Clears any city chosen under the previous state so it cannot be submitted with the
            // new one.
            CityPicker.SelectedIndex = -1;
        }
        else
        {
            CityPicker.ItemsSource = null;
            CityPicker.IsEnabled = false;
        }
    }

    private async void OnUploadPhotoClicked(object? sender, EventArgs e)
    {
        try
        {
            // The action sheet returns the tapped button's text; Cancel or dismissal matches
            // neither branch, result stays null and nothing changes.
            var action = await DisplayActionSheet("Select Photo", "Cancel", null, "Take Photo", "Choose from Gallery");
            
            FileResult? result = null;
            
            if (action == "Take Photo")
            {
                var status = await Permissions.CheckStatusAsync<Permissions.Camera>();
                if (status != PermissionStatus.Granted)
                {
                    status = await Permissions.RequestAsync<Permissions.Camera>();
                    if (status != PermissionStatus.Granted)
                    {
                        await DisplayAlert("Permission Denied", "Camera permission is required to take photos", "OK");
                        return;
                    }
                }

                // Storage write permission is requested, but its outcome does not stop the capture
                // below.
                var storageStatus = await Permissions.CheckStatusAsync<Permissions.StorageWrite>();
                if (storageStatus != PermissionStatus.Granted)
                {
                    await Permissions.RequestAsync<Permissions.StorageWrite>();
                }

                if (MediaPicker.IsCaptureSupported)
                {
                    result = await MediaPicker.CapturePhotoAsync();
                }
                else
                {
                    await DisplayAlert("Not Supported", "Camera is not available on this device", "OK");
                    return;
                }
            }
            else if (action == "Choose from Gallery")
            {
                var status = await Permissions.CheckStatusAsync<Permissions.StorageRead>();
                if (status != PermissionStatus.Granted)
                {
                    status = await Permissions.RequestAsync<Permissions.StorageRead>();
                    if (status != PermissionStatus.Granted)
                    {
                        await DisplayAlert("Permission Denied", "Storage permission is required to select photos", "OK");
                        return;
                    }
                }

                result = await MediaPicker.PickPhotoAsync();
            }
            
            // Result is null when the user backs out of the camera or gallery, leaving any earlier
            // photo in place.
            if (result != null)
            {
                using var stream = await result.OpenReadAsync();
                using var memoryStream = new MemoryStream();
                await stream.CopyToAsync(memoryStream);
                // The byte array is kept so the preview's stream factory can open a fresh
                // MemoryStream each time the image is loaded.
                var photoBytes = memoryStream.ToArray();
                _photoBase64 = Convert.ToBase64String(photoBytes);
                
                PhotoPreview.Source = ImageSource.FromStream(() => new MemoryStream(photoBytes));
                PhotoPreview.IsVisible = true;
            }
        }
        catch (Exception ex)
        {
            // Catches permission, picker and stream errors; if the failure comes before the base64
            // step, the earlier photo stays.
            await DisplayAlert("Error", $"Failed to select photo: {ex.Message}", "OK");
        }
    }

    private async void OnRegisterClicked(object? sender, EventArgs e)
    {
        // Prevent multiple clicks
        if (!RegisterButton.IsEnabled)
            return;
            
        // Validation
        if (string.IsNullOrWhiteSpace(NameEntry.Text) ||
            string.IsNullOrWhiteSpace(EmailEntry.Text) ||
            string.IsNullOrWhiteSpace(PasswordEntry.Text) ||
            string.IsNullOrWhiteSpace(ConfirmPasswordEntry.Text) ||
            string.IsNullOrWhiteSpace(InviteCodeEntry.Text) ||
            YearPicker.SelectedItem == null ||
            GenderPicker.SelectedItem == null ||
            GenderPreferencePicker.SelectedItem == null ||
            StatePicker.SelectedItem == null ||
            CityPicker.SelectedItem == null)
        {
            // Bio, photo, social handles and phone number are optional and not checked here.
            await DisplayAlert("Error", "Please fill all required fields", "OK");
            return;
        }

        // Strength is checked before the match, so a weak password gets the strength message even
        // when the two entries differ.
        if (!IsPasswordValid(PasswordEntry.Text))
        {
            await DisplayAlert("Error", "Password must be at least 8 characters with 1 uppercase letter, 1 number, and 1 special character", "OK");
            return;
        }

        if (PasswordEntry.Text != ConfirmPasswordEntry.Text)
        {
            await DisplayAlert("Error", "Passwords do not match", "OK");
            return;
        }

        // Puts the page in a busy state; the finally block below restores it whatever happens.
        RegisterButton.IsEnabled = false;
        RegisterButton.Text = "Registering...";
        RegisterLoadingIndicator.IsVisible = true;
        RegisterLoadingIndicator.IsRunning = true;

        try
        {
            // The validation above has made sure these selections are not null.
            var state = StatePicker.SelectedItem.ToString()!;
            var city = CityPicker.SelectedItem.ToString()!;
            // Coordinates come from the chosen city and state rather than from the device's
            // location.
            var (latitude, longitude) = _locationService.GetCoordinates(city, state);

            var request = new RegisterRequest
            {
                Name = NameEntry.Text,
                Email = EmailEntry.Text,
                Password = PasswordEntry.Text,
                YearOfBirth = int.Parse(YearPicker.SelectedItem.ToString()!),
                Gender = GenderPicker.SelectedItem.ToString()!,
                GenderPreference = GenderPreferencePicker.SelectedItem.ToString()!,
                State = state,
                City = city,
                Latitude = latitude,
                Longitude = longitude,
                Bio = BioEditor.Text ?? string.Empty,
                PhotoBase64 = _photoBase64,
                Instagram = string.IsNullOrWhiteSpace(InstagramEntry.Text) ? null : InstagramEntry.Text.Trim(),
                Facebook = string.IsNullOrWhiteSpace(FacebookEntry.Text) ? null : FacebookEntry.Text.Trim(),
                Snapchat = string.IsNullOrWhiteSpace(SnapchatEntry.Text) ? null : SnapchatEntry.Text.Trim(),
                TikTok = string.IsNullOrWhiteSpace(TikTokEntry.Text) ? null : TikTokEntry.Text.Trim(),
                Twitter = string.IsNullOrWhiteSpace(TwitterEntry.Text) ? null : TwitterEntry.Text.Trim(),
                LinkedIn = string.IsNullOrWhiteSpace(LinkedInEntry.Text) ? null : LinkedInEntry.Text.Trim(),
                PhoneNumber = string.IsNullOrWhiteSpace(PhoneNumberEntry.Text) ? null : PhoneNumberEntry.Text.Trim(),
                InviteCode = InviteCodeEntry.Text.Trim().ToUpper()
            };

            // The result carries either Data or an ErrorMessage instead of throwing for a failed
            // registration; errors that still throw reach the catch below.
            var response = await _apiService.PostWithErrorAsync<RegisterRequest, AuthResponse>("/auth/register", request);
            
            if (response.IsSuccess && response.Data != null)
            {
                // Token and user id are stored for later sessions, then set on ApiService so the
                // next requests are authenticated.
                await Microsoft.Maui.Storage.SecureStorage.SetAsync("auth_token", response.Data.Token);
                await Microsoft.Maui.Storage.SecureStorage.SetAsync("user_id", response.Data.User.Id.ToString());
                _apiService.SetAuthToken(response.Data.Token);
                
                // DisclaimerPage comes from the app's service container; if it cannot be resolved,
                // the thrown exception is shown by the catch below.
                var disclaimerPage = Application.Current?.Handler?.MauiContext?.Services.GetRequiredService<DisclaimerPage>();
                await Navigation.PushAsync(disclaimerPage ?? throw new InvalidOperationException("Failed to resolve DisclaimerPage"));
            }
            else
            {
                // Falls back to a generic message when the server gives no error text.
                await DisplayAlert("Registration Error", response.ErrorMessage ?? "Registration failed. Please try again.", "OK");
            }
        }
        catch (Exception ex)
        {
            await DisplayAlert("Error", $"Failed to register: {ex.Message}", "OK");
        }
        finally
        {
            // Also runs after a successful push, so the page is usable again if the user navigates
            // back.
            RegisterButton.IsEnabled = true;
            RegisterButton.Text = "Register";
            RegisterLoadingIndicator.IsVisible = false;
            RegisterLoadingIndicator.IsRunning = false;
        }
    }

    private async void OnLoginTapped(object? sender, EventArgs e)
    {
        // Returns to the page below this one on the navigation stack.
        await Navigation.PopAsync();
    }

    private void OnSocialMediaToggleTapped(object? sender, EventArgs e)
    {
        _socialMediaExpanded = !_socialMediaExpanded;
        SocialMediaContainer.IsVisible = _socialMediaExpanded;
        // Arrow points up while the section is open and down while closed.
        SocialMediaToggleIcon.Text = _socialMediaExpanded ? "▲" : "▼";
    }

    private void OnPasswordTextChanged(object? sender, TextChangedEventArgs e)
    {
        if (!string.IsNullOrEmpty(e.NewTextValue))
        {
            // Hint stays visible while there is text; it turns green once every rule passes and
            // gray otherwise.
            PasswordRequirementsLabel.IsVisible = true;
            
            if (IsPasswordValid(e.NewTextValue))
            {
                PasswordRequirementsLabel.TextColor = Color.FromArgb("#4CAF50");
            }
            else
            {
                PasswordRequirementsLabel.TextColor = Color.FromArgb("#666666");
            }
        }
        else
        {
            PasswordRequirementsLabel.IsVisible = false;
        }
        
        // Check password match
        CheckPasswordMatch();
    }

    private void OnConfirmPasswordTextChanged(object? sender, TextChangedEventArgs e)
    {
        CheckPasswordMatch();
    }

    private void CheckPasswordMatch()
    {
        // Nothing is shown until the confirmation field has text, so the user is not warned before
        // typing it.
        if (!string.IsNullOrEmpty(ConfirmPasswordEntry.Text))
        {
            if (PasswordEntry.Text != ConfirmPasswordEntry.Text)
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

    private bool IsPasswordValid(string password)
    {
        // Needs 8 or more characters with an ASCII uppercase letter, a digit and one of the listed
        // symbols; for example, "Abcdefg1!" passes and "abcdefg1!" fails for lack of an uppercase
        // letter.
        if (string.IsNullOrEmpty(password))
            return false;

        // Check minimum length
        if (password.Length < 8)
            return false;

        // Check for at least one uppercase letter
        if (!Regex.IsMatch(password, @"[A-Z]"))
            return false;

        // Check for at least one digit
        if (!Regex.IsMatch(password, @"[0-9]"))
            return false;

        // Check for at least one special character
        if (!Regex.IsMatch(password, @"[!@#$%^&*()_+=\[{\]};:<>|./?,-]"))
            return false;

        return true;
    }
}
