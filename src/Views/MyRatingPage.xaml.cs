/*
 * Shows the signed-in user's averaged ratings. OnAppearing reads a stored token, passes it to the
 * ApiService, and only then calls LoadMyRatings, which fetches one AverageRating and does every UI
 * change through Device.InvokeOnMainThreadAsync. UpdateUI fills the overall score and four
 * category rows, and two threshold helpers with identical bands turn each score into an emoji or a
 * message.
 */
using Cyrirel.Models;
using Cyrirel.Services;
using Microsoft.Maui.Storage;

namespace Cyrirel.Views;

public partial class MyRatingPage : ContentPage
{
    /// <summary>
    /// Receives its auth token in OnAppearing before each load, so the request is sent with the
    /// current stored token.
    /// </summary>
    private readonly ApiService _apiService;
    
    public MyRatingPage(ApiService apiService)
    {
        InitializeComponent();
        _apiService = apiService;
    }

    private async Task LoadMyRatings()
    {
        try
        {
            // Puts the labels in a loading state first; UpdateUI or the failure branches below
            // then overwrite this text.
            await Device.InvokeOnMainThreadAsync(() =>
            {
                TotalRatingsLabel.Text = "Loading ratings...";
                OverallScoreLabel.Text = "...";
            });

            // A null result goes to the failure branch, while anything thrown lands in the catch,
            // so the two cases show different label text.
            var ratings = await _apiService.GetAsync<AverageRating>("rating/my-ratings");
            
            if (ratings != null)
            {
                await Device.InvokeOnMainThreadAsync(() =>
                {
                    UpdateUI(ratings);
                });
            }
            else
            {
                await Device.InvokeOnMainThreadAsync(() =>
                {
                    NoRatingsFrame.IsVisible = true;
                    TotalRatingsLabel.Text = "Failed to load ratings";
                });
            }
        }
        catch (Exception ex)
        {
            // The lambda is async so the alert is awaited inside the main-thread call, with the
            // exception message shown to the user.
            await Device.InvokeOnMainThreadAsync(async () =>
            {
                NoRatingsFrame.IsVisible = true;
                TotalRatingsLabel.Text = "Error loading ratings";
                await DisplayAlert("Error", $"Failed to load ratings: {ex.Message}", "OK");
            });
        }
    }

    private void UpdateUI(AverageRating ratings)
    {
        // With no ratings the placeholder is shown, the labels go back from the loading text to
        // their XAML defaults, and the bars keep whatever they held before.
        if (ratings.TotalRatings == 0)
        {
            NoRatingsFrame.IsVisible = true;
            TotalRatingsLabel.Text = "Based on 0 ratings";
            OverallScoreLabel.Text = "0.0";
            return;
        }

        NoRatingsFrame.IsVisible = false;
        // Pluralises by count: 1 gives "vibe check", 3 gives "vibe checks".
        TotalRatingsLabel.Text = $"Based on {ratings.TotalRatings} vibe check{(ratings.TotalRatings > 1 ? "s" : "")} 🎯";
        
        // Update overall rating
        OverallScoreLabel.Text = ratings.OverallRating.ToString("F1");
        OverallEmojiLabel.Text = GetEmojiForRating(ratings.OverallRating);
        VibeMessageLabel.Text = GetVibeMessage(ratings.OverallRating);
        
        // Update hair rating
        HairScoreLabel.Text = ratings.HairRating.ToString("F1");
        // Dividing by 10 maps a 0–10 score onto the bar's 0–1 range, so 7.3 fills 0.73 of the bar.
        HairProgress.Progress = ratings.HairRating / 10.0;
        HairEmojiLabel.Text = GetEmojiForRating(ratings.HairRating);
        
        // Update looks rating
        LooksScoreLabel.Text = ratings.LooksRating.ToString("F1");
        LooksProgress.Progress = ratings.LooksRating / 10.0;
        LooksEmojiLabel.Text = GetEmojiForRating(ratings.LooksRating);
        
        // Update clothing rating
        ClothingScoreLabel.Text = ratings.ClothingRating.ToString("F1");
        ClothingProgress.Progress = ratings.ClothingRating / 10.0;
        ClothingEmojiLabel.Text = GetEmojiForRating(ratings.ClothingRating);
        
        // Update posture rating
        PostureScoreLabel.Text = ratings.PostureRating.ToString("F1");
        PostureProgress.Progress = ratings.PostureRating / 10.0;
        PostureEmojiLabel.Text = GetEmojiForRating(ratings.PostureRating);
    }

    /// <summary>
    /// Each band's lower bound belongs to the higher band: 4.5 gives 😊, 8.49 gives 😄 and 8.5 gives
    /// 🤩.
    /// </summary>
    private string GetEmojiForRating(double rating)
    {
        if (rating < 2.5) return "😢";
        if (rating < 4.5) return "😔";
        if (rating < 6.5) return "😊";
        if (rating < 8.5) return "😄";
        return "🤩";
    }

    /// <summary>
    /// Uses the same cut-offs as GetEmojiForRating, so the message always matches the overall
    /// emoji.
    /// </summary>
    private string GetVibeMessage(double rating)
    {
        if (rating < 2.5) return "Room for improvement, but you got this! 💪";
        if (rating < 4.5) return "You're on your way up! Keep going! 📈";
        if (rating < 6.5) return "Looking good! You're doing great! ✨";
        if (rating < 8.5) return "You're killing it! Amazing vibes! 🔥";
        return "LEGENDARY STATUS! You're absolutely crushing it! 👑";
    }

    /// <summary>
    /// Runs on every appearance, so the ratings are fetched again each time the page is shown.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        
        var token = await SecureStorage.GetAsync("auth_token");
        if (!string.IsNullOrEmpty(token))
        {
            _apiService.SetAuthToken(token);
            await LoadMyRatings();
        }
        else
        {
            // Without a token no request is made, and the labels keep their XAML defaults.
            await DisplayAlert("Authentication", "No auth token found. Please log in.", "OK");
        }
    }
}
