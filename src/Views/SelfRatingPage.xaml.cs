/*
 * Builds a self-rating form with one 1–10 slider per rating category fetched from the API, and
 * posts the rounded slider values back. In update mode the user's existing self-rating is fetched
 * too and used to prefill the sliders. Construction starts two async loads that are not awaited:
 * the profile photo, and the category list, which then builds the controls. Sliders and value
 * labels are kept in dictionaries keyed by category id, so submitting can read them without
 * walking the layout. A successful first save, or a skip, swaps the app's main page for the tabbed
 * page; a successful update pops back instead.
 */
using Cyrirel.Models;
using Cyrirel.Services;
using Microsoft.Maui.Storage;

namespace Cyrirel.Views;

public partial class SelfRatingPage : ContentPage
{
    /// <summary>
    /// Filled by CreateRatingControls; its keys become the CategoryId values sent on submit, so
    /// only categories that got a slider are rated.
    /// </summary>
    private Dictionary<int, Slider> _ratingSliders = new Dictionary<int, Slider>();
    private Dictionary<int, Label> _valueLabels = new Dictionary<int, Label>();
    private List<RatingCategory> _categories = new List<RatingCategory>();
    private readonly ApiService _apiService;
    private readonly bool _isUpdate;
    /// <summary>
    /// Fetched only in update mode; when it stays null, every slider starts at 5.
    /// </summary>
    private SelfRating? _currentSelfRating;

    public SelfRatingPage()
    {
        InitializeComponent();

        // Resolves ApiService from the current main page's service provider, falling back to a new
        // instance built on a resolved or newly created configuration service.
        var services = Application.Current?.MainPage?.Handler?.MauiContext?.Services;
        _apiService = services?.GetService<ApiService>()
            ?? new ApiService(services?.GetService<IConfigurationService>()
                ?? new ConfigurationService());

        // Both loads are async void, so the constructor returns while they are still running.
        LoadUserPhoto();
        LoadRatingCategories();
        _isUpdate = false;
    }

    public SelfRatingPage(ApiService apiService, IConfigurationService configService, bool isUpdate = false)
    {
        InitializeComponent();
        _apiService = apiService;
        _isUpdate = isUpdate;

        // Update mode relabels the page and button and hides the skip option.
        if (_isUpdate)
        {
            Title = "Update Self-Rating";
            SubmitButton.Text = "Update My Self-Rating";
            SkipLabel.IsVisible = false;
        }

        LoadUserPhoto();
        LoadRatingCategories();
    }

    private async void LoadUserPhoto()
    {
        try
        {
            // A stored path pointing to a deleted file, or any storage error, leaves the default
            // image.
            var photoPath = await SecureStorage.GetAsync("user_photo");
            if (!string.IsNullOrEmpty(photoPath) && File.Exists(photoPath))
            {
                ProfileImage.Source = ImageSource.FromFile(photoPath);
            }
        }
        catch (Exception)
        {
            // Keep default image if error occurs
        }
    }

    private async void LoadRatingCategories()
    {
        try
        {
            // Reapplies the stored token before fetching; with no token, the service keeps
            // whatever header it already had.
            var token = await SecureStorage.GetAsync("auth_token");
            if (!string.IsNullOrEmpty(token))
            {
                _apiService.SetAuthToken(token);
            }

            var categories = await _apiService.GetAsync<List<RatingCategory>>("ratingcategory");

            // A null result builds no controls, and the container keeps its current contents.
            if (categories != null)
            {
                _categories = categories;

                if (_isUpdate)
                {
                    // Fetched before the controls are built, because CreateRatingControls reads
                    // initial values from it.
                    _currentSelfRating = await _apiService.GetAsync<SelfRating>("selfrating");
                }

                CreateRatingControls(categories);
            }
        }
        catch (Exception ex)
        {
            await DisplayAlert("Error", "Failed to load rating categories: " + ex.Message, "OK");
        }
    }

    /// <summary>
    /// Rebuilds the category UI, with a header holding the optional emoji, the name and a live
    /// value label, then a slider and a divider, and records each slider and label by category id.
    /// </summary>
    private void CreateRatingControls(List<RatingCategory> categories)
    {
        RatingCategoriesContainer.Clear();

        // Categories are shown in DisplayOrder; submit order follows dictionary insertion instead.
        foreach (var category in categories.OrderBy(c => c.DisplayOrder))
        {
            var categoryFrame = new VerticalStackLayout { Spacing = 5 };

            var headerStack = new HorizontalStackLayout { Spacing = 10 };

            if (!string.IsNullOrEmpty(category.Emoji))
            {
                headerStack.Add(new Label
                {
                    Text = category.Emoji,
                    FontSize = 24,
                    VerticalOptions = LayoutOptions.Center
                });
            }

            headerStack.Add(new Label
            {
                Text = category.Name,
                FontSize = 18,
                FontAttributes = FontAttributes.Bold,
                TextColor = Color.FromArgb("#333333"),
                VerticalOptions = LayoutOptions.Center
            });

            var valueLabel = new Label
            {
                Text = "5",
                FontSize = 16,
                TextColor = Color.FromArgb("#666666"),
                HorizontalOptions = LayoutOptions.End
            };
            _valueLabels[category.Id] = valueLabel;

            headerStack.Add(valueLabel);
            categoryFrame.Add(headerStack);

            // A category with no matching rating detail starts at 5, while one whose detail has
            // Value 7 starts at 7.
            int initialValue = 5;
            if (_currentSelfRating != null)
            {
                var detail = _currentSelfRating.RatingDetails.FirstOrDefault(rd => rd.CategoryId == category.Id);
                if (detail != null)
                {
                    initialValue = detail.Value;
                }
            }

            var slider = new Slider
            {
                Minimum = 1,
                Maximum = 10,
                Value = initialValue,
                ThumbColor = Color.FromArgb(category.Color ?? "#4A5899"),
                MinimumTrackColor = Color.FromArgb(category.Color ?? "#4A5899"),
                MaximumTrackColor = Color.FromArgb("#E0E0E0")
            };

            valueLabel.Text = initialValue.ToString();

            slider.ValueChanged += (s, e) =>
            {
                // The slider is continuous, so the label shows the rounded value; Math.Round
                // rounds halves to even, so 6.5 shows 6 and 7.5 shows 8.
                valueLabel.Text = ((int)Math.Round(e.NewValue)).ToString();
            };

            _ratingSliders[category.Id] = slider;
            categoryFrame.Add(slider);

            categoryFrame.Add(new BoxView
            {
                HeightRequest = 1,
                Color = Color.FromArgb("#E0E0E0"),
                Margin = new Thickness(0, 10, 0, 0)
            });

            RatingCategoriesContainer.Add(categoryFrame);
        }
    }

    private async void OnSubmitClicked(object sender, EventArgs e)
    {
        try
        {
            // Blocks repeat taps while the request is in flight; the finally block re-enables the
            // button on every path, including the early return.
            SubmitButton.IsEnabled = false;

            // The user id is only checked for presence and is not sent in the request.
            var userIdStr = await SecureStorage.GetAsync("user_id");
            if (string.IsNullOrEmpty(userIdStr))
            {
                await DisplayAlert("Error", "User not authenticated", "OK");
                return;
            }

            // Uses the same rounding as the label, so each submitted value matches the number the
            // user saw.
            var ratings = _ratingSliders.Select(kvp => new
            {
                CategoryId = kvp.Key,
                Value = (int)Math.Round(kvp.Value.Value)
            }).ToList();

            var request = new { Ratings = ratings };

            var token = await SecureStorage.GetAsync("auth_token");
            if (!string.IsNullOrEmpty(token))
            {
                _apiService.SetAuthToken(token);
            }

            // New and updated ratings are both posted to the same endpoint.
            var response = await _apiService.PostWithErrorAsync<object, object>("selfrating", request);

            if (response.IsSuccess)
            {
                await DisplayAlert("Success",
                    _isUpdate ? "Your self-rating has been updated!" : "Your self-rating has been saved!",
                    "OK");

                if (_isUpdate)
                {
                    await Navigation.PopAsync();
                }
                else
                {
                    // If no service provider can be reached, the page stays where it is after the
                    // success alert.
                    var services = Application.Current?.MainPage?.Handler?.MauiContext?.Services;
                    if (services != null)
                    {
                        var mainTabbedPage = services.GetRequiredService<MainTabbedPage>();
                        Application.Current.MainPage = mainTabbedPage;
                    }
                }
            }
            else
            {
                await DisplayAlert("Error", $"Failed to save self-rating: {response.ErrorMessage}", "OK");
            }
        }
        catch (Exception ex)
        {
            await DisplayAlert("Error", $"An error occurred: {ex.Message}", "OK");
        }
        finally
        {
            SubmitButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Leaves without saving by replacing the main page with the tabbed page, which does nothing
    /// when no service provider is available.
    /// </summary>
    private void OnSkipTapped(object sender, EventArgs e)
    {
        var services = Application.Current?.MainPage?.Handler?.MauiContext?.Services;
        if (services != null)
        {
            var mainTabbedPage = services.GetRequiredService<MainTabbedPage>();
            Application.Current.MainPage = mainTabbedPage;
        }
    }
}
