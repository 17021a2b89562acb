/*
 * Settings screen code-behind. Each time the page appears, it reapplies the stored auth token to
 * the shared ApiService and refreshes an unread-notification badge from the API. Button handlers
 * open the notifications page and log out by deleting stored credentials and replacing the app's
 * main page with a LoginPage resolved from the service container. Other handlers call test-data
 * endpoints to seed data, clear it, or report the current user's status. The notification,
 * test-data and status handlers catch exceptions and show them in alerts instead of letting them
 * escape their async void methods.
 */
using System;
using System.Diagnostics;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;
using Microsoft.Maui.Graphics;
using Microsoft.Extensions.DependencyInjection;
using FileSystem = Microsoft.Maui.Storage.FileSystem;
using Cyrirel.Services;
using Cyrirel.Models;

namespace Cyrirel.Views;

public partial class SettingsPage : ContentPage
{
    /// <summary>
    /// Shared API client, whose auth token this page reapplies in OnAppearing before it makes
    /// requests.
    /// </summary>
    private readonly ApiService _apiService;
    private readonly IConfigurationService _configurationService;

    public SettingsPage(ApiService apiService, IConfigurationService configurationService)
    {
        InitializeComponent();
        _apiService = apiService;
        _configurationService = configurationService;

        // Version and build info are set in XAML
    }

    /// <summary>
    /// The token is set before UpdateNotificationBadge so that the summary request carries it. A
    /// missing or empty stored token leaves the service's current token unchanged.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();

        // Ensure auth token is set
        var token = await SecureStorage.GetAsync("auth_token");
        if (!string.IsNullOrEmpty(token))
        {
            _apiService.SetAuthToken(token);
        }

        // Update notification badge
        await UpdateNotificationBadge();
    }

    /// <summary>
    /// Shows the badge only when a summary arrives with a positive unread count. A null summary, a
    /// zero count or any exception hides it.
    /// </summary>
    private async Task UpdateNotificationBadge()
    {
        try
        {
            // Get notification summary
            var summary = await _apiService.GetAsync<Cyrirel.Models.NotificationSummary>("notification/summary");

            if (summary != null && summary.UnreadCount > 0)
            {
                NotificationBadge.IsVisible = true;
                // Counts above 9 collapse to a fixed label, so 12 shows "9+" and 4 shows "4".
                NotificationBadgeLabel.Text = summary.UnreadCount > 9 ? "9+" : summary.UnreadCount.ToString();
            }
            else
            {
                NotificationBadge.IsVisible = false;
            }
        }
        catch
        {
            // Hide badge on error
            NotificationBadge.IsVisible = false;
        }
    }

    // Navigation handlers
    private async void OnNotificationsClicked(object sender, EventArgs e)
    {
        try
        {
            // Built directly with this page's ApiService instance rather than resolved from the
            // container, so it uses the same token.
            var notificationsPage = new NotificationsPageSimple(_apiService);
            await Navigation.PushAsync(notificationsPage);
        }
        catch (Exception ex)
        {
            await DisplayAlert("Error", "Unable to open notifications: " + ex.Message, "OK");
        }
    }

    private async void OnLogoutClicked(object sender, EventArgs e)
    {
        var confirm = await DisplayAlert("Logout", "Are you sure you want to logout?", "Yes", "No");
        if (confirm)
        {
            // Both keys are removed, so the next OnAppearing finds no token to reapply.
            SecureStorage.Remove("auth_token");
            SecureStorage.Remove("user_id");

            // Navigate to login
            var loginPage = Application.Current?.Handler?.MauiContext?.Services.GetRequiredService<LoginPage>();
            // A new NavigationPage as MainPage discards the current navigation stack. If LoginPage
            // cannot be resolved, this throws InvalidOperationException, which this handler does
            // not catch.
            Application.Current.MainPage = new NavigationPage(loginPage ?? throw new InvalidOperationException("Failed to resolve LoginPage"));
        }
    }

    // Test data management methods
    private async void OnSeedTestDataClicked(object sender, EventArgs e)
    {
        // The handler expects to be wired to a Button, because it relabels and disables the
        // sender.
        var button = sender as Button;
        try
        {
            // Disabling blocks repeat taps while the request is pending.
            button.IsEnabled = false;
            button.Text = "Seeding...";

            // A false result and a thrown exception produce different alerts.
            var result = await _apiService.PostAsync("testdata/seed");
            if (result)
            {
                await DisplayAlert("Success", "Test data has been created!\n\nTest accounts:\n• tester.one@demo.example\n• tester.two@demo.example\n• tester.three@demo.example\n(and 7 more)\n\nPassword: <test-password>", "OK");
            }
            else
            {
                await DisplayAlert("Error", "Failed to create test data. Make sure the API is running in Development mode.", "OK");
            }
        }
        catch (Exception ex)
        {
            await DisplayAlert("Error", $"Failed to connect to API: {ex.Message}", "OK");
        }
        finally
        {
            // This runs after success, failure or an exception, so the button is re-enabled and
            // relabelled in every case.
            button.IsEnabled = true;
            button.Text = "Seed Test Data";
        }
    }

    private async void OnClearTestDataClicked(object sender, EventArgs e)
    {
        // If the user declines, the handler returns before the button or the API is touched.
        var confirm = await DisplayAlert("Clear Test Data", "This will remove all test users. Are you sure?", "Yes", "No");
        if (!confirm)
            return;

        var button = sender as Button;
        try
        {
            button.IsEnabled = false;
            button.Text = "Clearing...";

            // Like seeding, this uses a bool result, and the finally block restores the button
            // state.
            var result = await _apiService.DeleteAsync("testdata/clear");
            if (result)
            {
                await DisplayAlert("Success", "Test data has been cleared.", "OK");
            }
            else
            {
                await DisplayAlert("Error", "Failed to clear test data.", "OK");
            }
        }
        catch (Exception ex)
        {
            await DisplayAlert("Error", $"Failed to connect to API: {ex.Message}", "OK");
        }
        finally
        {
            button.IsEnabled = true;
            button.Text = "Clear Test Data";
        }
    }

    private async void OnCheckUserStatusClicked(object sender, EventArgs e)
    {
        try
        {
            // Get current user info
            var user = await _apiService.GetAsync<User>("profile/me");
            if (user != null)
            {
                // The report is built up step by step. Later sections are appended only when their
                // calls return non-null.
                string message = "Current User Status:\n\n" +
                               $"Name: {user.Name}\n" +
                               $"Email: {user.Email}\n" +
                               $"ID: {user.Id}\n" +
                               $"Has Agreed to Disclaimer: {user.HasAgreedToDisclaimer}\n\n";

                // Get stored token to debug
                var token = await SecureStorage.GetAsync("auth_token");
                // The stored token is reapplied before the test-data calls that follow.
                if (!string.IsNullOrEmpty(token))
                {
                    _apiService.SetAuthToken(token);
                }

                // Try to get users from database
                var checkResult = await _apiService.GetAsync<string>("testdata/check-users");
                // A null result simply leaves out the database section.
                if (checkResult != null)
                {
                    message += $"\nDatabase Status:\n{checkResult}";
                }

                // Debug next profile selection
                var debugResult = await _apiService.GetAsync<string>("testdata/debug-next-profile");
                // A null result leaves out the next-profile section.
                if (debugResult != null)
                {
                    message += $"\n\nNext Profile Debug:\n{debugResult}";
                }

                await DisplayAlert("User Status", message, "OK");
            }
            else
            {
                await DisplayAlert("Error", "Could not retrieve user information", "OK");
            }
        }
        catch (Exception ex)
        {
            // An exception from any call, even after the profile has loaded, replaces the whole
            // report with this error.
            await DisplayAlert("Error", $"Failed to check status: {ex.Message}", "OK");
        }
    }
}
