/*
 * Drives a three-tab friends screen in which one field, _currentView, decides whether LoadData
 * fills a single observable list with the user's friends, their pending friend requests, or an
 * empty search view that SearchUsers fills as the user types. Every load reads the signed-in user
 * id from secure storage and calls ApiService. CreateFriendViewModel builds each row and turns its
 * photo reference into an image source, sometimes starting a background load that swaps the image
 * in later. Tab buttons, pull-to-refresh, page appearance and a message from the notifications
 * page all lead into LoadData. OnActionButtonClicked picks an endpoint from the tab and the row's
 * state, then reloads on success, and list and label updates are posted to the main thread.
 */
using Cyrirel.Helpers;
using Cyrirel.Models;
using Cyrirel.Services;
using System.Collections.ObjectModel;
using System.Net.Http;
using System.Text.Json;
using Microsoft.Maui.ApplicationModel;

namespace Cyrirel.Views
{
    public partial class FriendsPage : ContentPage
    {
        /// <summary>
        /// ProfileViewPage receives this same service on navigation, and the stored auth token is
        /// set on it before loads.
        /// </summary>
        private readonly ApiService _apiService;
        /// <summary>
        /// Only passed on to ProfileViewPage.
        /// </summary>
        private readonly IConfigurationService _configService;
        /// <summary>
        /// The one collection bound to the list. Loads clear and refill it rather than replacing
        /// it, so the binding set in the constructor stays valid.
        /// </summary>
        private ObservableCollection<FriendViewModel> _friends;
        /// <summary>
        /// Holds "friends", "requests" or "find". LoadData, the loading text, the button highlight
        /// and the action handler all switch on it, and any other value loads nothing and
        /// highlights no button.
        /// </summary>
        private string _currentView = "friends";

        public FriendsPage(ApiService apiService, IConfigurationService configService)
        {
            InitializeComponent();
            _apiService = apiService;
            _configService = configService;
            _friends = new ObservableCollection<FriendViewModel>();
            // The binding is set before any load, so items added later appear without binding
            // again.
            FriendsCollectionView.ItemsSource = _friends;

            // Styles the buttons for the starting "friends" tab. The first load waits for
            // OnAppearing or a call to LoadFriends.
            UpdateButtonStyles();
        }

        /// <summary>
        /// Public entry that sets the stored token on the API service, if there is one, before
        /// reloading the current tab. With no stored token the load still runs, just without
        /// setting one.
        /// </summary>
        public async Task LoadFriends()
        {
            var token = await SecureStorage.GetAsync("auth_token");
            if (!string.IsNullOrEmpty(token))
            {
                _apiService.SetAuthToken(token);
            }

            await LoadData();
        }

        /// <summary>
        /// Loads whichever tab _currentView names while the loading overlay is shown.
        /// </summary>
        private async Task LoadData()
        {
            try
            {
                await ShowLoadingIndicator();

                // Without a stored user id there is nothing to request, so the overlay is hidden
                // and the list is left as it was.
                var currentUserId = await SecureStorage.GetAsync("user_id");
                if (string.IsNullOrEmpty(currentUserId))
                {
                    await HideLoadingIndicator();
                    return;
                }

                // LoadFriends catches its own errors, so the catches below mostly see failures
                // from LoadFriendRequests and from reading secure storage.
                switch (_currentView)
                {
                    case "friends":
                        await LoadFriends(currentUserId);
                        break;
                    case "requests":
                        await LoadFriendRequests(currentUserId);
                        break;
                    case "find":
                        await LoadSuggestedFriends(currentUserId);
                        break;
                }
            }
            catch (HttpRequestException)
            {
                // Retry calls LoadData again from inside the catch. The nested call shows and
                // hides its own overlay, then this call's finally hides it once more, and each
                // accepted retry adds one more nested call.
                if (await DisplayAlert("Connection Error",
                    "Unable to connect to the server. Would you like to try again?",
                    "Retry", "Cancel"))
                {
                    await LoadData();
                }
            }
            catch (TaskCanceledException)
            {
                // HttpClient reports timeouts as TaskCanceledException, which gets the same retry
                // prompt with its own wording.
                if (await DisplayAlert("Request Timed Out",
                    "The server is taking too long to respond. Would you like to try again?",
                    "Retry", "Cancel"))
                {
                    await LoadData();
                }
            }
            catch (Exception)
            {
                // Any other failure gets a single alert and no retry.
                await DisplayAlert("Error",
                    "An unexpected error occurred. Please try again later.",
                    "OK");
            }
            finally
            {
                // Runs on every path, including the early return and each alert case.
                await HideLoadingIndicator();
            }
        }

        /// <summary>
        /// Waits for the main thread to show the overlay, so it is up before the network call
        /// starts. customText replaces the per-tab text, as with "Processing..." from the action
        /// handler.
        /// </summary>
        private async Task ShowLoadingIndicator(string customText = null)
        {
            await Device.InvokeOnMainThreadAsync(() =>
            {
                LoadingOverlay.IsVisible = true;
                LoadingIndicator.IsRunning = true;
                LoadingLabel.Text = customText ?? _currentView switch
                {
                    "friends" => "Loading friends...",
                    "requests" => "Loading friend requests...",
                    "find" => "Preparing search...",
                    _ => "Loading..."
                };
            });
        }

        /// <summary>
        /// Leaves LoadingLabel's text in place for the next show to overwrite.
        /// </summary>
        private async Task HideLoadingIndicator()
        {
            await Device.InvokeOnMainThreadAsync(() =>
            {
                LoadingOverlay.IsVisible = false;
                LoadingIndicator.IsRunning = false;
            });
        }

        /// <summary>
        /// Fills the friends tab. Unlike the other loaders it catches its own errors and reports
        /// them through the empty-state labels, so a failure here never reaches LoadData's retry
        /// prompts.
        /// </summary>
        private async Task LoadFriends(string userId)
        {
            try
            {
                var friends = await _apiService.GetAsync<List<Profile>>($"profile/friends/{userId}");
                if (friends != null)
                {
                    // Posted without waiting, so this method and LoadData's finally can finish
                    // before the list is refilled.
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        _friends.Clear();
                        foreach (var friend in friends)
                        {
                            var viewModel = CreateFriendViewModel(friend);
                            // Forced to true whatever the profile's IsFriend says, so tapping any
                            // row here opens the profile page. Contact fields are still copied
                            // only when the profile itself has IsFriend set.
                            viewModel.IsFriend = true;
                            viewModel.ActionButtonText = "Remove Friend";
                            viewModel.ActionButtonColor = Color.FromArgb("#FF6B6B");
                            _friends.Add(viewModel);
                        }

                        // The empty-state text is set on success too, ready for a list with no
                        // items.
                        EmptyLabel.Text = "No friends yet";
                        EmptySubLabel.Text = "Send friend requests to connect with users!";
                    });
                }
                else
                {
                    // A null result clears the list and shows a load failure instead of keeping
                    // old rows.
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        _friends.Clear();
                        EmptyLabel.Text = "Unable to load friends";
                        EmptySubLabel.Text = "Please check your connection and try again";
                    });
                }
            }
            catch (HttpRequestException)
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    _friends.Clear();
                    EmptyLabel.Text = "Connection error";
                    EmptySubLabel.Text = "Please check your internet connection";
                });
            }
            catch (TaskCanceledException)
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    _friends.Clear();
                    EmptyLabel.Text = "Request timed out";
                    EmptySubLabel.Text = "The server is taking too long to respond";
                });
            }
            catch (Exception)
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    _friends.Clear();
                    EmptyLabel.Text = "Something went wrong";
                    EmptySubLabel.Text = "Please try again later";
                });
            }
        }

        /// <summary>
        /// Fills the requests tab with received requests first, then sent ones, keeping only those
        /// whose Status is exactly "Pending". It has no catch, so errors reach LoadData's retry
        /// prompts, and a null response leaves the list untouched.
        /// </summary>
        private async Task LoadFriendRequests(string userId)
        {
            var requests = await _apiService.GetAsync<FriendRequestsResponse>($"friendrequest/user/{userId}");
            if (requests != null)
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    _friends.Clear();

                    // Received friend requests
                    foreach (var request in requests.Received.Where(r => r.Status == "Pending"))
                    {
                        // request.OtherUser goes through the dynamic builder, which picks its
                        // branch from the object's runtime type.
                        var viewModel = CreateFriendViewModel(request.OtherUser);
                        // OnActionButtonClicked reads RequestId and RequestType: "received"
                        // accepts the request with a PUT, and any other value cancels it with a
                        // DELETE.
                        viewModel.RequestId = request.Id;
                        viewModel.RequestType = "received";
                        viewModel.ActionButtonText = "Accept";
                        viewModel.ActionButtonColor = Color.FromArgb("#4CAF50");
                        _friends.Add(viewModel);
                    }

                    // Sent friend requests
                    foreach (var request in requests.Sent.Where(r => r.Status == "Pending"))
                    {
                        var viewModel = CreateFriendViewModel(request.OtherUser);
                        viewModel.RequestId = request.Id;
                        viewModel.RequestType = "sent";
                        viewModel.ActionButtonText = "Cancel Request";
                        viewModel.ActionButtonColor = Color.FromArgb("#FF9800");
                        _friends.Add(viewModel);
                    }

                    EmptyLabel.Text = "No pending requests";
                    EmptySubLabel.Text = "Friend requests you send or receive will appear here";
                });
            }
        }

        /// <summary>
        /// Makes no network call. It only clears the list, shows the search box and empties the
        /// search text, leaving SearchUsers to fetch results as the user types. If the bar held
        /// text, clearing it raises TextChanged, whose empty branch resets the help label.
        /// </summary>
        private async Task LoadSuggestedFriends(string userId)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                _friends.Clear();
                SearchContainer.IsVisible = true;
                SearchBar.Text = "";
                EmptyLabel.Text = "Search for friends";
                EmptySubLabel.Text = "Use the search box above to find people by name";
            });
        }

        /// <summary>
        /// Builds a list row from a Profile, a UserBasicInfo or any other object read through
        /// dynamic binding. Id, Name, Gender and Bio are read by name for every input, so an object
        /// lacking one throws at runtime to the caller. A null Gender becomes "Unknown" and a null
        /// Bio an empty string. The Profile and UserBasicInfo branches handle images the same way,
        /// and the last branch goes through CreateImageSource instead.
        /// </summary>
        private FriendViewModel CreateFriendViewModel(dynamic userOrProfile)
        {
            var vm = new FriendViewModel
            {
                Id = userOrProfile.Id,
                Name = userOrProfile.Name,
                Gender = userOrProfile.Gender ?? "Unknown",
                Bio = userOrProfile.Bio ?? ""
            };

            // Handle different object types
            if (userOrProfile is Profile profile)
            {
                vm.Age = profile.Age;
                // ProcessPhotoUrl resolves a path starting with "/" against the static-file base
                // and replaces an empty reference with a gender avatar name, so processedUrl is a
                // data URI, an absolute URL or a file name.
                var processedUrl = ProcessPhotoUrl(profile.PhotoUrl, profile.Gender);
                vm.PhotoUrl = processedUrl;

                if (!string.IsNullOrEmpty(processedUrl))
                {
                    // Handle different URL formats properly
                    if (processedUrl.StartsWith("data:"))
                    {
                        // Base64 encoded image
                        try
                        {
                            // Keeps the text after the first comma, which is the payload of a URI
                            // shaped like "data:image/png;base64,<payload>". With no comma,
                            // IndexOf gives -1, so the whole string is decoded, which normally
                            // fails and lands in the catch.
                            var base64Data = processedUrl.Substring(processedUrl.IndexOf(',') + 1);
                            var imageBytes = Convert.FromBase64String(base64Data);
                            // The bytes are decoded once, and the factory opens a fresh stream
                            // over them each time the image is read.
                            vm.ProfileImageSource = ImageSource.FromStream(() => new MemoryStream(imageBytes));
                        }
                        catch
                        {
                            // Invalid base64 falls back to the male avatar whatever the gender.
                            vm.ProfileImageSource = ImageSource.FromFile("avatar_male.svg");
                        }
                    }
                    else if (processedUrl.StartsWith("http://") || processedUrl.StartsWith("https://"))
                    {
                        // Hosts are matched by substring anywhere in the URL and checked in order.
                        // Blob storage comes first, then API image paths and tunnel hosts, which
                        // show the male avatar at once while LoadApiImageAsync fetches the real
                        // image in the background. Every other http(s) URL loads straight from its
                        // URI.
                        if (processedUrl.Contains("blob.core.windows.net"))
                        {
                            // Azure Blob Storage URL - use directly without rewriting
                            vm.ProfileImageSource = ImageSource.FromUri(new Uri(processedUrl));
                        }
                        else if (processedUrl.Contains("/api/image/") ||
                                 processedUrl.Contains("devtunnels.ms"))
                        {
                            // Old API endpoint - use fallback first
                            vm.ProfileImageSource = ImageSource.FromFile("avatar_male.svg");

                            // Try async loading for API images
                            _ = LoadApiImageAsync(vm, processedUrl);
                        }
                        else
                        {
                            // Direct URL (could be CDN or other hosting) - use as-is
                            vm.ProfileImageSource = ImageSource.FromUri(new Uri(processedUrl));
                        }
                    }
                    else
                    {
                        // Local asset
                        vm.ProfileImageSource = ImageSource.FromFile(processedUrl);
                    }
                }
                else
                {
                    // Picks the female avatar only when the gender equals "female" ignoring case,
                    // and the male one for null or any other value.
                    vm.ProfileImageSource = ImageSource.FromFile(profile.Gender?.ToLower() == "female" ? "avatar_female.svg" : "avatar_male.svg");
                }

                // Contact fields are copied only when the profile says the user is a friend, so
                // rows for other users carry none of them.
                vm.IsFriend = profile.IsFriend;
                if (profile.IsFriend)
                {
                    vm.Instagram = profile.Instagram;
                    vm.Facebook = profile.Facebook;
                    vm.Snapchat = profile.Snapchat;
                    vm.TikTok = profile.TikTok;
                    vm.Twitter = profile.Twitter;
                    vm.LinkedIn = profile.LinkedIn;
                    vm.PhoneNumber = profile.PhoneNumber;
                }
            }
            else if (userOrProfile is UserBasicInfo userBasicInfo)
            {
                // Age is counted in whole calendar years as the current year minus the birth year,
                // without looking at the birthday's month or day. With no birth year it defaults
                // to 25.
                vm.Age = userBasicInfo.YearOfBirth.HasValue ? DateTime.Now.Year - userBasicInfo.YearOfBirth.Value : 25;
                // Same image handling as the Profile branch, and this type has no contact fields
                // to copy.
                var processedUrl = ProcessPhotoUrl(userBasicInfo.PhotoUrl, userBasicInfo.Gender);
                vm.PhotoUrl = processedUrl;

                if (!string.IsNullOrEmpty(processedUrl))
                {
                    // Handle different URL formats properly
                    if (processedUrl.StartsWith("data:"))
                    {
                        // Base64 encoded image
                        try
                        {
                            var base64Data = processedUrl.Substring(processedUrl.IndexOf(',') + 1);
                            var imageBytes = Convert.FromBase64String(base64Data);
                            vm.ProfileImageSource = ImageSource.FromStream(() => new MemoryStream(imageBytes));
                        }
                        catch
                        {
                            vm.ProfileImageSource = ImageSource.FromFile("avatar_male.svg");
                        }
                    }
                    else if (processedUrl.StartsWith("http://") || processedUrl.StartsWith("https://"))
                    {
                        if (processedUrl.Contains("blob.core.windows.net"))
                        {
                            // Azure Blob Storage URL - use directly without rewriting
                            vm.ProfileImageSource = ImageSource.FromUri(new Uri(processedUrl));
                        }
                        else if (processedUrl.Contains("/api/image/") ||
                                 processedUrl.Contains("devtunnels.ms"))
                        {
                            // Old API endpoint - use fallback first
                            vm.ProfileImageSource = ImageSource.FromFile("avatar_male.svg");

                            // Try async loading for API images
                            _ = LoadApiImageAsync(vm, processedUrl);
                        }
                        else
                        {
                            // Direct URL (could be CDN or other hosting) - use as-is
                            vm.ProfileImageSource = ImageSource.FromUri(new Uri(processedUrl));
                        }
                    }
                    else
                    {
                        // Local asset
                        vm.ProfileImageSource = ImageSource.FromFile(processedUrl);
                    }
                }
                else
                {
                    vm.ProfileImageSource = ImageSource.FromFile(userBasicInfo.Gender?.ToLower() == "female" ? "avatar_female.svg" : "avatar_male.svg");
                }
            }
            else
            {
                // Try to extract properties dynamically as fallback
                try
                {
                    // Reading a member the object lacks throws a runtime binder error, which moves
                    // on to the next attempt.
                    vm.Age = userOrProfile.Age;
                }
                catch
                {
                    try
                    {
                        // A null YearOfBirth gives Now.Year - (Now.Year - 25), which is 25.
                        vm.Age = DateTime.Now.Year - (userOrProfile.YearOfBirth ?? DateTime.Now.Year - 25);
                    }
                    catch
                    {
                        vm.Age = 25;
                    }
                }

                try
                {
                    // Both reads go through dynamic binding. A missing member lands in the catch
                    // below, which uses the male avatar.
                    var photoUrl = userOrProfile.PhotoUrl?.ToString();
                    var processedUrl = ProcessPhotoUrl(photoUrl, userOrProfile.Gender?.ToString());
                    vm.PhotoUrl = processedUrl;

                    // Handle different URL formats properly
                    vm.ProfileImageSource = CreateImageSource(processedUrl);

                    // If it's an API URL, try async loading
                    if (processedUrl?.Contains("/api/image/") == true || processedUrl?.Contains("devtunnels.ms") == true)
                    {
                        // Unlike the typed branches, the first image here comes from
                        // CreateImageSource, which already returns the male avatar for these URLs,
                        // and the background load then replaces it.
                        _ = LoadApiImageAsync(vm, processedUrl);
                    }
                }
                catch
                {
                    // Handle photo URL processing errors
                    vm.PhotoUrl = "avatar_male.svg";
                    vm.ProfileImageSource = ImageSource.FromFile("avatar_male.svg");
                }
            }

            return vm;
        }

        /// <summary>
        /// Normalizes a stored photo reference. Data URIs, absolute http(s) URLs and any other
        /// string not starting with "/" pass through unchanged. A leading "/" is prefixed with the
        /// static-file base URL, so "/uploads/a.jpg" becomes that base followed by
        /// "/uploads/a.jpg". A null or empty value becomes a gender avatar file name. The prefix
        /// checks are case-sensitive.
        /// </summary>
        private string ProcessPhotoUrl(string photoUrl, string gender)
        {
            try
            {
                if (!string.IsNullOrEmpty(photoUrl))
                {
                    // Handle Base64 encoded strings
                    if (photoUrl.StartsWith("data:"))
                    {
                        return photoUrl; // Return as-is, will be processed by ImageSource creation
                    }
                    // Handle full URLs (http/https)
                    else if (photoUrl.StartsWith("http://") || photoUrl.StartsWith("https://"))
                    {
                        return photoUrl; // Use full URL directly
                    }
                    // Handle paths starting with /
                    else if (photoUrl.StartsWith("/"))
                    {
                        // Any exception, including one from this call, returns the male avatar.
                        var baseUrl = _apiService.GetStaticFileBaseUrl();
                        return $"{baseUrl}{photoUrl}";
                    }
                    // Local file reference
                    else
                    {
                        return photoUrl;
                    }
                }
                else
                {
                    return gender?.ToLower() == "female" ? "avatar_female.svg" : "avatar_male.svg";
                }
            }
            catch (Exception)
            {
                return "avatar_male.svg";
            }
        }

        /// <summary>
        /// Turns a processed URL into an image source for the dynamic branch of
        /// CreateFriendViewModel. Empty input, bad base64, API image and tunnel URLs, and any
        /// exception all give the male avatar. Blob and other http(s) URLs get a UriImageSource
        /// cached for one day, and anything else is loaded as a local file.
        /// </summary>
        private ImageSource CreateImageSource(string url)
        {
            try
            {
                if (string.IsNullOrEmpty(url))
                {
                    return ImageSource.FromFile("avatar_male.svg");
                }

                // Base64 encoded image
                if (url.StartsWith("data:"))
                {
                    try
                    {
                        var base64Data = url.Substring(url.IndexOf(',') + 1);
                        var imageBytes = Convert.FromBase64String(base64Data);
                        return ImageSource.FromStream(() => new MemoryStream(imageBytes));
                    }
                    catch (Exception)
                    {
                        // Base64 decoding failed
                        return ImageSource.FromFile("avatar_male.svg");
                    }
                }
                // URL-based images (http/https)
                else if (url.StartsWith("http://") || url.StartsWith("https://"))
                {
                    // new Uri throws on a malformed absolute URL, and the outer catch turns that
                    // into the male avatar too.
                    if (url.Contains("blob.core.windows.net"))
                    {
                        // Azure Blob Storage URL - use cached URI source with optimization
                        return new UriImageSource
                        {
                            Uri = new Uri(url),
                            CachingEnabled = true,
                            CacheValidity = TimeSpan.FromDays(1)
                        };
                    }
                    else if (url.Contains("/api/image/") ||
                             url.Contains("devtunnels.ms"))
                    {
                        // Old API endpoint - needs different handling
                        return ImageSource.FromFile("avatar_male.svg");
                    }
                    else
                    {
                        // Direct URL (could be CDN or other hosting) - use cached URI source
                        return new UriImageSource
                        {
                            Uri = new Uri(url),
                            CachingEnabled = true,
                            CacheValidity = TimeSpan.FromDays(1)
                        };
                    }
                }
                else
                {
                    // Local asset
                    return ImageSource.FromFile(url);
                }
            }
            catch (Exception)
            {
                return ImageSource.FromFile("avatar_male.svg");
            }
        }

        /// <summary>
        /// CreateFriendViewModel starts this without awaiting it, so the row is returned with its
        /// fallback image and this method swaps in the fetched one later. A null result or any
        /// exception keeps the fallback, and nothing is reported to the user.
        /// </summary>
        private async Task LoadApiImageAsync(FriendViewModel vm, string url)
        {
            try
            {
                // Use the ImageHelper to try loading from API
                var imageSource = await ImageHelper.LoadImageFromUrl(url);
                if (imageSource != null)
                {
                    // Update the image source on the main thread
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        // Assigned on the main thread because the row may already be bound to the
                        // list by the time the download finishes.
                        vm.ProfileImageSource = imageSource;
                    });
                }
            }
            catch (Exception)
            {
                // API image loading failed - keep the fallback image
            }
        }

        /// <summary>
        /// The three tab handlers share one pattern. Tapping the active tab does nothing; otherwise
        /// the tab is switched and restyled, the search box is shown only for find, and the new tab
        /// is loaded.
        /// </summary>
        private async void OnFriendsClicked(object sender, EventArgs e)
        {
            if (_currentView == "friends")
                return;

            _currentView = "friends";
            UpdateButtonStyles();
            SearchContainer.IsVisible = false;
            await LoadData();
        }

        private async void OnRequestsClicked(object sender, EventArgs e)
        {
            if (_currentView == "requests")
                return;

            _currentView = "requests";
            UpdateButtonStyles();
            SearchContainer.IsVisible = false;
            await LoadData();
        }

        private async void OnFindFriendsClicked(object sender, EventArgs e)
        {
            if (_currentView == "find")
                return;

            _currentView = "find";
            UpdateButtonStyles();
            // LoadSuggestedFriends also shows the box, and setting it here makes it visible before
            // that load runs.
            SearchContainer.IsVisible = true;
            await LoadData();
        }

        /// <summary>
        /// Resets all three buttons to the neutral look, then highlights only the one matching
        /// _currentView.
        /// </summary>
        private void UpdateButtonStyles()
        {
            // Reset all buttons
            FriendsButton.BackgroundColor = Colors.LightGray;
            FriendsButton.TextColor = Color.FromArgb("#333");
            RequestsButton.BackgroundColor = Colors.LightGray;
            RequestsButton.TextColor = Color.FromArgb("#333");
            FindFriendsButton.BackgroundColor = Colors.LightGray;
            FindFriendsButton.TextColor = Color.FromArgb("#333");

            // Highlight current view button
            switch (_currentView)
            {
                case "friends":
                    FriendsButton.BackgroundColor = Color.FromArgb("#4A5899");
                    FriendsButton.TextColor = Colors.White;
                    break;
                case "requests":
                    RequestsButton.BackgroundColor = Color.FromArgb("#4A5899");
                    RequestsButton.TextColor = Colors.White;
                    break;
                case "find":
                    FindFriendsButton.BackgroundColor = Color.FromArgb("#4A5899");
                    FindFriendsButton.TextColor = Colors.White;
                    break;
            }
        }

        /// <summary>
        /// Handles each row's action button, whose CommandParameter must be that row's
        /// FriendViewModel. Any other sender or parameter is ignored.
        /// </summary>
        private async void OnActionButtonClicked(object sender, EventArgs e)
        {
            if (sender is not Button button || button.CommandParameter is not FriendViewModel friend)
                return;

            try
            {
                await ShowLoadingIndicator("Processing...");

                var currentUserId = await SecureStorage.GetAsync("user_id");
                if (string.IsNullOrEmpty(currentUserId))
                {
                    await HideLoadingIndicator();
                    return;
                }

                bool success = false;
                // The endpoint is chosen by the current tab. On the find tab a friend only gets
                // an alert and a pending request takes the requests tab's call.
                switch (_currentView)
                {
                    // Order matters here: this guard must come before the plain "find" case, which
                    // would otherwise send a request to an existing friend.
                    case "find" when friend.IsFriend:
                        await HideLoadingIndicator();
                        await DisplayAlert("Info", "You are already friends!", "OK");
                        return;

                    case "friends":
                        // Remove friend - use unfriend endpoint for friend user
                        success = await _apiService.DeleteAsync($"friendrequest/unfriend/{friend.Id}");
                        break;

                    case "requests":
                    case "find" when friend.RequestType != null:
                        // Any RequestType other than "received", including "sent", takes the
                        // cancel branch.
                        if (friend.RequestType == "received")
                        {
                            // Accept request
                            var acceptRequest = new
                            {
                                receiverId = int.Parse(currentUserId),
                                status = true
                            };
                            // int.Parse throws for a non-numeric stored id, which lands in the
                            // catch below. Success means the service returned a non-null body, and
                            // a null body shows the failure alert.
                            success = await _apiService.PutAsync<object, object>($"friendrequest/{friend.RequestId}", acceptRequest) != null;
                        }
                        else
                        {
                            // Cancel sent request
                            success = await _apiService.DeleteAsync($"friendrequest/{friend.RequestId}?userId={currentUserId}");
                        }
                        break;

                    // Reached on the find tab only for rows that are not friends and have no
                    // request type, such as search results with no pending request, or with a
                    // pending one whose direction is null.
                    case "find":
                        // Send friend request
                        var request = new
                        {
                            senderId = int.Parse(currentUserId),
                            receiverId = friend.Id
                        };
                        success = await _apiService.PostAsync<object, object>("friendrequest", request) != null;
                        break;
                }

                if (success)
                {
                    // After a successful reload, LoadData's finally hides the overlay. On the find
                    // tab that reload clears the list and the search text, so the search must be
                    // typed again to see the changed row.
                    await LoadData();
                }
                else
                {
                    await HideLoadingIndicator();
                    await DisplayAlert("Error", "Failed to complete action", "OK");
                }
            }
            catch (Exception)
            {
                await HideLoadingIndicator();
                await DisplayAlert("Error", "Failed to complete action", "OK");
            }
        }

        private async void OnSocialMediaTapped(object sender, TappedEventArgs e)
        {
            // Only a non-empty string parameter is opened, using the system handler for that URI.
            if (e.Parameter is string url && !string.IsNullOrEmpty(url))
            {
                await Launcher.OpenAsync(new Uri(url));
            }
        }

        private async void OnPhoneTapped(object sender, TappedEventArgs e)
        {
            if (e.Parameter is string phone && !string.IsNullOrEmpty(phone))
            {
                try
                {
                    // Opening the dialer can throw, for example on a device without phone support,
                    // and that shows an alert instead.
                    PhoneDialer.Open(phone);
                }
                catch (Exception)
                {
                    await DisplayAlert("Error", "Unable to dial number", "OK");
                }
            }
        }

        private async void OnRefreshing(object sender, EventArgs e)
        {
            // LoadData handles its own errors, so the refresh spinner is stopped here after the
            // load and any retries the user accepts.
            await LoadData();
            FriendsRefreshView.IsRefreshing = false;
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();

            // The token is read from storage again on every appearance before loading, as in
            // LoadFriends.
            var token = await SecureStorage.GetAsync("auth_token");
            if (!string.IsNullOrEmpty(token))
            {
                _apiService.SetAuthToken(token);
            }

            // Subscribe to navigation message from notifications page
            MessagingCenter.Subscribe<NotificationsPageSimple>(this, "ShowFriendRequests", (sender) =>
            {
                // Passes null because the handler reads neither argument, and if the requests tab
                // is already active the call returns at once.
                OnRequestsClicked(null, null);
            });

            // Reloads the current tab on each appearance, so coming back from a profile page
            // refreshes the list.
            await LoadData();
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            // Pairs with the subscribe in OnAppearing, so the message is acted on only between
            // appearing and disappearing.
            MessagingCenter.Unsubscribe<NotificationsPageSimple>(this, "ShowFriendRequests");
        }

        /// <summary>
        /// Fires on every change to the search text, including when LoadSuggestedFriends clears it.
        /// Trimmed text shorter than three characters clears the list and shows a hint instead of
        /// searching.
        /// </summary>
        private async void OnSearchTextChanged(object sender, TextChangedEventArgs e)
        {
            var searchText = e.NewTextValue?.Trim();

            if (string.IsNullOrEmpty(searchText))
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    _friends.Clear();
                    SearchHelpLabel.Text = "Enter at least 3 characters to search";
                    SearchHelpLabel.TextColor = Color.FromArgb("#666");
                });
                return;
            }

            if (searchText.Length < 3)
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    _friends.Clear();
                    // Counts the characters still needed: one typed gives "Enter 2 more
                    // characters", and two typed gives "Enter 1 more character".
                    SearchHelpLabel.Text = $"Enter {3 - searchText.Length} more character{(3 - searchText.Length == 1 ? "" : "s")} to search";
                    SearchHelpLabel.TextColor = Color.FromArgb("#666");
                });
                return;
            }

            // Search for users by name as user types
            await SearchUsers(searchText);
        }

        /// <summary>
        /// Every change of three or more characters issues a request. The overlay is shown directly
        /// here rather than through ShowLoadingIndicator, and is hidden in the results block, in the
        /// branch for a null answer or in the catch.
        /// </summary>
        private async Task SearchUsers(string searchText)
        {
            try
            {
                // Returns before the overlay is shown, so there is nothing to hide.
                var userId = await SecureStorage.GetAsync("user_id");
                if (string.IsNullOrEmpty(userId))
                {
                    return;
                }

                // Show searching indicator
                await Device.InvokeOnMainThreadAsync(() =>
                {
                    LoadingOverlay.IsVisible = true;
                    LoadingIndicator.IsRunning = true;
                    LoadingLabel.Text = "Searching users...";
                    SearchHelpLabel.Text = "Searching...";
                    SearchHelpLabel.TextColor = Color.FromArgb("#4A5899");
                });

                // Search for users by name
                var searchResults = await _apiService.GetAsync<List<Profile>>($"profile/search?query={Uri.EscapeDataString(searchText)}&userId={userId}");

                // The query above is escaped with Uri.EscapeDataString, so "Ann Lee" is sent as
                // "Ann%20Lee" and characters such as & cannot split the query string. A null
                // result counts as a failure.
                if (searchResults != null)
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        // Results for a query the user has since changed are dropped.
                        if (SearchBar.Text?.Trim() != searchText)
                        {
                            LoadingOverlay.IsVisible = false;
                            LoadingIndicator.IsRunning = false;
                            return;
                        }

                        // Only results for the text still in the bar replace the list.
                        _friends.Clear();

                        if (searchResults.Any())
                        {
                            foreach (var user in searchResults)
                            {
                                // Search results are Profiles, so rows take the typed Profile
                                // branch, including contact fields for friends.
                                var viewModel = CreateFriendViewModel(user);

                                // Set button text based on relationship status
                                if (user.IsFriend)
                                {
                                    viewModel.ActionButtonText = "Already Friends";
                                    viewModel.ActionButtonColor = Color.FromArgb("#4CAF50");
                                    // Set explicitly so the action handler stops at the
                                    // already-friends alert and a tap on the row opens the profile
                                    // page.
                                    viewModel.IsFriend = true;
                                }
                                else if (user.HasPendingFriendRequest)
                                {
                                    // The action button answers or cancels this request as on the requests tab.
                                    viewModel.RequestId = user.FriendRequestId ?? 0;
                                    // A null direction leaves RequestType null, so the action
                                    // handler treats the row as one to send a request to, while
                                    // the label still reads "Respond to Request".
                                    viewModel.RequestType = user.FriendRequestDirection;
                                    if (user.FriendRequestDirection == "sent")
                                    {
                                        viewModel.ActionButtonText = "Request Sent";
                                        viewModel.ActionButtonColor = Color.FromArgb("#FF9800");
                                    }
                                    else
                                    {
                                        viewModel.ActionButtonText = "Respond to Request";
                                        viewModel.ActionButtonColor = Color.FromArgb("#2196F3");
                                    }
                                }
                                else
                                {
                                    viewModel.ActionButtonText = "Send Request";
                                    viewModel.ActionButtonColor = Color.FromArgb("#4A5899");
                                }

                                _friends.Add(viewModel);
                            }

                            // Gives "Found 1 user" for one result and "Found 4 users" for four.
                            SearchHelpLabel.Text = $"Found {searchResults.Count} user{(searchResults.Count == 1 ? "" : "s")}";
                            SearchHelpLabel.TextColor = Color.FromArgb("#4CAF50");
                        }
                        else
                        {
                            SearchHelpLabel.Text = "No users found with that name";
                            SearchHelpLabel.TextColor = Color.FromArgb("#FF6B6B");
                            // The empty-state labels change only when nothing is found, and a
                            // search with results leaves them as LoadSuggestedFriends set them.
                            EmptyLabel.Text = "No results";
                            EmptySubLabel.Text = "Try a different search term";
                        }

                        LoadingOverlay.IsVisible = false;
                        LoadingIndicator.IsRunning = false;
                    });
                }
                else
                {
                    await ShowSearchFailed();
                }
            }
            catch (Exception)
            {
                await ShowSearchFailed();
            }
        }

        /// <summary>
        /// A failed search, thrown or answered with null, says so under the bar and hides the
        /// overlay.
        /// </summary>
        private Task ShowSearchFailed() => Device.InvokeOnMainThreadAsync(() =>
        {
            SearchHelpLabel.Text = "Search failed. Please try again.";
            SearchHelpLabel.TextColor = Color.FromArgb("#FF6B6B");
            LoadingOverlay.IsVisible = false;
            LoadingIndicator.IsRunning = false;
        });

        /// <summary>
        /// Row tap: friends open the full profile page, pushed onto the navigation stack, and
        /// anyone else gets an alert with only age, gender and bio. Any parameter other than a
        /// FriendViewModel is ignored.
        /// </summary>
        private async void OnFriendTapped(object sender, TappedEventArgs e)
        {
            if (e.Parameter is not FriendViewModel friend)
                return;

            if (friend.IsFriend)
            {
                // Navigate to profile view for friends
                var profileViewPage = new ProfileViewPage(_apiService, _configService, friend.Id, true);
                await Navigation.PushAsync(profileViewPage);
            }
            else
            {
                // Show basic info for non-friends
                var infoText = $"Age: {friend.Age}\n" +
                              $"Gender: {friend.Gender}\n" +
                              $"Bio: {friend.Bio}";

                await DisplayAlert(friend.Name, infoText, "Close");
            }
        }
    }
}
