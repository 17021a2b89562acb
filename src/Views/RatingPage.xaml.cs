/*
 * Drives a screen that shows one profile at a time, lets the user score it on server-defined
 * categories with 1–10 sliders, and then shows how that score compares with the averages. When the
 * page appears it sets the stored auth token on the API service, loads the categories once to
 * build the sliders, and then fetches a profile or redraws the one already held. Shared state ties
 * the handlers together: the current profile, the category list with its sliders and labels keyed
 * by category id, and the photo list with the index being shown. The page also sends, cancels and
 * accepts friend requests, files reports, opens a full-screen image view, and mirrors the unread
 * notification count on a badge.
 */
using System.Text.Json;
using Microsoft.Maui.Media;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls.Shapes;
using Cyrirel.Models;
using Cyrirel.Services;
using Cyrirel.Controls;
using Cyrirel.Helpers;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;

namespace Cyrirel.Views
{
    public partial class RatingPage : ContentPage
    {
        /// <summary>
        /// Sends every server request and supplies the base URLs used to turn server-relative photo
        /// paths into full addresses.
        /// </summary>
        private readonly ApiService _apiService;
        /// <summary>
        /// The profile on screen. It is null before the first load, after a failed load and when no
        /// profiles are left. Most handlers return early or show an alert while it is null.
        /// </summary>
        private Profile _currentProfile;
        /// <summary>
        /// Categories from the server. The list stays empty until a load succeeds, and while it is
        /// empty submitting does nothing and OnAppearing tries the load again.
        /// </summary>
        private List<RatingCategory> _categories = new List<RatingCategory>();
        /// <summary>
        /// Slider for each category, keyed by category id. CreateRatingControls rebuilds it, and
        /// the slider handler, reset and submit all read from it.
        /// </summary>
        private Dictionary<int, Slider> _categorySliders = new Dictionary<int, Slider>();
        /// <summary>
        /// Text label that shows the rounded slider value, keyed by the same category id as the
        /// slider.
        /// </summary>
        private Dictionary<int, Label> _categoryValueLabels = new Dictionary<int, Label>();
        /// <summary>
        /// Emoji label that reflects the rounded slider value, keyed by category id.
        /// </summary>
        private Dictionary<int, Label> _categoryEmojiLabels = new Dictionary<int, Label>();
        /// <summary>
        /// Null when the service cannot be resolved, and each use checks for that first.
        /// </summary>
        private readonly NotificationService _notificationService;
        /// <summary>
        /// Position in _currentPhotos of the photo in the main image. ShowPhoto sets it and the
        /// previous/next handlers read it.
        /// </summary>
        private int _currentPhotoIndex = 0;
        /// <summary>
        /// Photos of the current profile sorted by display order, or a single entry built from
        /// PhotoUrl. LoadProfilePhotos clears and refills it for each profile.
        /// </summary>
        private List<UserPhoto> _currentPhotos = new List<UserPhoto>();

        /// <summary>
        /// The API service is injected. The notification service is looked up from the running
        /// app's service provider and may end up null.
        /// </summary>
        public RatingPage(ApiService apiService)
        {
            InitializeComponent();
            _apiService = apiService;
            try
            {
                // Each step is null-conditional, so a missing application, handler or context
                // gives null rather than an exception. The catch also turns any lookup failure
                // into null.
                _notificationService = Application.Current?.Handler?.MauiContext?.Services?.GetService<NotificationService>();
            }
            catch { _notificationService = null; }
        }

        /// <summary>
        /// Fetches the next unrated profile and fills the whole card: text, photos, follow button
        /// and rating visibility. It ends in one of three states: a profile shown, an all-rated
        /// message, or an error message. The first two leave the comparison hidden, and the error
        /// and all-rated states also hide the rating panel. Each UI change is marshalled to the
        /// main thread because the method runs after awaits.
        /// </summary>
        public async Task LoadNextProfile()
        {
            try
            {
                // Get auth token from SecureStorage and set it
                var token = await SecureStorage.GetAsync("auth_token");

                // With no stored token the request still goes out, using whatever token the
                // service already holds.
                if (!string.IsNullOrEmpty(token))
                {
                    _apiService.SetAuthToken(token);
                }

                // Update UI on main thread to show loading state
                await MainThread.InvokeOnMainThreadAsync(() =>
                {
                    // Placeholder text shows while the request is pending. The branches below
                    // always replace it.
                    NameLabel.Text = "Loading...";
                    AgeGenderLabel.Text = "Please wait...";
                    BioLabel.Text = "";
                });

                // Try to get next unrated profile
                try
                {
                    // A null answer means "no more profiles". A failed request drops the old
                    // profile and goes on to the outer handler's connection error.
                    _currentProfile = await _apiService.GetAsync<Profile>("profile/next");
                }
                catch (Exception)
                {
                    // Clearing the profile means the next OnAppearing calls LoadNextProfile again
                    // instead of only reloading an image.
                    _currentProfile = null;
                    throw;
                }

                // Update UI on main thread
                if (_currentProfile != null)
                {
                    // All card updates run in one main-thread callback. The async lambda is
                    // awaited, so the photo loads finish before LoadNextProfile returns.
                    await MainThread.InvokeOnMainThreadAsync(async () =>
                    {
                        NameLabel.Text = _currentProfile.Name;
                        
                        // Format demographic info
                        var raceInfo = !string.IsNullOrEmpty(_currentProfile.Race) && _currentProfile.Race != "Prefer not to say" 
                            ? $", {_currentProfile.Race}" 
                            : "";
                        // For example, Age 30, Gender "Female" and Race "Asian" give "30 years
                        // old, Female, Asian". An empty Race, or "Prefer not to say", leaves off
                        // the last part.
                        AgeGenderLabel.Text = $"{_currentProfile.Age} years old, {_currentProfile.Gender}{raceInfo}";
                        
                        // A null bio shows a fixed message, but an empty bio stays blank.
                        BioLabel.Text = _currentProfile.Bio ?? "No bio available";

                        // Load photos from API or fallback to single photo
                        await LoadProfilePhotos();

                        // Handle PhotoUrl
                        if (!string.IsNullOrEmpty(_currentProfile.PhotoUrl))
                        {
                            
                            // When PhotoUrl is set, the branches below run after LoadProfilePhotos
                            // and replace whatever image ShowPhoto(0) put into ProfileImage. The
                            // first thumbnail is still highlighted.
                            if (_currentProfile.PhotoUrl.StartsWith("data:"))
                            {
                                // Handle data URL
                                var base64Data = _currentProfile.PhotoUrl.Substring(_currentProfile.PhotoUrl.IndexOf(',') + 1);
                                // Takes everything after the first comma as base64. With no comma,
                                // IndexOf gives -1 and the whole string is decoded. Bad base64
                                // throws and ends in the outer error handler.
                                var imageBytes = Convert.FromBase64String(base64Data);
                                // The bytes are captured once, and the factory makes a fresh
                                // stream on each call, so the image can be read again.
                                ProfileImage.Source = ImageSource.FromStream(() => new MemoryStream(imageBytes));
                            }
                            else if (_currentProfile.PhotoUrl.StartsWith("/"))
                            {
                                // Handle server-relative paths like /image/username
                                var baseUrl = _apiService.GetStaticFileBaseUrl();
                                // The static-file base is added in front of the path as-is, so the
                                // path's leading slash becomes the separator.
                                var photoUrl = baseUrl + _currentProfile.PhotoUrl;
                                // Tries the URL, then an https rewrite for http URLs, and falls
                                // back to the gender avatar.
                                await LoadImageWithFallback(photoUrl);
                            }
                            else if (_currentProfile.PhotoUrl.StartsWith("http://") || _currentProfile.PhotoUrl.StartsWith("https://"))
                            {
                                // Handle absolute URLs
                                if (_currentProfile.PhotoUrl.Contains("/api/image/"))
                                {
                                    // Absolute URLs that contain the image API segment go through
                                    // ImageHelper instead of being assigned directly.
                                    var imageSource = await Cyrirel.Helpers.ImageHelper.LoadImageFromUrl(_currentProfile.PhotoUrl);
                                    if (imageSource != null)
                                    {
                                        ProfileImage.Source = imageSource;
                                    }
                                    else
                                    {
                                        // A null image source from the helper shows the gender
                                        // avatar instead of leaving an empty image.
                                        UseGenderPlaceholder();
                                    }
                                }
                                else
                                {
                                    // Any other absolute URL is assigned as a plain string, which
                                    // MAUI turns into a URI image source.
                                    ProfileImage.Source = _currentProfile.PhotoUrl;
                                }
                            }
                            else
                            {
                                // Strings without a known prefix, such as a bundled file name, are
                                // also handed to MAUI as-is.
                                ProfileImage.Source = _currentProfile.PhotoUrl;
                            }
                        }
                        else if (_currentPhotos.Count == 0)
                        {
                            // Without any photo, only a gender of "female", in any letter case,
                            // gets the female avatar. Every other value, including null, gets the
                            // male one.
                            ProfileImage.Source = _currentProfile.Gender?.ToLower() == "female" ? "avatar_female.svg" : "avatar_male.svg";
                        }

                        // Sets the follow button from the friend flags that came with the fetched
                        // profile.
                        UpdateFollowButton();
                        
                        // Hide rating frame if user has already been rated
                        RatingFrame.IsVisible = !_currentProfile.HasRated;
                        
                        // A previous comparison is hidden so the new profile starts with only the
                        // rating panel, or with nothing if the profile is already rated.
                        ComparisonFrame.IsVisible = false;
                        // Puts the sliders back to 5 so scores from the last profile do not carry
                        // over.
                        ResetSliders();
                    });
                }
                else
                {
                    // A null profile is the end-of-list case. The rating and comparison panels are
                    // hidden so nothing can be submitted.
                    await MainThread.InvokeOnMainThreadAsync(async () =>
                    {
                        // This text stays until another load runs, for example from the refresh or
                        // next buttons.
                        NameLabel.Text = "That's all folks! 🎬";
                        AgeGenderLabel.Text = "You've rated everyone available";
                        BioLabel.Text = "Come back later for more profiles to rate!";

                        RatingFrame.IsVisible = false;
                        ComparisonFrame.IsVisible = false;

                        // The alert is awaited inside the main-thread callback, so LoadNextProfile
                        // does not finish until it is dismissed.
                        await DisplayAlert("All caught up! 🎉", 
                            "Looks like you've rated everyone available right now.\n\n" +
                            "Check back later when more people join, or invite your friends to join the fun!", 
                            "Got it!");
                    });
                }
            }
            catch (Exception ex)
            {
                // Reached by a failed profile request, which the inner catch rethrows, and by any
                // failure while filling the card, such as bad base64 in a data URL.
                await MainThread.InvokeOnMainThreadAsync(async () =>
                {
                    // Both panels are hidden so no rating can be sent against a stale or null
                    // profile.
                    NameLabel.Text = "Error loading profile";
                    AgeGenderLabel.Text = "Please check your connection";
                    BioLabel.Text = "";
                    RatingFrame.IsVisible = false;
                    ComparisonFrame.IsVisible = false;

                    // The exception message is shown to the user as part of the alert text.
                    await DisplayAlert("Error", 
                        $"Failed to load profile:\n\n{ex.Message}\n\n" +
                        "Make sure:\n" +
                        "1. The API is running (dotnet run --project Cyrirel.API)\n" +
                        "2. You're connected to the internet\n" +
                        "3. Your authentication token is valid", 
                        "OK");
                });
            }
        }

        /// <summary>
        /// Setting Value raises ValueChanged only when the value differs, so sliders already at 5
        /// keep their labels, which already read 5.
        /// </summary>
        private void ResetSliders()
        {
            // Only sliders built by CreateRatingControls exist here. Before the categories load,
            // this does nothing.
            foreach (var slider in _categorySliders.Values)
            {
                // 5 matches the starting value and label text that CreateRatingControls gives each
                // slider.
                slider.Value = 5;
            }
        }

        /// <summary>
        /// Keeps a category's number and emoji labels in step with its slider. Values are rounded
        /// the same way as in OnSubmitRatingClicked, so the label shows what will be sent.
        /// </summary>
        private void OnSliderValueChanged(object sender, ValueChangedEventArgs e)
        {
            // Math.Round rounds halves to even, so 6.5 shows 6 and 7.5 shows 8.
            var slider = sender as Slider;
            // Because the value is rounded, the labels shown always match what submit sends for
            // the same slider position.
            var value = (int)Math.Round(e.NewValue);
            // Works out the emoji before the category lookup so the value is mapped once.
            var emoji = GetEmojiForRating(value);

            // Find the category ID for this slider
            var categoryId = _categorySliders.FirstOrDefault(x => x.Value == slider).Key;

            // Because a missed lookup gives key 0, a category whose id is 0 or negative never gets
            // its labels updated.
            if (categoryId > 0)
            {
                // Update value label
                if (_categoryValueLabels.TryGetValue(categoryId, out var valueLabel))
                {
                    // Shows the rounded whole number, such as "7" for a slider value of 6.8.
                    valueLabel.Text = value.ToString();
                }

                // Update emoji
                if (_categoryEmojiLabels.TryGetValue(categoryId, out var emojiLabel))
                {
                    // For example, a value of 7 gives 😄.
                    emojiLabel.Text = emoji;
                }
            }
        }

        /// <summary>
        /// Maps each pair of scores to one emoji: 1–2, 3–4, 5–6, 7–8 and 9–10. Any value outside
        /// 1–10 falls back to the same face as 5–6.
        /// </summary>
        private string GetEmojiForRating(int value)
        {
            // Sliders span 1 to 10 and values are rounded, so the default arm is not reached from
            // the slider handler.
            return value switch
            {
                1 or 2 => "😢",
                3 or 4 => "😔",
                5 or 6 => "😊",
                7 or 8 => "😄",
                9 or 10 => "🤩",
                _ => "😊"
            };
        }

        /// <summary>
        /// Moves the friend relationship one step based on the current profile's flags. Already
        /// friends gives an info alert. A sent request is cancelled, a received one is accepted,
        /// and with no request a new one is sent. Local flags change only after the server reports
        /// success, and then the button is redrawn.
        /// </summary>
        private async void OnFollowClicked(object sender, EventArgs e)
        {
            // Nothing to follow while no profile is shown.
            if (_currentProfile == null) return;

            // int.Parse on the stored user id throws if it is not numeric, and that, like any
            // request failure, ends in the generic error alert.
            try
            {
                // Without a stored user id the tap is ignored with no message.
                var currentUserId = await SecureStorage.GetAsync("user_id");
                // An empty stored id is treated the same as a missing one.
                if (string.IsNullOrEmpty(currentUserId))
                {
                    // Returns before any request, so no friend call is made without a user id.
                    return;
                }

                // If already friends, don't allow further action
                if (_currentProfile.IsFriend)
                {
                    // No request is made for a profile that is already a friend.
                    await DisplayAlert("Info", "You are already friends!", "OK");
                    // Stops here so none of the request branches below run.
                    return;
                }

                // If there's a pending request
                if (_currentProfile.HasPendingFriendRequest)
                {
                    // A pending request whose direction is neither "sent" nor "received" matches
                    // no branch, so the tap does nothing.
                    if (_currentProfile.FriendRequestDirection == "sent")
                    {
                        // Cancel sent request
                        var cancelSuccess = await _apiService.DeleteAsync($"friendrequest/{_currentProfile.FriendRequestId}?userId={currentUserId}");
                        // On failure the flags stay as they were and the button does not change.
                        if (cancelSuccess)
                        {
                            // Clears all three request fields together, returning the profile to
                            // the no-request state.
                            _currentProfile.HasPendingFriendRequest = false;
                            _currentProfile.FriendRequestId = null;
                            _currentProfile.FriendRequestDirection = null;
                            // Redraws the button to show "Follow" again.
                            UpdateFollowButton();
                        }
                    }
                    else if (_currentProfile.FriendRequestDirection == "received")
                    {
                        // Accept received request
                        var acceptRequest = new
                        {
                            UserId = int.Parse(currentUserId),
                            Accept = true
                        };

                        // Any non-null result counts as success. The body of the response is not
                        // read.
                        var result = await _apiService.PutAsync<object, object>($"friendrequest/{_currentProfile.FriendRequestId}", acceptRequest);
                        // A null result leaves the flags and button as they were.
                        if (result != null)
                        {
                            // Marks the profile as a friend and clears the pending request fields.
                            _currentProfile.IsFriend = true;
                            _currentProfile.HasPendingFriendRequest = false;
                            _currentProfile.FriendRequestId = null;
                            _currentProfile.FriendRequestDirection = null;
                            // Redraws the button to show "Friends".
                            UpdateFollowButton();
                        }
                    }
                }
                else
                {
                    // Send new request
                    var newRequest = new
                    {
                        RequesterId = int.Parse(currentUserId),
                        RecipientId = _currentProfile.Id
                    };

                    // The request body is an anonymous object holding the requester and recipient
                    // ids.
                    var result = await _apiService.PostAsync<object, object>("friendrequest", newRequest);
                    // A null result leaves the profile with no pending request.
                    if (result != null)
                    {
                        // The flags change only after the server has answered.
                        _currentProfile.HasPendingFriendRequest = true;
                        // The untyped result is cast to JsonElement and its "id" property is read,
                        // so a different result shape throws into the catch below after the
                        // request was already made.
                        _currentProfile.FriendRequestId = ((JsonElement)result).GetProperty("id").GetInt32();
                        // Marking it "sent" means the next tap takes the cancel branch.
                        _currentProfile.FriendRequestDirection = "sent";
                        // Redraws the button to show "Request Sent".
                        UpdateFollowButton();
                    }
                }
            }
            catch (Exception)
            {
                // One message covers every failure in this handler.
                await DisplayAlert("Error", "Failed to update friend status", "OK");
            }
        }

        /// <summary>
        /// Sets the button's text and colour from the profile flags. Friend status wins over a
        /// pending request. A pending request shows "Request Sent" only when its direction is
        /// "sent", and every other direction shows "Accept Request".
        /// </summary>
        private void UpdateFollowButton()
        {
            // Leaves the button as it is while no profile is loaded.
            if (_currentProfile == null) return;

            if (_currentProfile.IsFriend)
            {
                // Friend status is checked first, so it wins even if a request is also pending.
                FollowButton.Text = "Friends";
                // Green, the same colour used for "Accept Request".
                FollowButton.BackgroundColor = Color.FromArgb("#4CAF50");
            }
            else if (_currentProfile.HasPendingFriendRequest)
            {
                // "sent" is the only value that selects the orange style.
                if (_currentProfile.FriendRequestDirection == "sent")
                {
                    // Tapping the button in this state cancels the request.
                    FollowButton.Text = "Request Sent";
                    // Orange for an outgoing request.
                    FollowButton.BackgroundColor = Color.FromArgb("#FF9800");
                }
                else // received
                {
                    // Reached for "received" and for any other direction while a request is
                    // pending.
                    FollowButton.Text = "Accept Request";
                    // Green, the same as the friend state.
                    FollowButton.BackgroundColor = Color.FromArgb("#4CAF50");
                }
            }
            else
            {
                // The default when there is no friendship and no pending request.
                FollowButton.Text = "Follow";
                // Purple for the default follow state.
                FollowButton.BackgroundColor = Color.FromArgb("#6B47DC");
            }
        }

        /// <summary>
        /// Builds one rating value per category that has a slider, posts them together, and shows
        /// the comparison the server sends back. It returns early without a profile or categories,
        /// and a null response shows nothing.
        /// </summary>
        private async void OnSubmitRatingClicked(object sender, EventArgs e)
        {
            // Returns with no message when there is no profile or no categories.
            if (_currentProfile == null || _categories.Count == 0) return;

            // A failed request or comparison display ends in the generic alert below.
            try
            {
                // Create rating values for all categories
                var ratingValues = new List<RatingValue>();
                // Categories without a slider are left out, so the request may hold fewer values
                // than there are categories.
                foreach (var category in _categories)
                {
                    // Values come from the sliders keyed by category id.
                    if (_categorySliders.TryGetValue(category.Id, out var slider))
                    {
                        // Each slider value is rounded half-to-even to a whole score, matching the
                        // label the user sees.
                        ratingValues.Add(new RatingValue
                        {
                            CategoryId = category.Id,
                            Value = (int)Math.Round(slider.Value)
                        });
                    }
                }

                // Create flexible rating request
                var flexibleRating = new CreateFlexibleRating
                {
                    RatedUserId = _currentProfile.Id,
                    Ratings = ratingValues
                };

                // The response carries both this user's scores and the averages for the profile.
                var comparisonResponse = await _apiService.PostAsync<CreateFlexibleRating, FlexibleRatingComparison>("flexiblerating", flexibleRating);
                // On a null response the rating panel stays visible and nothing else changes.
                if (comparisonResponse != null)
                {
                    // Replaces the rating panel with the comparison panel.
                    ShowComparison(comparisonResponse);
                }
            }
            catch (Exception)
            {
                await DisplayAlert("Error", "Failed to submit rating", "OK");
            }
        }

        /// <summary>
        /// Swaps the rating panel for the comparison panel, then pairs this user's score with the
        /// average for each category, matching by category name. Only pairs found in both
        /// dictionaries feed the graph and the summary. For example, scores 8 and 6 against
        /// averages 6.5 and 5.5 give 7.0, 6.0 and a green "+1.0".
        /// </summary>
        private void ShowComparison(FlexibleRatingComparison comparison)
        {
            // The panels are swapped even when there are no scores to compare.
            RatingFrame.IsVisible = false;
            // Shows the comparison panel in place of the rating panel.
            ComparisonFrame.IsVisible = true;

            // With no user scores, the graph and summary labels keep whatever they showed before.
            if (comparison.UserRating != null)
            {
                // Create comparison data for the graph
                var comparisonData = new List<RatingComparisonData>();
                // Running sums for the two summary means.
                double totalUserRating = 0;
                // Sum of the matching category averages.
                double totalAverageRating = 0;
                // Counts only categories found in both dictionaries, so it is the divisor for both
                // means.
                int categoryCount = 0;

                // Match categories by order
                foreach (var category in _categories.OrderBy(c => c.DisplayOrder))
                {
                    // A category missing from either dictionary is skipped completely, leaving it
                    // out of both the graph and the means.
                    if (comparison.UserRating.Ratings.TryGetValue(category.Name, out var userDetail) &&
                        comparison.AverageRating.Ratings.TryGetValue(category.Name, out var avgDetail))
                    {
                        // The graph points follow category display order.
                        comparisonData.Add(new RatingComparisonData
                        {
                            CategoryName = category.Name,
                            CategoryEmoji = category.Emoji,
                            UserRating = userDetail.Value,
                            AverageRating = avgDetail.AverageValue
                        });

                        // Adds this user's score for the category.
                        totalUserRating += userDetail.Value;
                        // Adds the average score for the category.
                        totalAverageRating += avgDetail.AverageValue;
                        // One more category matched in both dictionaries.
                        categoryCount++;
                    }
                }

                // Update the graph
                ComparisonGraph.Data = comparisonData;

                // Update summary values
                if (categoryCount > 0)
                {
                    // A plain mean of the matched categories, with no weighting.
                    var avgUserRating = totalUserRating / categoryCount;
                    // Mean of the matched averages, over the same categories.
                    var avgRating = totalAverageRating / categoryCount;
                    // Positive when this user scored above the average.
                    var difference = avgUserRating - avgRating;

                    // One decimal place, for example 7.0.
                    YourAverageLabel.Text = avgUserRating.ToString("F1");
                    // One decimal place, for example 6.0.
                    OverallAverageLabel.Text = avgRating.ToString("F1");
                    // Only positive values get an explicit "+". Negative values already carry "-",
                    // and zero shows "0.0".
                    DifferenceLabel.Text = difference > 0 ? $"+{difference:F1}" : difference.ToString("F1");
                    
                    // Color code the difference
                    DifferenceLabel.TextColor = difference > 0 ? Colors.Green : 
                                               difference < 0 ? Colors.Red : Colors.Gray;
                }
            }
        }

        /// <summary>
        /// Moves on whether or not the current profile was rated.
        /// </summary>
        private async void OnNextProfileClicked(object sender, EventArgs e)
        {
            // Reloads the card with the next profile.
            await LoadNextProfile();
        }

        /// <summary>
        /// Rebuilds the photo list, the indicator dots and the thumbnail strip for the current
        /// profile, then shows the first photo. Dots, thumbnails and the next button appear only
        /// when there is more than one photo. Any exception is swallowed, which can leave the strip
        /// partly built.
        /// </summary>
        private async Task LoadProfilePhotos()
        {
            try
            {
                // The list is cleared first so photos from the previous profile never stay behind.
                _currentPhotos.Clear();
                // Starts at the first photo.
                _currentPhotoIndex = 0;
                
                // Clear existing photo indicators and thumbnails
                PhotoIndicators.Children.Clear();
                // Removes the thumbnails from the previous profile.
                PhotoThumbnailsContainer.Children.Clear();

                // Check if profile has photos array
                if (_currentProfile?.Photos != null && _currentProfile.Photos.Any())
                {
                    // Replaces the list with a copy sorted by display order, so the server's order
                    // is not relied on.
                    _currentPhotos = _currentProfile.Photos.OrderBy(p => p.DisplayOrder).ToList();
                }
                else if (!string.IsNullOrEmpty(_currentProfile?.PhotoUrl))
                {
                    // Fallback to single photoUrl if no photos array
                    _currentPhotos.Add(new UserPhoto 
                    { 
                        PhotoUrl = _currentProfile.PhotoUrl, 
                        IsPrimary = true, 
                        DisplayOrder = 0 
                    });
                }

                // Set up photo indicators and navigation buttons
                if (_currentPhotos.Count > 1)
                {
                    // With more than one photo the user can move forward.
                    NextPhotoButton.IsVisible = true;
                    // The first photo has nothing before it.
                    PreviousPhotoButton.IsVisible = false; // Hide initially since we're starting at first photo
                    // The thumbnail strip appears only when there is more than one photo.
                    PhotoThumbnailsScrollView.IsVisible = true; // Show thumbnails for multi-photo profiles
                    
                    // Create simple indicator dots using Borders
                    for (int i = 0; i < _currentPhotos.Count; i++)
                    {
                        // One dot per photo. The first starts fully white to match index 0, and
                        // ShowPhoto recolours the dots later.
                        var dot = new Border
                        {
                            WidthRequest = 8,
                            HeightRequest = 8,
                            StrokeShape = new RoundRectangle { CornerRadius = 4 },
                            BackgroundColor = i == 0 ? Colors.White : Colors.White.WithAlpha(0.5f)
                        };
                        // Dot positions match photo indexes, which ShowPhoto relies on.
                        PhotoIndicators.Children.Add(dot);
                    }

                    // Create photo thumbnails
                    for (int i = 0; i < _currentPhotos.Count; i++)
                    {
                        // Photo for this thumbnail.
                        var photo = _currentPhotos[i];
                        // Each lambda gets its own copy, so each thumbnail tap opens its own photo
                        // and not the loop's final value.
                        var index = i; // Capture for closure
                        
                        // The first thumbnail starts highlighted, matching the first dot.
                        var thumbnailFrame = new Frame
                        {
                            WidthRequest = 60,
                            HeightRequest = 60,
                            CornerRadius = 5,
                            Padding = 2,
                            BackgroundColor = i == 0 ? Color.FromArgb("#2B3A67") : Colors.Transparent,
                            BorderColor = i == 0 ? Color.FromArgb("#2B3A67") : Color.FromArgb("#E0E0E0"),
                            HasShadow = false
                        };

                        // The image fills the thumbnail frame.
                        var thumbnailImage = new Image
                        {
                            Aspect = Aspect.AspectFill
                        };

                        // Load thumbnail image
                        Device.BeginInvokeOnMainThread(async () =>
                        {
                            // Thumbnails with no URL are left empty, with no placeholder.
                            if (!string.IsNullOrEmpty(photo.PhotoUrl))
                            {
                                // API paths use the main base URL with its trailing slash removed,
                                // so joining never gives a double slash.
                                if (photo.PhotoUrl.StartsWith("/api/"))
                                {
                                    // Base URL without a trailing slash.
                                    var baseUrl = _apiService.GetBaseUrl().TrimEnd('/');
                                    // The path's leading slash becomes the separator.
                                    var photoUrl = baseUrl + photo.PhotoUrl;
                                    // The awaited source is assigned whether or not it is null.
                                    thumbnailImage.Source = await Cyrirel.Helpers.SecureImageSource.FromUrlAsync(photoUrl);
                                }
                                else if (photo.PhotoUrl.StartsWith("/"))
                                {
                                    // Other server-relative paths use the static-file base, as the
                                    // main image does.
                                    var baseUrl = _apiService.GetStaticFileBaseUrl();
                                    // The path is appended to the static base as-is.
                                    var photoUrl = baseUrl + photo.PhotoUrl;
                                    // Loads the thumbnail from the joined address.
                                    thumbnailImage.Source = await Cyrirel.Helpers.SecureImageSource.FromUrlAsync(photoUrl);
                                }
                                else
                                {
                                    // Any other URL is fetched as given.
                                    thumbnailImage.Source = await Cyrirel.Helpers.SecureImageSource.FromUrlAsync(photo.PhotoUrl);
                                }
                            }
                        });

                        // Add tap gesture to thumbnail
                        var tapGesture = new TapGestureRecognizer();
                        // Taps go to the captured index.
                        tapGesture.Tapped += (s, e) => OnThumbnailTapped(index);
                        // Makes the whole thumbnail frame tappable.
                        thumbnailFrame.GestureRecognizers.Add(tapGesture);

                        // Places the image inside the frame.
                        thumbnailFrame.Content = thumbnailImage;
                        // Thumbnail positions match photo indexes, which ShowPhoto relies on for
                        // highlighting.
                        PhotoThumbnailsContainer.Children.Add(thumbnailFrame);
                    }
                }
                else
                {
                    // With zero or one photo all photo navigation is hidden.
                    NextPhotoButton.IsVisible = false;
                    // Hidden as well, since there is nowhere to go back to.
                    PreviousPhotoButton.IsVisible = false;
                    // No thumbnail strip for a single photo.
                    PhotoThumbnailsScrollView.IsVisible = false;
                }

                // Load the first photo
                if (_currentPhotos.Any())
                {
                    // The thumbnail loads are queued and run after this method returns, so the
                    // catch below does not cover them.
                    await ShowPhoto(0);
                }
            }
            catch (Exception)
            {
                // Handle error silently
            }
        }

        /// <summary>
        /// Makes one photo current, loads it into the main image, and updates the buttons, dots and
        /// thumbnails to match. Indexes outside the list are ignored.
        /// </summary>
        private async Task ShowPhoto(int index)
        {
            // Leaves everything unchanged for an index outside the list.
            if (index < 0 || index >= _currentPhotos.Count) return;

            // The index is saved before loading, so a failed load still moves the position.
            _currentPhotoIndex = index;
            // Photo to show.
            var photo = _currentPhotos[index];

            // Load the photo
            if (!string.IsNullOrEmpty(photo.PhotoUrl))
            {
                // Exceptions from loading, such as bad base64, reach the caller.
                await LoadPhotoIntoImageView(photo.PhotoUrl);
            }
            else
            {
                // A photo entry with no URL shows the gender avatar.
                UseGenderPlaceholder();
            }

            // Update navigation buttons
            PreviousPhotoButton.IsVisible = index > 0;
            // For example, with 3 photos at index 2 the next button hides and the previous button
            // shows.
            NextPhotoButton.IsVisible = index < _currentPhotos.Count - 1;

            // Update indicators
            for (int i = 0; i < PhotoIndicators.Children.Count; i++)
            {
                // Dots are matched to photos by position.
                if (PhotoIndicators.Children[i] is Border dot)
                {
                    // The current dot is fully white and the others are half transparent.
                    dot.BackgroundColor = i == index ? Colors.White : Colors.White.WithAlpha(0.5f);
                }
            }

            // Update thumbnail highlighting
            for (int i = 0; i < PhotoThumbnailsContainer.Children.Count; i++)
            {
                // Thumbnails are matched to photos by position.
                if (PhotoThumbnailsContainer.Children[i] is Frame frame)
                {
                    // The current thumbnail gets the dark fill.
                    frame.BackgroundColor = i == index ? Color.FromArgb("#2B3A67") : Colors.Transparent;
                    // The current thumbnail also gets the dark border, and the others get a light
                    // grey one.
                    frame.BorderColor = i == index ? Color.FromArgb("#2B3A67") : Color.FromArgb("#E0E0E0");
                }
            }
        }

        /// <summary>
        /// Moves back one photo.
        /// </summary>
        private async void OnPreviousPhotoClicked(object sender, EventArgs e)
        {
            // Does nothing on the first photo.
            if (_currentPhotoIndex > 0)
            {
                // ShowPhoto also updates the buttons and highlights.
                await ShowPhoto(_currentPhotoIndex - 1);
            }
        }

        /// <summary>
        /// Moves forward one photo.
        /// </summary>
        private async void OnNextPhotoClicked(object sender, EventArgs e)
        {
            // Does nothing on the last photo, or when there are no photos.
            if (_currentPhotoIndex < _currentPhotos.Count - 1)
            {
                // Moves to the next index.
                await ShowPhoto(_currentPhotoIndex + 1);
            }
        }

        /// <summary>
        /// Shows the photo whose thumbnail was tapped.
        /// </summary>
        private async void OnThumbnailTapped(int index)
        {
            // The index was captured when the thumbnail was built.
            await ShowPhoto(index);
        }

        /// <summary>
        /// Shows refresh text first, then fetches a new profile. LoadNextProfile replaces that text
        /// with its own loading message almost at once.
        /// </summary>
        private async void OnRefreshClicked(object sender, EventArgs e)
        {
            // The awaited switch to the main thread happens before the fetch starts.
            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                // Show loading state immediately
                NameLabel.Text = "Refreshing...";
                // Replaced again once LoadNextProfile runs.
                AgeGenderLabel.Text = "Loading...";
                // Clears the old bio while refreshing.
                BioLabel.Text = "";
            });
            // Fetches a new profile rather than reloading the current one.
            await LoadNextProfile();
        }

        /// <summary>
        /// Opens a black full-screen modal with the current main image fitted to the screen.
        /// Tapping the image or the close button dismisses it.
        /// </summary>
        private async void OnImageTapped(object sender, EventArgs e)
        {
            // Nothing opens when no profile is loaded.
            if (_currentProfile == null) return;

            try
            {
                // Reuses the same image source object, so the zoomed view shows whatever the card
                // shows.
                var zoomedImage = new Image
                {
                    Source = ProfileImage.Source,
                    Aspect = Aspect.AspectFit,
                    VerticalOptions = LayoutOptions.Center,
                    HorizontalOptions = LayoutOptions.Center
                };
                // Sits at the top-right corner over the image.
                var closeButton = new Button
                {
                    Text = "✕",
                    TextColor = Colors.White,
                    FontSize = 30,
                    BackgroundColor = Colors.Transparent,
                    HorizontalOptions = LayoutOptions.End,
                    VerticalOptions = LayoutOptions.Start,
                    Margin = new Thickness(20),
                    WidthRequest = 50,
                    HeightRequest = 50
                };
                // Both children share the grid's single cell, so the button is drawn over the
                // image.
                var grid = new Grid
                {
                    Children = { zoomedImage, closeButton }
                };
                // A separate page used only as the modal.
                var page = new ContentPage
                {
                    BackgroundColor = Colors.Black,
                    Content = grid
                };

                // Errors while closing are ignored, so a second dismiss does not crash.
                closeButton.Clicked += async (s, args) =>
                {
                    try
                    {
                        // Closes the zoomed view with animation.
                        await Navigation.PopModalAsync(true);
                    }
                    catch (Exception)
                    {
                    }
                };

                // Tapping the image also closes the view.
                var tapGestureRecognizer = new TapGestureRecognizer();
                // Closes the same way as the button.
                tapGestureRecognizer.Tapped += async (s, args) =>
                {
                    try
                    {
                        // Errors here are ignored as well.
                        await Navigation.PopModalAsync(true);
                    }
                    catch (Exception)
                    {
                    }
                };
                // The gesture is attached to the image only, so taps on the black background do
                // nothing.
                zoomedImage.GestureRecognizers.Add(tapGestureRecognizer);

                // The modal shows with animation.
                await Navigation.PushModalAsync(page, true);
            }
            catch (Exception)
            {
                // Only errors from building or pushing the page reach this alert.
                await DisplayAlert("Error", "Unable to show zoomed image", "OK");
            }
        }

        /// <summary>
        /// Each time the page shows, it sets the token, subscribes to count changes, refreshes the
        /// badge, loads categories if needed, and then either loads a profile or redraws the
        /// current image. Categories are loaded before a profile so the sliders exist when
        /// LoadNextProfile resets them.
        /// </summary>
        protected override async void OnAppearing()
        {
            // Runs the base behaviour first.
            base.OnAppearing();
            
            // Get auth token and set it
            var token = await SecureStorage.GetAsync("auth_token");
            // Without a token nothing loads and only the alert below shows.
            if (!string.IsNullOrEmpty(token))
            {
                // Sets the token on the API service before any request.
                _apiService.SetAuthToken(token);
                
                // Subscribe to notification count changes
                if (_notificationService != null)
                {
                    // Paired with the removal in OnDisappearing, so each appearance adds one
                    // handler and each disappearance takes it away.
                    _notificationService.UnreadCountChanged += OnNotificationCountChanged;
                }
                
                // Update notification badge
                await UpdateNotificationBadge();
                
                // Load categories if not already loaded
                if (_categories.Count == 0)
                {
                    // Only empty lists trigger a load, so a failed or empty load is tried again on
                    // the next appearance.
                    await LoadCategories();
                }

                // Also true after a failed load, because LoadNextProfile clears the profile on
                // error.
                if (_currentProfile == null)
                {
                    // Fetches the first or next profile.
                    await LoadNextProfile();
                }
                else
                {
                    // Force refresh the current profile image only
                    await ReloadCurrentProfileImage();
                }
            }
            else
            {
                // Shown on every appearance until a token is stored.
                await DisplayAlert("Authentication", "No auth token found. Please log in.", "OK");
            }
        }

        /// <summary>
        /// Removes the handler that OnAppearing added.
        /// </summary>
        protected override void OnDisappearing()
        {
            // Runs the base behaviour first.
            base.OnDisappearing();
            
            // Unsubscribe from notification count changes
            if (_notificationService != null)
            {
                // Keeps handlers from piling up across appearances.
                _notificationService.UnreadCountChanged -= OnNotificationCountChanged;
            }
        }

        /// <summary>
        /// Updates the badge from a count pushed by the notification service. The update is queued
        /// on the main thread, since the event may be raised from another thread.
        /// </summary>
        private void OnNotificationCountChanged(object? sender, int unreadCount)
        {
            // Queues the badge update without waiting for it.
            MainThread.BeginInvokeOnMainThread(() =>
            {
                // The badge controls are checked for null before use.
                if (NotificationBadge != null && NotificationBadgeLabel != null)
                {
                    // A count of 0 hides the badge.
                    NotificationBadge.IsVisible = unreadCount > 0;
                    // Counts above 99 show "99+". For example, 100 shows "99+" and 99 shows "99".
                    NotificationBadgeLabel.Text = unreadCount > 99 ? "99+" : unreadCount.ToString();
                }
            });
        }

        /// <summary>
        /// Fetches the category list and rebuilds the slider controls from it. A failed request
        /// leaves the existing list and controls untouched and shows an alert.
        /// </summary>
        private async Task LoadCategories()
        {
            try
            {
                // The response is a list of rating categories.
                var categories = await _apiService.GetAsync<List<RatingCategory>>("ratingcategory");
                // A null response becomes an empty list, and the rebuild below then clears every
                // existing control.
                _categories = categories ?? new List<RatingCategory>();
                
                // Create rating sliders dynamically
                CreateRatingControls();
            }
            catch (Exception)
            {
                // The alert is shown on failure.
                await DisplayAlert("Error", "Failed to load rating categories", "OK");
            }
        }

        /// <summary>
        /// Loads an image URL into the main image and falls back to the gender avatar if every
        /// attempt fails. A null source from the helper counts as a failure, and so does an
        /// exception.
        /// </summary>
        private async Task LoadImageWithFallback(string imageUrl)
        {
            // Any exception goes to the avatar.
            try
            {
                // First try the original URL
                var imageSource = await Cyrirel.Helpers.SecureImageSource.FromUrlAsync(imageUrl);
                // Checks whether that first attempt returned a source.
                if (imageSource != null)
                {
                    // Stops at the first source that loads.
                    ProfileImage.Source = imageSource;
                    // No fallback needed.
                    return;
                }

                // If HTTP failed, try HTTPS
                if (imageUrl.StartsWith("http://"))
                {
                    // Switches the scheme to https and replaces ":5183" with ":7125". A URL
                    // without that port only has its scheme changed.
                    var httpsUrl = imageUrl.Replace("http://", "https://").Replace(":5183", ":7125");
                    // Second attempt with the rewritten URL.
                    imageSource = await Cyrirel.Helpers.SecureImageSource.FromUrlAsync(httpsUrl);
                    // Checks whether the second attempt returned a source.
                    if (imageSource != null)
                    {
                        // Uses the source from the second attempt.
                        ProfileImage.Source = imageSource;
                        // No avatar needed.
                        return;
                    }
                }

                // If all attempts failed, use gender-based placeholder
                UseGenderPlaceholder();
            }
            catch (Exception)
            {
                // Exceptions give the same result as a failed load.
                UseGenderPlaceholder();
            }
        }

        /// <summary>
        /// Shows the bundled avatar that matches the profile's gender.
        /// </summary>
        private void UseGenderPlaceholder()
        {
            // A null profile or gender becomes "unknown", which gets the male avatar.
            var gender = _currentProfile?.Gender?.ToLower() ?? "unknown";
            // The comparison ignores letter case, so "Female" and "FEMALE" both give the female
            // avatar.
            ProfileImage.Source = gender == "female" ? "avatar_female.svg" : "avatar_male.svg";
        }

        /// <summary>
        /// Redraws the main image for the profile already held, without fetching the profile again.
        /// It prefers the current entry in the photo list, then PhotoUrl, then the avatar.
        /// </summary>
        private async Task ReloadCurrentProfileImage()
        {
            // Nothing to redraw without a profile.
            if (_currentProfile == null) return;
            
            // Any exception ends with the avatar.
            try
            {
                // If we have multiple photos, show the current one
                if (_currentPhotos.Count > 0 && _currentPhotoIndex < _currentPhotos.Count)
                {
                    // The index bound is checked just above, so this is always a valid entry.
                    var currentPhoto = _currentPhotos[_currentPhotoIndex];
                    // Loads the current entry in the photo list.
                    await LoadPhotoIntoImageView(currentPhoto.PhotoUrl);
                    // Skips the fallbacks.
                    return;
                }
                
                // Fallback to single profile photo if no photos array
                if (!string.IsNullOrEmpty(_currentProfile.PhotoUrl))
                {
                    // Used only when the photo list is empty.
                    await LoadPhotoIntoImageView(_currentProfile.PhotoUrl);
                    // Skips the avatar.
                    return;
                }
                
                // No photos available, show gender placeholder
                UseGenderPlaceholder();
            }
            catch (Exception)
            {
                // Any exception ends with the avatar.
                UseGenderPlaceholder();
            }
        }

        /// <summary>
        /// Turns a photo string into the main image. Data URLs are decoded in memory and
        /// server-relative paths go through the fallback loader. Absolute URLs use ImageHelper for
        /// the image API and SecureImageSource for anything else, and other strings are assigned
        /// as-is.
        /// </summary>
        private async Task LoadPhotoIntoImageView(string photoUrl)
        {
            // An empty string shows the avatar.
            if (string.IsNullOrEmpty(photoUrl))
            {
                // Shows the gender avatar.
                UseGenderPlaceholder();
                // Skips the loading branches.
                return;
            }

            // Unlike the profile load, this method lets decode errors reach its caller.
            if (photoUrl.StartsWith("data:"))
            {
                // Handle data URL
                var base64Data = photoUrl.Substring(photoUrl.IndexOf(',') + 1);
                // Invalid base64 throws here.
                var imageBytes = Convert.FromBase64String(base64Data);
                // The bytes are captured once and a fresh stream is made on each read.
                ProfileImage.Source = ImageSource.FromStream(() => new MemoryStream(imageBytes));
            }
            else if (photoUrl.StartsWith("/"))
            {
                // Handle server-relative paths like /image/username
                var baseUrl = _apiService.GetStaticFileBaseUrl();
                // The path is appended to the static-file base.
                var fullPhotoUrl = baseUrl + photoUrl;
                // Tries the joined address, then the https rewrite, then the avatar.
                await LoadImageWithFallback(fullPhotoUrl);
            }
            else if (photoUrl.StartsWith("http://") || photoUrl.StartsWith("https://"))
            {
                // Handle absolute URLs
                if (photoUrl.Contains("/api/image/"))
                {
                    // Image API URLs go through ImageHelper.
                    var imageSource = await Cyrirel.Helpers.ImageHelper.LoadImageFromUrl(photoUrl);
                    // A null result falls back to the avatar below.
                    if (imageSource != null)
                    {
                        // Uses the loaded source.
                        ProfileImage.Source = imageSource;
                    }
                    else
                    {
                        // Shows the avatar when the helper returns nothing.
                        UseGenderPlaceholder();
                    }
                }
                else
                {
                    // Unlike LoadNextProfile, other absolute URLs go through SecureImageSource
                    // here, and a null result is assigned as-is.
                    ProfileImage.Source = await Cyrirel.Helpers.SecureImageSource.FromUrlAsync(photoUrl);
                }
            }
            else
            {
                // Anything else is handed to MAUI as a plain string.
                ProfileImage.Source = photoUrl;
            }
        }

        /// <summary>
        /// Rebuilds every rating control from _categories in display order. Each category gets a
        /// header with the name, a coloured value badge and an emoji, then a 1–10 slider starting
        /// at 5, then a scale caption. The three dictionaries are cleared first and refilled with
        /// the new slider and labels for each category id.
        /// </summary>
        private void CreateRatingControls()
        {
            // Clear existing controls
            RatingCategoriesContainer.Clear();
            // Clearing the dictionaries with the container means old sliders never stay reachable.
            _categorySliders.Clear();
            // Value labels are rebuilt as well.
            _categoryValueLabels.Clear();
            // Emoji labels are rebuilt as well.
            _categoryEmojiLabels.Clear();

            // Create controls for each category
            foreach (var category in _categories.OrderBy(c => c.DisplayOrder))
            {
                // Create category frame
                var categoryFrame = new Grid
                {
                    RowDefinitions = new RowDefinitionCollection
                    {
                        new RowDefinition { Height = GridLength.Auto },
                        new RowDefinition { Height = GridLength.Auto },
                        new RowDefinition { Height = GridLength.Auto }
                    },
                    RowSpacing = 5
                };

                // Category header with name and emoji
                var headerLayout = new HorizontalStackLayout
                {
                    Spacing = 10
                };

                // A fixed width keeps the badges lined up across categories.
                var nameLabel = new Label
                {
                    Text = $"{category.Emoji} {category.Name}",
                    TextColor = Color.FromArgb("#333333"),
                    WidthRequest = 100,
                    FontSize = 16
                };

                // Value label with styled background
                var valueFrame = new Border
                {
                    Background = Color.FromArgb(category.Color ?? "#4A5899"),
                    StrokeShape = new RoundRectangle
                    {
                        CornerRadius = 15
                    },
                    Padding = new Thickness(8, 2),
                    Content = new Label
                    {
                        Text = "5",
                        TextColor = Colors.White,
                        FontAttributes = FontAttributes.Bold,
                        FontSize = 16
                    }
                };

                // Saves the badge's inner label so the slider handler can change its text.
                var valueLabel = (Label)valueFrame.Content;
                // With duplicate ids, the later category overwrites the earlier one's entry, but
                // both rows are still added to the screen.
                _categoryValueLabels[category.Id] = valueLabel;

                // Starts on the face for 5 to match the slider's starting value.
                var emojiLabel = new Label
                {
                    Text = "😊",
                    FontSize = 24
                };
                // Saved so the slider handler can change the emoji.
                _categoryEmojiLabels[category.Id] = emojiLabel;

                // Name, badge and emoji appear left to right.
                headerLayout.Add(nameLabel);
                // The value badge comes second.
                headerLayout.Add(valueFrame);
                // The emoji comes last.
                headerLayout.Add(emojiLabel);

                // Header in the first row.
                Grid.SetRow(headerLayout, 0);
                // Spans two columns.
                Grid.SetColumnSpan(headerLayout, 2);

                // Slider
                var slider = new Slider
                {
                    Minimum = 1,
                    Maximum = 10,
                    Value = 5,
                    ThumbColor = Color.FromArgb(category.Color ?? "#4A5899"),
                    MinimumTrackColor = Color.FromArgb(category.Color ?? "#4A5899"),
                    MaximumTrackColor = Color.FromArgb("#E0E0E0"),
                    HeightRequest = 45,
                    HorizontalOptions = LayoutOptions.FillAndExpand
                };
                // The handler finds this slider's category by looking up the slider in the
                // dictionary.
                slider.ValueChanged += OnSliderValueChanged;
                // Submit and reset read the slider from this dictionary by category id.
                _categorySliders[category.Id] = slider;

                // Slider in the second row.
                Grid.SetRow(slider, 1);
                // Spans two columns.
                Grid.SetColumnSpan(slider, 2);

                // Labels under slider
                var scaleLabel = new Label
                {
                    Text = "Poor ← → Excellent",
                    HorizontalOptions = LayoutOptions.Center,
                    TextColor = Color.FromArgb("#999999"),
                    FontSize = 12
                };

                // Caption in the third row.
                Grid.SetRow(scaleLabel, 2);
                // Spans two columns.
                Grid.SetColumnSpan(scaleLabel, 2);

                // Adds the header to the category grid.
                categoryFrame.Add(headerLayout);
                // Adds the slider.
                categoryFrame.Add(slider);
                // Adds the caption.
                categoryFrame.Add(scaleLabel);

                // Adds the category block to the page container.
                RatingCategoriesContainer.Add(categoryFrame);
            }
        }

        private async void OnTestButtonClicked(object sender, EventArgs e)
        {
            await DisplayAlert("iOS Test", "Button actually worked!", "OK");
        }

        /// <summary>
        /// Asks for confirmation and an optional reason, sends a report on the current profile, and
        /// moves to the next profile once the server accepts it.
        /// </summary>
        private async void OnReportClicked(object sender, EventArgs e)
        {
            // Shows an error when no profile is loaded.
            if (_currentProfile == null)
            {
                // Tells the user there is nothing to report.
                await DisplayAlert("Error", "No profile to report", "OK");
                // Stops before asking for confirmation.
                return;
            }

            // Returns true only when "Report" is chosen.
            var result = await DisplayAlert("Report User", 
                $"Are you sure you want to report {_currentProfile.Name}? This action will be reviewed by our team.", 
                "Report", "Cancel");

            // Choosing Cancel ends the flow with no request.
            if (result)
            {
                // Optionally ask for a reason
                var reason = await DisplayPromptAsync("Report Reason", 
                    "Please provide a reason for this report (optional):", 
                    "OK", "Cancel", 
                    maxLength: 500);

                // Any exception gives the generic error alert.
                try
                {
                    // The reason from the prompt is sent as it is, so cancelling the prompt does
                    // not stop the report.
                    var reportRequest = new CreateAbuseReportRequest
                    {
                        ReportedUserId = _currentProfile.Id,
                        Reason = reason
                    };

                    // The reply is the created report record.
                    var reportResult = await _apiService.PostAsync<CreateAbuseReportRequest, AbuseReport>("abusereport", reportRequest);

                    // A null reply counts as failure.
                    if (reportResult != null)
                    {
                        // Confirms the report before moving on.
                        await DisplayAlert("Report Submitted", 
                            "Thank you for your report. Our team will review it and take appropriate action.", 
                            "OK");
                        
                        // Load the next profile after reporting
                        await LoadNextProfile();
                    }
                    else
                    {
                        // Shown when the server returns nothing.
                        await DisplayAlert("Error", "Failed to submit report. Please try again later.", "OK");
                    }
                }
                catch (Exception)
                {
                    // Shown for exceptions during the request.
                    await DisplayAlert("Error", "An error occurred while submitting the report.", "OK");
                }
            }
        }

        /// <summary>
        /// Reads the unread count once and shows it on the badge, using the same 99+ cap as the
        /// event handler. Without a notification service, or on any error, the badge is left as it
        /// is.
        /// </summary>
        private async Task UpdateNotificationBadge()
        {
            // Skips the update when no notification service was found.
            if (_notificationService == null) return;
            // Any error leaves the badge unchanged.
            try
            {
                // Asks the service for the current unread count.
                var unreadCount = await _notificationService.GetUnreadCountAsync();
                // Badge changes run on the main thread.
                await MainThread.InvokeOnMainThreadAsync(() =>
                {
                    // The badge controls are checked for null before use.
                    if (NotificationBadge != null && NotificationBadgeLabel != null)
                    {
                        // A count of 0 hides the badge.
                        NotificationBadge.IsVisible = unreadCount > 0;
                        // Caps the text the same way as the event handler.
                        NotificationBadgeLabel.Text = unreadCount > 99 ? "99+" : unreadCount.ToString();
                    }
                });
            }
            catch (Exception)
            {
                // Silently fail - badge just won't show
            }
        }

        /// <summary>
        /// Switches the app's tabbed root to its fifth tab. The switch happens only when the root
        /// is a TabbedPage with more than four children, and otherwise nothing happens.
        /// </summary>
        private async void OnNotificationBellTapped(object sender, EventArgs e)
        {
            // Any exception is ignored.
            try
            {
                // Navigate to notifications tab (index 4)
                var tabbedPage = Application.Current?.MainPage as TabbedPage;
                // The count check keeps index 4 within range.
                if (tabbedPage != null && tabbedPage.Children.Count > 4)
                {
                    // Changes the selected tab.
                    tabbedPage.CurrentPage = tabbedPage.Children[4];
                }
            }
            catch (Exception)
            {
                // Handle navigation error silently
            }
        }
    }
}
