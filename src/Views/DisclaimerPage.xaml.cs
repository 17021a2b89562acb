/*
 * Lets the user accept a disclaimer: checking the box enables the agree button, which posts the
 * agreement through the shared API service and, on success, pushes the self-rating page taken from
 * the app's service container. Each time the page appears, any stored auth token is set on that
 * service first.
 */
using Cyrirel.Services;

namespace Cyrirel.Views;

public partial class DisclaimerPage : ContentPage
{
    private readonly ApiService _apiService;

    public DisclaimerPage(ApiService apiService)
    {
        InitializeComponent();
        _apiService = apiService;
        AgreeCheckBox.CheckedChanged += OnCheckBoxCheckedChanged;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        var token = await SecureStorage.GetAsync("auth_token");
        if (!string.IsNullOrEmpty(token))
        {
            _apiService.SetAuthToken(token);
        }
    }

    private void OnCheckBoxCheckedChanged(object sender, CheckedChangedEventArgs e)
    {
        // While a save is in flight, checkbox changes leave the button disabled; the finally block
        // resyncs it afterwards.
        if (!AgreeLoadingIndicator.IsRunning)
        {
            AgreeButton.IsEnabled = e.Value;
        }
    }

    private async void OnAgreeClicked(object sender, EventArgs e)
    {
        if (!AgreeButton.IsEnabled) return;

        AgreeButton.IsEnabled = false;
        AgreeButton.Text = "Saving...";
        AgreeLoadingIndicator.IsVisible = true;
        AgreeLoadingIndicator.IsRunning = true;

        try
        {
            var result = await _apiService.PostAsync("/auth/agree-disclaimer");
            if (result)
            {
                // Navigate to self rating page after agreement
                var services = Application.Current?.Handler?.MauiContext?.Services;
                if (services != null)
                {
                    // Throws if the page isn't registered, and the catch below turns that into an
                    // alert.
                    var selfRatingPage = services.GetRequiredService<SelfRatingPage>();
                    await Navigation.PushAsync(selfRatingPage);
                }
            }
            else
            {
                await DisplayAlert("Error", "Failed to save agreement. Please try again.", "OK");
            }
        }
        catch (Exception ex)
        {
            await DisplayAlert("Error", $"An error occurred: {ex.Message}", "OK");
        }
        finally
        {
            // Also runs after success, so coming back to this page finds the button matching the
            // checkbox.
            AgreeButton.IsEnabled = AgreeCheckBox.IsChecked;
            AgreeButton.Text = "I Agree";
            AgreeLoadingIndicator.IsVisible = false;
            AgreeLoadingIndicator.IsRunning = false;
        }
    }
}
