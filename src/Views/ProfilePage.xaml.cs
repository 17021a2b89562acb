/*
 * Shows the signed-in user's profile and lets the user edit it, manage photos and view a
 * self-rating. When the page appears, LoadUserProfile sets the stored token on ApiService and then
 * fetches the profile and the self-rating. It fills read-only entries, pickers, photo thumbnails
 * and a list of rating rows. Edit takes a snapshot of the shown text and swaps the demographic
 * entries for pickers. Save copies picker and entry values into _currentUser and PUTs it, while
 * Cancel restores the snapshot and resets the pickers from _currentUser. _currentUser is the
 * shared state that upload, photo management, save and cancel all read, and each photo change
 * reloads it from the server.
 */
using Cyrirel.Models;
using Cyrirel.Services;
using System.Collections.ObjectModel;
using Microsoft.Maui.Storage;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Media;
using Microsoft.Maui.ApplicationModel;

namespace Cyrirel.Views;

public partial class ProfilePage : ContentPage
{
    /// <summary>
    /// Used for every server call on this page and passed on to SelfRatingPage. LoadUserProfile
    /// sets the auth token on it before loading the profile.
    /// </summary>
    private readonly ApiService _apiService;
    /// <summary>
    /// Not used by this page itself; it is only handed to SelfRatingPage when that page is opened.
    /// </summary>
    private readonly IConfigurationService _configService;
    /// <summary>
    /// Profile last fetched from /profile/me, null until a load returns one. Save writes edits into
    /// this object before sending it, and Cancel reads it to put the pickers back.
    /// </summary>
    private User? _currentUser;

    // Store original values for cancel functionality
    private string? _originalBio;
    /// <summary>
    /// Keyed by entry name (Instagram, Facebook, Snapchat, TikTok, Twitter, LinkedIn, PhoneNumber).
    /// Edit overwrites every key each time, and Cancel reads them with GetValueOrDefault, so a
    /// cancel before any edit yields null for each.
    /// </summary>
    private Dictionary<string, string?> _originalSocialMedia;

    // Self-rating fields
    private SelfRating? _currentSelfRating;
    /// <summary>
    /// Replaced on each self-rating load. The null check in LoadSelfRating covers a null result
    /// from the server.
    /// </summary>
    private List<RatingCategory> _ratingCategories;

    // Location service
    private LocationService _locationService;

    // Store original demographic values for cancel
    private string? _originalYear;
    private string? _originalGender;
    private string? _originalRace;
    private string? _originalGenderPreference;
    private string? _originalState;
    private string? _originalCity;

    /// <summary>
    /// Both services come from the caller, while LocationService is built here. InitializePickers
    /// must run after InitializeComponent, because it fills pickers declared in XAML. It must also
    /// run after _locationService is set, because it reads the state list from it.
    /// </summary>
    public ProfilePage(ApiService apiService, IConfigurationService configService)
    {
        InitializeComponent();
        _apiService = apiService;
        _configService = configService;
        _originalSocialMedia = new Dictionary<string, string?>();
        _ratingCategories = new List<RatingCategory>();
        _locationService = new LocationService();

        InitializePickers();
    }

    private void InitializePickers()
    {
        // Year picker
        var currentYear = DateTime.Now.Year;
        var yearItems = new ObservableCollection<string>();
        // Offers birth years from 18 down to 100 years before the current year, newest first,
        // which is 83 entries. Items are strings, and OnSaveClicked parses them back with
        // int.Parse.
        for (int year = currentYear - 18; year >= currentYear - 100; year--)
        {
            yearItems.Add(year.ToString());
        }
        YearPicker.ItemsSource = yearItems;

        // State picker
        var states = _locationService.GetStates().OrderBy(s => s).ToList();
        // States are sorted alphabetically before display. Subscribing here means every later
        // change of the selected state rebuilds the city list, including the changes LoadProfile
        // and OnCancelClicked make in code.
        StatePicker.ItemsSource = states;
        StatePicker.SelectedIndexChanged += OnStateSelected;
    }

    private void OnStateSelected(object? sender, EventArgs e)
    {
        // Replaces the city list with the chosen state's cities, sorted, and clears the city
        // selection, so a city from the former state can't stay selected. When the state selection
        // becomes null, nothing changes and the old city list stays.
        if (StatePicker.SelectedItem != null)
        {
            var selectedState = StatePicker.SelectedItem.ToString();
            var cities = _locationService.GetCitiesForState(selectedState!).OrderBy(c => c).ToList();
            CityPicker.ItemsSource = cities;
            CityPicker.SelectedIndex = -1;
        }
    }

    /// <summary>
    /// Runs each time the page is shown, including on return from SelfRatingPage, so the profile
    /// and self-rating are fetched again on every appearance.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        await LoadUserProfile();
    }

    /// <summary>
    /// Nothing loads when the stored token is missing or empty, and the fields then keep what they
    /// showed before. The profile loads before the self-rating. Each load catches its own errors,
    /// so a failed profile load still lets the self-rating load.
    /// </summary>
    public async Task LoadUserProfile()
    {
        var token = await SecureStorage.GetAsync("auth_token");
        if (!string.IsNullOrEmpty(token))
        {
            _apiService.SetAuthToken(token);
            await LoadProfile();
            await LoadSelfRating();
        }
    }

    private async Task LoadProfile()
    {
        try
        {
            // Any exception here or in the UI update below ends in the single 'Failed to load
            // profile' alert. A null result leaves the page unchanged.
            _currentUser = await _apiService.GetAsync<User>("/profile/me");
            if (_currentUser != null)
            {
                // Update UI on main thread
                await Device.InvokeOnMainThreadAsync(async () =>
                {
                    NameEntry.Text = _currentUser.Name;
                    EmailEntry.Text = _currentUser.Email;

                    // Demographics
                    YearEntry.Text = _currentUser.YearOfBirth.ToString();
                    GenderEntry.Text = _currentUser.Gender;
                    // The read-only entries show placeholder text for missing values, while the
                    // pickers below use their own defaults. For race, that means 'Not specified'
                    // in the entry but 'Prefer not to say' in the picker.
                    RaceEntry.Text = _currentUser.Race ?? "Not specified";
                    GenderPreferenceEntry.Text = _currentUser.GenderPreference ?? "Everyone";
                    StateEntry.Text = _currentUser.State ?? "Not set";
                    CityEntry.Text = _currentUser.City ?? "Not set";

                    // Set picker values
                    YearPicker.SelectedItem = _currentUser.YearOfBirth.ToString();
                    GenderPicker.SelectedItem = _currentUser.Gender;
                    RacePicker.SelectedItem = _currentUser.Race ?? "Prefer not to say";
                    GenderPreferencePicker.SelectedItem = _currentUser.GenderPreference ?? "Everyone";

                    // Set state and city
                    if (!string.IsNullOrEmpty(_currentUser.State) && _currentUser.State != "Not set")
                    {
                        // Setting the state fires OnStateSelected, which loads that state's cities
                        // and clears the city selection. That is why the city list is set again
                        // and the city selected only after this line; doing these steps in the
                        // other order would lose the city.
                        StatePicker.SelectedItem = _currentUser.State;
                        if (!string.IsNullOrEmpty(_currentUser.City) && _currentUser.City != "Not set")
                        {
                            var cities = _locationService.GetCitiesForState(_currentUser.State).OrderBy(c => c).ToList();
                            CityPicker.ItemsSource = cities;
                            CityPicker.SelectedItem = _currentUser.City;
                        }
                    }

                    BioEditor.Text = _currentUser.Bio;
                    InstagramEntry.Text = _currentUser.Instagram;
                    FacebookEntry.Text = _currentUser.Facebook;
                    SnapchatEntry.Text = _currentUser.Snapchat;
                    TikTokEntry.Text = _currentUser.TikTok;
                    TwitterEntry.Text = _currentUser.Twitter;
                    LinkedInEntry.Text = _currentUser.LinkedIn;
                    PhoneNumberEntry.Text = _currentUser.PhoneNumber;

                    // Thumbnails are rebuilt on every profile load, including the reloads after a
                    // photo upload, a primary change and a deletion.
                    await LoadUserPhotos();

                    // Without a PhotoUrl, a bundled avatar is chosen: the female one when Gender
                    // is 'female' in any letter case, and the male one otherwise, including when
                    // Gender is null.
                    if (!string.IsNullOrEmpty(_currentUser.PhotoUrl))
                    {
                        // Build full URL for static file
                        var photoUrl = _currentUser.PhotoUrl;
                        // A path under /api/ is joined to the API base URL after its trailing
                        // slash is removed, so a base of 'B/' and a path of '/api/p/1' give
                        // 'B/api/p/1'. Any other rooted path is joined to the static file base,
                        // and anything else is used as it is.
                        if (photoUrl.StartsWith("/api/"))
                        {
                            photoUrl = _apiService.GetBaseUrl().TrimEnd('/') + photoUrl;
                        }
                        else if (photoUrl.StartsWith("/"))
                        {
                            photoUrl = _apiService.GetStaticFileBaseUrl() + photoUrl;
                        }
                        ProfileImage.Source = await Helpers.SecureImageSource.FromUrlAsync(photoUrl);
                    }
                    else
                    {
                        // Default avatar based on gender
                        ProfileImage.Source = _currentUser.Gender?.ToLower() == "female" ? "avatar_female.svg" : "avatar_male.svg";
                    }
                });
            }
        }
        catch (Exception)
        {
            await DisplayAlert("Error", "Failed to load profile", "OK");
        }
    }

    /// <summary>
    /// Lets the user take or pick a photo, shows it at once, then uploads it and reloads the
    /// profile. Choosing Cancel or dismissing the sheet matches neither option and leaves photo
    /// null, so nothing further happens.
    /// </summary>
    private async void OnAddPhotoClicked(object sender, EventArgs e)
    {
        try
        {
            // Show action sheet with options
            string action = await DisplayActionSheet("Select Photo", "Cancel", null, "Take Photo", "Choose from Gallery");

            FileResult? photo = null;

            if (action == "Take Photo")
            {
                // Check camera permission
                var cameraStatus = await Permissions.CheckStatusAsync<Permissions.Camera>();
                // Asks for camera access only when it isn't already granted, and stops with an
                // alert if the request is refused.
                if (cameraStatus != PermissionStatus.Granted)
                {
                    cameraStatus = await Permissions.RequestAsync<Permissions.Camera>();
                    if (cameraStatus != PermissionStatus.Granted)
                    {
                        await DisplayAlert("Permission Denied", "Camera permission is required to take photos", "OK");
                        return;
                    }
                }

                // Check write external storage permission (needed for saving photos on Android)
                var storageStatus = await Permissions.CheckStatusAsync<Permissions.StorageWrite>();
                if (storageStatus != PermissionStatus.Granted)
                {
                    // The result of this request is not checked, so capture goes ahead whether or
                    // not write access is granted.
                    await Permissions.RequestAsync<Permissions.StorageWrite>();
                }

                if (MediaPicker.IsCaptureSupported)
                {
                    photo = await MediaPicker.CapturePhotoAsync();
                }
                else
                {
                    await DisplayAlert("Not Supported", "Camera is not available on this device", "OK");
                    return;
                }
            }
            else if (action == "Choose from Gallery")
            {
                // Check gallery permission
                var storageStatus = await Permissions.CheckStatusAsync<Permissions.StorageRead>();
                if (storageStatus != PermissionStatus.Granted)
                {
                    storageStatus = await Permissions.RequestAsync<Permissions.StorageRead>();
                    if (storageStatus != PermissionStatus.Granted)
                    {
                        await DisplayAlert("Permission Denied", "Storage permission is required to select photos", "OK");
                        return;
                    }
                }

                // PickPhotoAsync gives null when the user backs out, which ends the handler at the
                // null check below.
                photo = await MediaPicker.PickPhotoAsync();
            }

            if (photo != null)
            {
                // Upload photo to server
                using var stream = await photo.OpenReadAsync();
                // The whole file is read into memory once, so the same bytes feed both the local
                // preview and the base64 upload.
                using var memoryStream = new MemoryStream();
                await stream.CopyToAsync(memoryStream);
                var photoBytes = memoryStream.ToArray();
                // The preview is set before the upload, so it stays on screen even if the upload
                // fails. FromStream gets a factory that opens a new MemoryStream over the same
                // bytes on each call.
                var base64 = Convert.ToBase64String(photoBytes);

                // Update local image
                ProfileImage.Source = ImageSource.FromStream(() => new MemoryStream(photoBytes));

                // Upload to server
                if (_currentUser != null)
                {
                    // The first photo becomes primary: IsPrimary is true when Photos is null or
                    // empty. Without a loaded profile nothing is sent, and only the preview
                    // changes.
                    var photoData = new
                    {
                        PhotoBase64 = $"data:image/jpeg;base64,{base64}",
                        IsPrimary = _currentUser.Photos == null || !_currentUser.Photos.Any()
                    };

                    // A null response counts as a failure. On success the profile is reloaded, so
                    // the thumbnails and main photo then come from the server.
                    var response = await _apiService.PostAsync<object, UserPhoto>("profile/me/photos", photoData);
                    if (response != null)
                    {
                        await DisplayAlert("Success", "Photo uploaded successfully", "OK");
                        await LoadProfile(); // Reload to show new photo
                    }
                    else
                    {
                        await DisplayAlert("Error", "Failed to save photo to server", "OK");
                    }
                }
            }
        }
        catch (Exception ex)
        {
            await DisplayAlert("Error", $"Failed to update photo: {ex.Message}", "OK");
        }
    }

    /// <summary>
    /// Takes a snapshot of the shown text before any change, then switches to edit mode.
    /// Demographic entries give way to pickers, the bio and contact entries become writable, and
    /// Save and Cancel replace Edit. The snapshot comes from the entries, so it includes
    /// placeholder text such as 'Not set'.
    /// </summary>
    private void OnEditClicked(object sender, EventArgs e)
    {
        // Store original values
        _originalBio = BioEditor.Text;
        _originalYear = YearEntry.Text;
        _originalGender = GenderEntry.Text;
        _originalRace = RaceEntry.Text;
        _originalGenderPreference = GenderPreferenceEntry.Text;
        _originalState = StateEntry.Text;
        _originalCity = CityEntry.Text;
        _originalSocialMedia["Instagram"] = InstagramEntry.Text;
        _originalSocialMedia["Facebook"] = FacebookEntry.Text;
        _originalSocialMedia["Snapchat"] = SnapchatEntry.Text;
        _originalSocialMedia["TikTok"] = TikTokEntry.Text;
        _originalSocialMedia["Twitter"] = TwitterEntry.Text;
        _originalSocialMedia["LinkedIn"] = LinkedInEntry.Text;
        _originalSocialMedia["PhoneNumber"] = PhoneNumberEntry.Text;

        // Enable editing
        YearEntry.IsVisible = false;
        YearPicker.IsVisible = true;
        GenderEntry.IsVisible = false;
        GenderPicker.IsVisible = true;
        RaceEntry.IsVisible = false;
        RacePicker.IsVisible = true;
        GenderPreferenceEntry.IsVisible = false;
        GenderPreferencePicker.IsVisible = true;
        StateEntry.IsVisible = false;
        StatePicker.IsVisible = true;
        CityEntry.IsVisible = false;
        CityPicker.IsVisible = true;

        BioEditor.IsReadOnly = false;
        InstagramEntry.IsReadOnly = false;
        FacebookEntry.IsReadOnly = false;
        SnapchatEntry.IsReadOnly = false;
        TikTokEntry.IsReadOnly = false;
        TwitterEntry.IsReadOnly = false;
        LinkedInEntry.IsReadOnly = false;
        PhoneNumberEntry.IsReadOnly = false;

        // Toggle button visibility
        EditButton.IsVisible = false;
        SaveButton.IsVisible = true;
        CancelButton.IsVisible = true;
    }

    /// <summary>
    /// Copies a picker into _currentUser and its entry only when that picker has a selection, so an
    /// unselected picker leaves its field as loaded. Text fields are always copied. The view
    /// returns to read-only after UpdateProfile finishes, whether the save worked or not, and also
    /// when no profile is loaded.
    /// </summary>
    private async void OnSaveClicked(object sender, EventArgs e)
    {
        if (_currentUser != null)
        {
            // Update demographics from pickers
            if (YearPicker.SelectedItem != null)
            {
                // Every year item is the string form of an int built in InitializePickers, so
                // int.Parse receives digits only.
                _currentUser.YearOfBirth = int.Parse(YearPicker.SelectedItem.ToString()!);
                YearEntry.Text = YearPicker.SelectedItem.ToString();
            }
            if (GenderPicker.SelectedItem != null)
            {
                _currentUser.Gender = GenderPicker.SelectedItem.ToString()!;
                GenderEntry.Text = GenderPicker.SelectedItem.ToString();
            }
            if (RacePicker.SelectedItem != null)
            {
                _currentUser.Race = RacePicker.SelectedItem.ToString();
                RaceEntry.Text = RacePicker.SelectedItem.ToString();
            }
            if (GenderPreferencePicker.SelectedItem != null)
            {
                _currentUser.GenderPreference = GenderPreferencePicker.SelectedItem.ToString();
                GenderPreferenceEntry.Text = GenderPreferencePicker.SelectedItem.ToString();
            }
            if (StatePicker.SelectedItem != null)
            {
                _currentUser.State = StatePicker.SelectedItem.ToString();
                StateEntry.Text = StatePicker.SelectedItem.ToString();
            }
            // Coordinates are looked up only when a city is selected, using the city and state now
            // held in _currentUser. Item1 is stored as latitude and Item2 as longitude.
            if (CityPicker.SelectedItem != null)
            {
                _currentUser.City = CityPicker.SelectedItem.ToString();
                CityEntry.Text = CityPicker.SelectedItem.ToString();

                // Update coordinates
                var coordinates = _locationService.GetCoordinates(_currentUser.City!, _currentUser.State!);
                _currentUser.Latitude = coordinates.Item1;
                _currentUser.Longitude = coordinates.Item2;
            }

            _currentUser.Bio = BioEditor.Text;
            _currentUser.Instagram = InstagramEntry.Text;
            _currentUser.Facebook = FacebookEntry.Text;
            _currentUser.Snapchat = SnapchatEntry.Text;
            _currentUser.TikTok = TikTokEntry.Text;
            _currentUser.Twitter = TwitterEntry.Text;
            _currentUser.LinkedIn = LinkedInEntry.Text;
            _currentUser.PhoneNumber = PhoneNumberEntry.Text;

            // Runs after every field has been copied, so the PUT carries the whole edited profile.
            await UpdateProfile();
        }

        // Toggle fields
        YearEntry.IsVisible = true;
        YearPicker.IsVisible = false;
        GenderEntry.IsVisible = true;
        GenderPicker.IsVisible = false;
        RaceEntry.IsVisible = true;
        RacePicker.IsVisible = false;
        GenderPreferenceEntry.IsVisible = true;
        GenderPreferencePicker.IsVisible = false;
        StateEntry.IsVisible = true;
        StatePicker.IsVisible = false;
        CityEntry.IsVisible = true;
        CityPicker.IsVisible = false;
        BioEditor.IsReadOnly = true;
        InstagramEntry.IsReadOnly = true;
        FacebookEntry.IsReadOnly = true;
        SnapchatEntry.IsReadOnly = true;
        TikTokEntry.IsReadOnly = true;
        TwitterEntry.IsReadOnly = true;
        LinkedInEntry.IsReadOnly = true;
        PhoneNumberEntry.IsReadOnly = true;
        EditButton.IsVisible = true;
        SaveButton.IsVisible = false;
        CancelButton.IsVisible = false;
    }

    /// <summary>
    /// Puts the entries back to the Edit snapshot and leaves _currentUser untouched, so nothing is
    /// sent to the server.
    /// </summary>
    private void OnCancelClicked(object sender, EventArgs e)
    {
        // Restore original values
        BioEditor.Text = _originalBio;
        YearEntry.Text = _originalYear;
        GenderEntry.Text = _originalGender;
        RaceEntry.Text = _originalRace;
        GenderPreferenceEntry.Text = _originalGenderPreference;
        StateEntry.Text = _originalState;
        CityEntry.Text = _originalCity;
        InstagramEntry.Text = _originalSocialMedia.GetValueOrDefault("Instagram");
        FacebookEntry.Text = _originalSocialMedia.GetValueOrDefault("Facebook");
        SnapchatEntry.Text = _originalSocialMedia.GetValueOrDefault("Snapchat");
        TikTokEntry.Text = _originalSocialMedia.GetValueOrDefault("TikTok");
        TwitterEntry.Text = _originalSocialMedia.GetValueOrDefault("Twitter");
        LinkedInEntry.Text = _originalSocialMedia.GetValueOrDefault("LinkedIn");
        PhoneNumberEntry.Text = _originalSocialMedia.GetValueOrDefault("PhoneNumber");

        // The pickers go back to the saved profile too, or a later save would store the cancelled
        // choices. The state comes first, as its change replaces the city list.
        YearPicker.SelectedItem = _currentUser?.YearOfBirth.ToString();
        GenderPicker.SelectedItem = _currentUser?.Gender;
        RacePicker.SelectedItem = _currentUser?.Race ?? "Prefer not to say";
        GenderPreferencePicker.SelectedItem = _currentUser?.GenderPreference ?? "Everyone";
        StatePicker.SelectedItem = _currentUser?.State;
        CityPicker.SelectedItem = _currentUser?.City;

        // Toggle fields
        YearEntry.IsVisible = true;
        YearPicker.IsVisible = false;
        GenderEntry.IsVisible = true;
        GenderPicker.IsVisible = false;
        RaceEntry.IsVisible = true;
        RacePicker.IsVisible = false;
        GenderPreferenceEntry.IsVisible = true;
        GenderPreferencePicker.IsVisible = false;
        StateEntry.IsVisible = true;
        StatePicker.IsVisible = false;
        CityEntry.IsVisible = true;
        CityPicker.IsVisible = false;
        BioEditor.IsReadOnly = true;
        InstagramEntry.IsReadOnly = true;
        FacebookEntry.IsReadOnly = true;
        SnapchatEntry.IsReadOnly = true;
        TikTokEntry.IsReadOnly = true;
        TwitterEntry.IsReadOnly = true;
        LinkedInEntry.IsReadOnly = true;
        PhoneNumberEntry.IsReadOnly = true;
        EditButton.IsVisible = true;
        SaveButton.IsVisible = false;
        CancelButton.IsVisible = false;
    }

    /// <summary>
    /// Sends _currentUser, which its only caller has checked is not null. Success is shown only for
    /// a non-null response, a null response shows nothing, and an exception shows its message.
    /// </summary>
    private async Task UpdateProfile()
    {
        try
        {
            var response = await _apiService.PutAsync<User, User>("profile/me", _currentUser!);
            if (response != null)
            {
                await DisplayAlert("Success", "Profile updated successfully", "OK");
            }
        }
        catch (Exception ex)
        {
            await DisplayAlert("Error", $"Failed to update profile: {ex.Message}", "OK");
        }
    }

    /// <summary>
    /// Loads through the secure loader and falls back to the gender avatar when the loader returns
    /// null or throws. The null case is turned into an exception so both failures end in the same
    /// catch.
    /// </summary>
    private async Task LoadImageWithFallback(string imageUrl)
    {
        try
        {
            var imageSource = await Cyrirel.Helpers.SecureImageSource.FromUrlAsync(imageUrl);
            if (imageSource != null)
            {
                ProfileImage.Source = imageSource;
            }
            else
            {
                throw new Exception("Failed to load image");
            }
        }
        catch (Exception)
        {
            // Fallback to default avatar based on gender
            ProfileImage.Source = _currentUser?.Gender?.ToLower() == "female" ? "avatar_female.svg" : "avatar_male.svg";
        }
    }

    // Load and display user photos
    private async Task LoadUserPhotos()
    {
        try
        {
            // The strip is cleared and redrawn only when there are photos. With none, or no
            // profile, the thumbnail strip and manage button are just hidden.
            if (_currentUser?.Photos != null && _currentUser.Photos.Any())
            {
                // Clear existing thumbnails
                PhotoThumbnails.Clear();

                // Show all photos
                foreach (var photo in _currentUser.Photos.OrderBy(p => p.DisplayOrder))
                {
                    // A 60 by 60 frame with corner radius 30 clips each thumbnail to a circle. The
                    // primary photo gets the dark background and the others a light grey one.
                    var thumbnail = new Microsoft.Maui.Controls.Frame
                    {
                        WidthRequest = 60,
                        HeightRequest = 60,
                        CornerRadius = 30,
                        Padding = 0,
                        IsClippedToBounds = true,
                        BackgroundColor = photo.IsPrimary ? Color.FromArgb("#2B3A67") : Color.FromArgb("#F0F0F0")
                    };

                    // Only /api/ paths are expanded here. LoadProfile also maps other rooted paths
                    // to the static file base.
                    var photoUrl = photo.PhotoUrl;
                    // Build full URL for static file
                    if (!string.IsNullOrEmpty(photoUrl) && photoUrl.StartsWith("/api/"))
                    {
                        photoUrl = _apiService.GetBaseUrl().TrimEnd('/') + photoUrl;
                    }

                    // Fallback to default avatar
                    if (string.IsNullOrEmpty(photoUrl))
                    {
                        // An empty URL falls back to the gender avatar file name, which is then
                        // passed to the same loader as the real URLs.
                        photoUrl = _currentUser?.Gender?.ToLower() == "female" ? "avatar_female.svg" : "avatar_male.svg";
                    }

                    // Each image loads in a posted main-thread callback, so the loop adds every
                    // frame without waiting for downloads, and the images fill in later.
                    var image = new Image
                    {
                        Aspect = Aspect.AspectFill
                    };

                    // Load image using secure image source
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        image.Source = await Cyrirel.Helpers.SecureImageSource.FromUrlAsync(photoUrl);
                    });

                    var tapGesture = new TapGestureRecognizer();
                    // Each lambda captures its own loop photo, because a foreach variable is new
                    // on each pass, so a tap shows the photo that thumbnail was drawn for.
                    tapGesture.Tapped += (s, e) => OnPhotoThumbnailTapped(photo);
                    thumbnail.GestureRecognizers.Add(tapGesture);

                    thumbnail.Content = image;
                    PhotoThumbnails.Children.Add(thumbnail);
                }

                // Show thumbnails scroll and manage button only if we have photos
                PhotosScrollView.IsVisible = true;
                ManagePhotosButton.IsVisible = true;

                // Set the main photo to the primary photo
                var primaryPhoto = _currentUser.Photos.FirstOrDefault(p => p.IsPrimary) ?? _currentUser.Photos.First();
                if (!string.IsNullOrEmpty(primaryPhoto.PhotoUrl))
                {
                    var mainPhotoUrl = primaryPhoto.PhotoUrl;
                    if (mainPhotoUrl.StartsWith("/api/"))
                    {
                        mainPhotoUrl = _apiService.GetBaseUrl().TrimEnd('/') + mainPhotoUrl;
                    }

                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        ProfileImage.Source = await Cyrirel.Helpers.SecureImageSource.FromUrlAsync(mainPhotoUrl);
                    });
                }
            }
            else
            {
                // Hide thumbnails if no photos
                PhotosScrollView.IsVisible = false;
                ManagePhotosButton.IsVisible = false;
            }
        }
        catch (Exception)
        {
            // Silently fail - photos are not critical
        }
    }

    /// <summary>
    /// Shows the tapped photo in the main image. A photo with no URL leaves the main image
    /// unchanged.
    /// </summary>
    private async void OnPhotoThumbnailTapped(UserPhoto photo)
    {
        if (!string.IsNullOrEmpty(photo.PhotoUrl))
        {
            var photoUrl = photo.PhotoUrl;
            if (photoUrl.StartsWith("/api/"))
            {
                photoUrl = _apiService.GetBaseUrl().TrimEnd('/') + photoUrl;
            }
            ProfileImage.Source = await Cyrirel.Helpers.SecureImageSource.FromUrlAsync(photoUrl);
        }
    }

    /// <summary>
    /// Advances to the next photo in list order and wraps around at the end. With one photo or none
    /// it does nothing.
    /// </summary>
    private async void OnMainPhotoTapped(object sender, EventArgs e)
    {
        // Allow cycling through photos when tapping the main photo
        if (_currentUser?.Photos != null && _currentUser.Photos.Count > 1)
        {
            // Find current photo index (check if current source matches a photo URL)
            var currentIndex = 0;
            // The loop stops at once while a file image, such as a default avatar, is shown.
            // Otherwise it looks for the first photo whose URL is contained in the shown URI. If
            // nothing matches, currentIndex stays 0.
            for (int i = 0; i < _currentUser.Photos.Count; i++)
            {
                if (ProfileImage.Source is FileImageSource)
                    break;

                var uriSource = ProfileImage.Source as UriImageSource;
                if (uriSource != null && uriSource.Uri?.ToString().Contains(_currentUser.Photos[i].PhotoUrl) == true)
                {
                    currentIndex = i;
                    break;
                }
            }

            // Get next photo
            var nextIndex = (currentIndex + 1) % _currentUser.Photos.Count;
            // With three photos and the third one shown, currentIndex 2 gives (2 + 1) % 3 = 0, the
            // first photo. With no match, index 1, the second photo, comes next.
            var nextPhoto = _currentUser.Photos[nextIndex];

            if (!string.IsNullOrEmpty(nextPhoto.PhotoUrl))
            {
                var photoUrl = nextPhoto.PhotoUrl;
                if (photoUrl.StartsWith("/api/"))
                {
                    photoUrl = _apiService.GetBaseUrl().TrimEnd('/') + photoUrl;
                }
                ProfileImage.Source = await Cyrirel.Helpers.SecureImageSource.FromUrlAsync(photoUrl);
            }
        }
    }

    /// <summary>
    /// Dismissing the sheet or picking Cancel matches no branch and does nothing. Reorder only
    /// shows a notice.
    /// </summary>
    private async void OnManagePhotosClicked(object sender, EventArgs e)
    {
        // Show options for managing photos
        string action = await DisplayActionSheet("Manage Photos", "Cancel", null,
            "Set Primary Photo", "Delete Photo", "Reorder Photos");

        if (action == "Set Primary Photo")
        {
            await SetPrimaryPhoto();
        }
        else if (action == "Delete Photo")
        {
            await DeletePhoto();
        }
        else if (action == "Reorder Photos")
        {
            await DisplayAlert("Coming Soon", "Photo reordering will be available soon", "OK");
        }
    }

    /// <summary>
    /// Labels each photo with its DisplayOrder plus one, so DisplayOrder 0 becomes 'Photo 1'. The
    /// chosen label is mapped back to its position in Photos with Array.IndexOf. If two photos
    /// share a DisplayOrder their labels match, and the first one's position is used.
    /// </summary>
    private async Task SetPrimaryPhoto()
    {
        if (_currentUser?.Photos == null || !_currentUser.Photos.Any())
            return;

        // Show list of photos to set as primary
        var photoOptions = _currentUser.Photos
            .Select(p => $"Photo {p.DisplayOrder + 1}")
            .ToArray();

        var selected = await DisplayActionSheet("Select Primary Photo", "Cancel", null, photoOptions);
        if (!string.IsNullOrEmpty(selected) && selected != "Cancel")
        {
            var index = Array.IndexOf(photoOptions, selected);
            if (index >= 0 && index < _currentUser.Photos.Count)
            {
                var photo = _currentUser.Photos[index];
                try
                {
                    // null is passed as the body, so the photo Id in the path selects the new
                    // primary. The reload afterwards refreshes the thumbnails and the main image.
                    await _apiService.PutAsync($"profile/me/photos/{photo.Id}/primary", null!);
                    await DisplayAlert("Success", "Primary photo updated", "OK");
                    await LoadProfile(); // Reload to reflect changes
                }
                catch (Exception)
                {
                    await DisplayAlert("Error", "Failed to set primary photo", "OK");
                }
            }
        }
    }

    /// <summary>
    /// Works like SetPrimaryPhoto, but marks the primary label with ' (Primary)' and asks for
    /// confirmation, adding a warning when the primary photo is chosen. The server call happens
    /// only after 'Delete' is confirmed.
    /// </summary>
    private async Task DeletePhoto()
    {
        if (_currentUser?.Photos == null || !_currentUser.Photos.Any())
            return;

        // Show list of photos to delete
        var photoOptions = _currentUser.Photos
            .Select(p => $"Photo {p.DisplayOrder + 1}" + (p.IsPrimary ? " (Primary)" : ""))
            .ToArray();

        var selected = await DisplayActionSheet("Select Photo to Delete", "Cancel", null, photoOptions);
        if (!string.IsNullOrEmpty(selected) && selected != "Cancel")
        {
            var index = Array.IndexOf(photoOptions, selected);
            if (index >= 0 && index < _currentUser.Photos.Count)
            {
                var photo = _currentUser.Photos[index];

                bool answer = await DisplayAlert("Confirm Delete",
                    $"Are you sure you want to delete this photo?{(photo.IsPrimary ? " This is your primary photo." : "")}",
                    "Delete", "Cancel");

                if (answer)
                {
                    try
                    {
                        await _apiService.DeleteAsync($"profile/me/photos/{photo.Id}");
                        await DisplayAlert("Success", "Photo deleted", "OK");
                        await LoadProfile(); // Reload to reflect changes
                    }
                    catch (Exception)
                    {
                        await DisplayAlert("Error", "Failed to delete photo", "OK");
                    }
                }
            }
        }
    }

    /// <summary>
    /// Fetches the categories and then the self-rating; if either is null, only 'Never' is shown.
    /// Rows are drawn from the rating's own details and their Category, so the fetched category
    /// list serves only as that null check. Any exception is swallowed, and the section keeps what
    /// it showed.
    /// </summary>
    private async Task LoadSelfRating()
    {
        try
        {
            // Load rating categories
            _ratingCategories = await _apiService.GetAsync<List<RatingCategory>>("/ratingcategories");

            // Get current self-rating from server
            _currentSelfRating = await _apiService.GetAsync<SelfRating>("/selfrating");

            if (_currentSelfRating != null && _ratingCategories != null)
            {
                // Rows are built in a posted main-thread callback. Details are ordered by their
                // category's DisplayOrder, and a detail without a category sorts as 0.
                Device.BeginInvokeOnMainThread(() =>
                {
                    // Clear existing ratings
                    SelfRatingContainer.Clear();

                    // Add each rating
                    foreach (var detail in _currentSelfRating.RatingDetails.OrderBy(d => d.Category?.DisplayOrder ?? 0))
                    {
                        // Each row has a fixed 40-unit emoji column, a name column taking the
                        // remaining width, and a value column sized to its text.
                        var ratingGrid = new Grid
                        {
                            ColumnDefinitions =
                            {
                                new ColumnDefinition { Width = 40 },
                                new ColumnDefinition { Width = GridLength.Star },
                                new ColumnDefinition { Width = GridLength.Auto }
                            },
                            ColumnSpacing = 10
                        };

                        // Missing category data falls back to a star emoji here and to the name
                        // 'Unknown' below.
                        var emojiLabel = new Label
                        {
                            Text = detail.Category?.Emoji ?? "⭐",
                            FontSize = 24,
                            VerticalOptions = LayoutOptions.Center,
                            HorizontalOptions = LayoutOptions.Center
                        };
                        ratingGrid.Add(emojiLabel, 0);

                        var nameLabel = new Label
                        {
                            Text = detail.Category?.Name ?? "Unknown",
                            FontSize = 16,
                            VerticalOptions = LayoutOptions.Center,
                            TextColor = Color.FromArgb("#333")
                        };
                        ratingGrid.Add(nameLabel, 1);

                        var valueLabel = new Label
                        {
                            Text = detail.Value.ToString(),
                            FontSize = 18,
                            FontAttributes = FontAttributes.Bold,
                            VerticalOptions = LayoutOptions.Center,
                            TextColor = Color.FromArgb("#4A5899")
                        };
                        ratingGrid.Add(valueLabel, 2);

                        SelfRatingContainer.Add(ratingGrid);
                    }

                    // Update last updated label
                    var updateDate = _currentSelfRating.UpdatedAt ?? _currentSelfRating.CreatedAt;
                    // UpdatedAt is used when set, and CreatedAt otherwise. The format gives the
                    // abbreviated month, day, four-digit year and a 12-hour time with AM/PM.
                    LastUpdatedLabel.Text = $"Last updated: {updateDate:MMM d, yyyy 'at' h:mm tt}";
                });
            }
            else
            {
                // No ratings yet
                Device.BeginInvokeOnMainThread(() =>
                {
                    LastUpdatedLabel.Text = "Last updated: Never";
                });
            }
        }
        catch (Exception)
        {
            // Silently fail - self rating is optional
        }
    }

    /// <summary>
    /// Pushes a new SelfRatingPage on each tap. When that page is popped, OnAppearing runs again
    /// here and reloads the profile and the self-rating.
    /// </summary>
    private async void OnUpdateSelfRatingClicked(object sender, EventArgs e)
    {
        // Navigate to self-rating page
        await Navigation.PushAsync(new SelfRatingPage(_apiService, _configService, true));
    }
}
