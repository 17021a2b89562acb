using Cyrirel.Models;
using Cyrirel.Services;
using Microsoft.Maui.Storage;
using Cyrirel.Helpers;

namespace Cyrirel.Views;

public partial class ProfileViewPage : ContentPage
{
    private readonly ApiService _apiService;
    private readonly IConfigurationService _configService;
    /// <summary>
    /// Identifies which profile is fetched, whose ratings are averaged and who is unfriended; it is
    /// set once in the constructor.
    /// </summary>
    private int _userId;
    private bool _isFriend;
    /// <summary>
    /// Null until a fetch succeeds; the handlers and binding properties use ?. so they still work
    /// before then.
    /// </summary>
    private Profile? _profile;

    public ProfileViewPage(ApiService apiService, IConfigurationService configService, int userId, bool isFriend = false)
    {
        InitializeComponent();
        
        _apiService = apiService;
        _configService = configService;
        _userId = userId;
        _isFriend = isFriend;
        
        // The page is its own binding source, so XAML bindings read HasInstagram, InstagramUrl and
        // the rest. Those only change after LoadProfile raises OnPropertyChanged(string.Empty).
        BindingContext = this;
    }

    /// <summary>
    /// Runs on every appearance, so returning to this page fetches the profile and ratings again.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        
        var token = await SecureStorage.GetAsync("auth_token");
        // When storage holds no token, SetAuthToken is not called, and the request goes out with
        // whatever state the service already has.
        if (!string.IsNullOrEmpty(token))
        {
            _apiService.SetAuthToken(token);
        }
        
        await LoadProfile();
    }

    /// <summary>
    /// Fetches the profile, queues the UI update on the main thread, then awaits the rating load. A
    /// null profile leaves the UI untouched and skips the ratings.
    /// </summary>
    private async Task LoadProfile()
    {
        try
        {
            // Fetch profile data
            _profile = await _apiService.GetAsync<Profile>($"profile/{_userId}");
            
            if (_profile != null)
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    // Update UI
                    TitleLabel.Text = _profile.Name;
                    NameLabel.Text = _profile.Name;
                    // The race segment is added only for a real answer. With Age 30, Gender "Male"
                    // and Race "R", the line reads "30 years old • Male • R". An empty race or
                    // "Prefer not to say" leaves it as "30 years old • Male".
                    var raceInfo = !string.IsNullOrEmpty(_profile.Race) && _profile.Race != "Prefer not to say" ? " • " + _profile.Race : "";
                    BasicInfoLabel.Text = $"{_profile.Age} years old • {_profile.Gender}{raceInfo}";
                    
                    // Bio
                    if (!string.IsNullOrEmpty(_profile.Bio))
                    {
                        BioLabel.Text = _profile.Bio;
                        BioFrame.IsVisible = true;
                    }
                    else
                    {
                        BioFrame.IsVisible = false;
                    }
                    
                    // Location
                    if (!string.IsNullOrEmpty(_profile.City) && !string.IsNullOrEmpty(_profile.State))
                    {
                        // City and state give "City, State", and state alone gives just the state.
                        // A city without a state hides the location frame, because the first
                        // branch needs both.
                        LocationLabel.Text = $"{_profile.City}, {_profile.State}";
                        LocationFrame.IsVisible = true;
                    }
                    else if (!string.IsNullOrEmpty(_profile.State))
                    {
                        LocationLabel.Text = _profile.State;
                        LocationFrame.IsVisible = true;
                    }
                    else
                    {
                        LocationFrame.IsVisible = false;
                    }
                    
                    // Profile Image
                    var photoUrl = ProcessPhotoUrl(_profile.PhotoUrl, _profile.Gender);
                    // The source type depends on the normalized value: inline data URIs are
                    // decoded here, API image paths load in the background, and anything else is
                    // handed to the Image as a file or URI string.
                    if (photoUrl.StartsWith("data:"))
                    {
                        try
                        {
                            // The payload is everything after the first comma, so
                            // "data:image/png;base64,<payload>" yields just <payload>. With no
                            // comma, IndexOf returns -1 and the whole string is decoded.
                            var base64Data = photoUrl.Substring(photoUrl.IndexOf(',') + 1);
                            var imageBytes = Convert.FromBase64String(base64Data);
                            ProfileImage.Source = ImageSource.FromStream(() => new System.IO.MemoryStream(imageBytes));
                        }
                        catch (Exception)
                        {
                            // A malformed payload makes FromBase64String throw, and the male
                            // avatar is shown whatever the gender.
                            ProfileImage.Source = "avatar_male.svg";
                        }
                    }
                    else if (photoUrl.Contains("/api/image/"))
                    {
                        // Load API image asynchronously
                        ProfileImage.Source = "avatar_male.svg"; // Default while loading
                        // Discarded on purpose so the UI update is not held up; the placeholder
                        // set above stays if the load fails or returns null.
                        _ = LoadApiImageAsync(photoUrl);
                    }
                    else
                    {
                        ProfileImage.Source = photoUrl;
                    }
                    
                    // Social Media (only show if friends)
                    if (_profile.IsFriend)
                    {
                        // The remove button and the social section show only when the server
                        // reports a friendship. Each handle label becomes visible only when its
                        // value is non-empty.
                        SocialMediaFrame.IsVisible = true;
                        RemoveFriendButton.IsVisible = true;
                        
                        if (!string.IsNullOrEmpty(_profile.Instagram))
                        {
                            // Only Instagram gets an "@" prefix; the other handles are shown as
                            // stored.
                            InstagramLabel.Text = $"@{_profile.Instagram}";
                            InstagramLabel.IsVisible = true;
                        }
                        
                        if (!string.IsNullOrEmpty(_profile.Facebook))
                        {
                            FacebookLabel.Text = _profile.Facebook;
                            FacebookLabel.IsVisible = true;
                        }
                        
                        if (!string.IsNullOrEmpty(_profile.Snapchat))
                        {
                            SnapchatLabel.Text = _profile.Snapchat;
                            SnapchatLabel.IsVisible = true;
                        }
                        
                        if (!string.IsNullOrEmpty(_profile.PhoneNumber))
                        {
                            PhoneLabel.Text = _profile.PhoneNumber;
                            PhoneLabel.IsVisible = true;
                        }
                    }
                    
                    // Rate button
                    RateButton.IsVisible = !_profile.HasRated;

                    // The Has* and *Url bindings read the profile that has just arrived.
                    OnPropertyChanged(string.Empty);
                });
                
                // Load rating summary
                await LoadRatingSummary();
            }
        }
        catch (Exception)
        {
            // LoadRatingSummary handles its own failures, so this alert mostly covers a failed
            // profile request.
            await DisplayAlert("Error", "Failed to load profile", "OK");
        }
    }

    /// <summary>
    /// Requests the category list and then the averages one after the other. If either comes back
    /// null, the rating area is left as it was.
    /// </summary>
    private async Task LoadRatingSummary()
    {
        try
        {
            // Get categories
            var categories = await _apiService.GetAsync<List<RatingCategory>>("/ratingcategories");
            
            // Get average ratings
            var averageRating = await _apiService.GetAsync<FlexibleAverageRating>($"flexiblerating/average/{_userId}");

            if (averageRating != null && categories != null)
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    // Set even when the count is zero, so "Based on 0 ratings" is shown next to
                    // the "No ratings yet" label.
                    RatingCountLabel.Text = $"Based on {averageRating.TotalRatings} ratings";
                    
                    if (averageRating.TotalRatings > 0)
                    {
                        // The overall score is the plain mean of the per-category averages, not
                        // weighted by rating count. For example, categories at 4.0 and 3.0 plus
                        // one with no entry give (4.0 + 3.0) / 2 = 3.5, shown as "3.5".
                        double totalSum = 0;
                        int totalCount = 0;

                        // Clear existing rating displays
                        RatingBreakdownContainer.Clear();
                        
                        // Build rating displays for each category
                        foreach (var category in categories.OrderBy(c => c.DisplayOrder))
                        {
                            // Categories and averages are matched by category name. A category
                            // with no average gets no row, and averages under names missing from
                            // the category list are ignored.
                            if (averageRating.Ratings.TryGetValue(category.Name, out var detail))
                            {
                                totalSum += detail.AverageValue;
                                totalCount++;
                                
                                // Each row has three columns: a 30-unit emoji column, a star-sized
                                // name column that takes the spare width, and an auto-width column
                                // for the colored score pill.
                                var ratingDisplay = new Grid
                                {
                                    ColumnDefinitions = new ColumnDefinitionCollection
                                    {
                                        new ColumnDefinition { Width = 30 },
                                        new ColumnDefinition { Width = GridLength.Star },
                                        new ColumnDefinition { Width = GridLength.Auto }
                                    },
                                    ColumnSpacing = 10
                                };

                                // Emoji
                                var emojiLabel = new Label
                                {
                                    Text = category.Emoji ?? "⭐",
                                    FontSize = 20,
                                    VerticalOptions = LayoutOptions.Center
                                };
                                Grid.SetColumn(emojiLabel, 0);
                                ratingDisplay.Children.Add(emojiLabel);

                                // Category name
                                var nameLabel = new Label
                                {
                                    Text = category.Name,
                                    FontSize = 14,
                                    TextColor = Color.FromArgb("#333"),
                                    VerticalOptions = LayoutOptions.Center
                                };
                                Grid.SetColumn(nameLabel, 1);
                                ratingDisplay.Children.Add(nameLabel);

                                // Rating circle with number
                                var ratingCircle = new Frame
                                {
                                    BackgroundColor = Color.FromArgb(category.Color ?? "#4A5899"),
                                    CornerRadius = 10,
                                    Padding = new Thickness(8, 4),
                                    HasShadow = false,
                                    Content = new Label
                                    {
                                        Text = detail.AverageValue.ToString("F1"),
                                        TextColor = Colors.White,
                                        FontAttributes = FontAttributes.Bold,
                                        FontSize = 12
                                    }
                                };
                                Grid.SetColumn(ratingCircle, 2);
                                ratingDisplay.Children.Add(ratingCircle);
                                
                                RatingBreakdownContainer.Add(ratingDisplay);
                            }
                        }

                        // Calculate overall average
                        if (totalCount > 0)
                        {
                            // The totalCount guard prevents a 0/0 NaN; when no category matched,
                            // OverallRatingLabel keeps its previous text.
                            var overallAverage = totalSum / totalCount;
                            OverallRatingLabel.Text = overallAverage.ToString("F1");
                        }
                    }
                    else
                    {
                        // With zero ratings the breakdown is replaced by a single centered
                        // placeholder label.
                        OverallRatingLabel.Text = "N/A";
                        RatingBreakdownContainer.Clear();
                        var noRatingsLabel = new Label
                        {
                            Text = "No ratings yet",
                            TextColor = Color.FromArgb("#999"),
                            FontSize = 14,
                            HorizontalOptions = LayoutOptions.Center
                        };
                        RatingBreakdownContainer.Add(noRatingsLabel);
                    }
                });
            }
        }
        catch (Exception)
        {
            await DisplayAlert("Error", "Failed to load ratings", "OK");
        }
    }

    private async void OnSocialMediaTapped(object sender, TappedEventArgs e)
    {
        // Only a non-empty string parameter, presumably one of the …Url properties, opens the
        // launcher.
        if (e.Parameter is string url && !string.IsNullOrEmpty(url))
        {
            await Launcher.OpenAsync(new Uri(url));
        }
    }

    private async void OnPhoneTapped(object sender, TappedEventArgs e)
    {
        if (!string.IsNullOrEmpty(_profile?.PhoneNumber))
        {
            try
            {
                // Dialing can throw, for example on a device without phone support, and the
                // failure is reported as an alert.
                Microsoft.Maui.ApplicationModel.Communication.PhoneDialer.Open(_profile.PhoneNumber);
            }
            catch (Exception)
            {
                await DisplayAlert("Error", "Unable to dial number", "OK");
            }
        }
    }

    private async void OnRateButtonClicked(object sender, EventArgs e)
    {
        // Only shows an alert; no rating is submitted.
        await DisplayAlert("Rate", $"Rating functionality for {_profile?.Name} coming soon!", "OK");
    }

    private async void OnRemoveFriendClicked(object sender, EventArgs e)
    {
        // Returns true when the user picks "Yes" and false for "No".
        var result = await DisplayAlert("Remove Friend", 
            $"Are you sure you want to remove {_profile?.Name} as a friend?", 
            "Yes", "No");
            
        if (result)
        {
            try
            {
                var success = await _apiService.DeleteAsync($"friendrequest/unfriend/{_userId}");
                // On success the page is popped; a false result from DeleteAsync closes nothing
                // and shows no message.
                if (success)
                {
                    await DisplayAlert("Success", "Friend removed", "OK");
                    await Navigation.PopAsync();
                }
            }
            catch (Exception)
            {
                await DisplayAlert("Error", "Failed to remove friend", "OK");
            }
        }
    }
    
    // Properties for UI binding
    public bool HasInstagram => !string.IsNullOrEmpty(_profile?.Instagram);
    /// <summary>
    /// These are computed on every read from the current _profile, so they stay false until a
    /// profile with that field has loaded.
    /// </summary>
    public bool HasFacebook => !string.IsNullOrEmpty(_profile?.Facebook);
    public bool HasSnapchat => !string.IsNullOrEmpty(_profile?.Snapchat);
    public bool HasPhoneNumber => !string.IsNullOrEmpty(_profile?.PhoneNumber);
    
    public string InstagramUrl => $"https://instagram.com/{_profile?.Instagram}";
    public string FacebookUrl => $"https://facebook.com/{_profile?.Facebook}";
    public string SnapchatUrl => $"https://snapchat.com/add/{_profile?.Snapchat}";
    
    /// <summary>
    /// Loads an image through ImageHelper and swaps it in. Exceptions are swallowed so the
    /// placeholder stays without an alert.
    /// </summary>
    private async Task LoadApiImageAsync(string url)
    {
        try
        {
            var imageSource = await Cyrirel.Helpers.ImageHelper.LoadImageFromUrl(url);
            if (imageSource != null)
            {
                // The continuation after the await may not be on the main thread, so the Image
                // source is set through the dispatcher.
                Device.BeginInvokeOnMainThread(() =>
                {
                    ProfileImage.Source = imageSource;
                });
            }
        }
        catch (Exception)
        {
        }
    }
    
    /// <summary>
    /// Maps a stored photo value to something an Image can use. "/uploads/a.jpg" becomes the
    /// static-file base URL plus that path, and data URIs and absolute URLs pass through unchanged.
    /// An empty value falls back to an avatar chosen by gender.
    /// </summary>
    private string ProcessPhotoUrl(string? photoUrl, string? gender)
    {
        try
        {
            if (!string.IsNullOrEmpty(photoUrl))
            {
                if (photoUrl.StartsWith("data:"))
                {
                    return photoUrl;
                }
                else if (photoUrl.StartsWith("/"))
                {
                    var baseUrl = _apiService.GetStaticFileBaseUrl();
                    return baseUrl + photoUrl;
                }
                else
                {
                    return photoUrl;
                }
            }
            
            // The comparison ignores case, so "Female" and "FEMALE" both pick the female avatar;
            // null or any other gender gets the male one.
            return gender?.ToLower() == "female" ? "avatar_female.svg" : "avatar_male.svg";
        }
        catch (Exception)
        {
            // Any exception here, for example from GetStaticFileBaseUrl, falls back to the male
            // avatar.
            return "avatar_male.svg";
        }
    }
}
