/*
 * Shows the user's notifications as cards built in code. On each appearance it copies the stored
 * auth token into the shared ApiService, fetches the "notification" list, and switches between the
 * loading indicator, the empty state and the scroll view. Each card holds an icon, a title, a
 * relative time, a truncated message and a tap handler. Tapping an unread card marks it read on
 * the server, rebuilds the whole list, and then shows the full text in an alert.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using Cyrirel.Models;
using Cyrirel.Services;
using System.Net.Http.Headers;
using Cyrirel;
namespace Cyrirel.Views;

public partial class NotificationsPageSimple : ContentPage
{
    /// <summary>
    /// Injected through the constructor; every request on this page goes through it with the token
    /// set in OnAppearing.
    /// </summary>
    private readonly ApiService _apiService;
    
    public NotificationsPageSimple(ApiService apiService)
    {
        InitializeComponent();
        _apiService = apiService;
    }

    /// <summary>
    /// An async void override is used because OnAppearing cannot return a Task; the catch keeps a
    /// SecureStorage failure from escaping the void method.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        
        try
        {
            // Check authentication token
            var token = await SecureStorage.GetAsync("auth_token");
            // When no token is stored, SetAuthToken is skipped, so whatever token the service
            // already holds stays in place and the load still runs.
            if (!string.IsNullOrEmpty(token))
            {
                _apiService.SetAuthToken(token);
            }
            
            // This runs on every appearance, so returning to the page always refetches the list.
            await LoadNotifications();
        }
        catch (Exception)
        {
            // Handle silently
        }
    }
    
    private async Task LoadNotifications()
    {
        try
        {
            // Both result views are hidden before the request, so stale cards or the empty message
            // never show beside the spinner.
            LoadingIndicator.IsVisible = true;
            EmptyState.IsVisible = false;
            NotificationsScrollView.IsVisible = false;
            
            var notifications = await _apiService.GetAsync<List<Notification>>("notification");
            
            // A null response and an empty list are treated the same way and show the empty state.
            if (notifications != null && notifications.Count > 0)
            {
                // Clearing is required because a tap calls this method again; without it every
                // card would be added a second time.
                NotificationsContainer.Clear();
                
                foreach (var notification in notifications)
                {
                    var notificationFrame = CreateNotificationFrame(notification);
                    NotificationsContainer.Add(notificationFrame);
                }
                
                NotificationsScrollView.IsVisible = true;
            }
            else
            {
                EmptyState.IsVisible = true;
            }
        }
        catch (Exception ex)
        {
            // The empty state is shown only after the alert is dismissed; the finally block hides
            // the spinner on every path.
            await DisplayAlert("Error", "Failed to load notifications", "OK");
            // Also show empty state as a fallback
            EmptyState.IsVisible = true;
        }
        finally
        {
            LoadingIndicator.IsVisible = false;
        }
    }
    
    /// <summary>
    /// Unread notifications get a tinted background. The grid has a fixed 60-wide avatar column, a
    /// star column for the title and message, and an auto-sized column for the time.
    /// </summary>
    private Frame CreateNotificationFrame(Notification notification)
    {
        var frame = new Frame
        {
            BackgroundColor = notification.IsRead ? Colors.White : Color.FromArgb("#F0E6FF"),
            BorderColor = Colors.Transparent,
            CornerRadius = 10,
            HasShadow = true,
            Padding = 15,
            Margin = new Thickness(0, 0, 0, 5)
        };
        
        var grid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = 60 },
                new ColumnDefinition { Width = GridLength.Star },
                new ColumnDefinition { Width = GridLength.Auto }
            },
            RowDefinitions =
            {
                new RowDefinition { Height = GridLength.Auto },
                new RowDefinition { Height = GridLength.Auto }
            },
            ColumnSpacing = 10
        };
        
        // Profile image
        var imageContainer = new Frame
        {
            WidthRequest = 50,
            HeightRequest = 50,
            CornerRadius = 25,
            Padding = 0,
            IsClippedToBounds = true,
            BorderColor = Colors.Transparent,
            VerticalOptions = LayoutOptions.Center,
            HorizontalOptions = LayoutOptions.Center
        };
        
        var avatarImage = new Image
        {
            BackgroundColor = Color.FromArgb("#F0F0F0"),
            WidthRequest = 50,
            HeightRequest = 50,
            Aspect = Aspect.AspectFill
        };
        
        // Set the source
        avatarImage.Source = ImageSource.FromFile("avatar_male");
        
        // Try to set a different source if available
        try
        {
            // The default image is assigned first, so a null result or an exception here leaves
            // the avatar_male image in place.
            var source = GetNotificationIcon(notification);
            if (source != null)
            {
                avatarImage.Source = source;
            }
        }
        catch (Exception)
        {
            // Keep the default image
        }
        
        imageContainer.Content = avatarImage;
        grid.Add(imageContainer, 0, 0);
        // The avatar spans both rows so it sits beside the title and the message together.
        Grid.SetRowSpan(imageContainer, 2);
        
        // Title
        var titleLabel = new Label
        {
            Text = notification.Title,
            FontAttributes = FontAttributes.Bold,
            FontSize = 16,
            TextColor = Color.FromArgb("#333")
        };
        grid.Add(titleLabel, 1, 0);
        
        // Time
        var timeLabel = new Label
        {
            Text = GetRelativeTime(notification.CreatedAt),
            FontSize = 12,
            TextColor = Color.FromArgb("#999")
        };
        grid.Add(timeLabel, 2, 0);
        
        // Message
        var messageLabel = new Label
        {
            Text = notification.Message,
            FontSize = 14,
            TextColor = Color.FromArgb("#666"),
            LineBreakMode = LineBreakMode.TailTruncation
        };
        grid.Add(messageLabel, 1, 1);
        // The message spans columns 1 and 2, so it also uses the width under the time label.
        Grid.SetColumnSpan(messageLabel, 2);
        
        frame.Content = grid;
        
        // Add tap gesture recognizer
        var tapGestureRecognizer = new TapGestureRecognizer();
        // The lambda captures this notification instance, so the tap handler updates the same
        // object that built the card.
        tapGestureRecognizer.Tapped += async (s, e) => 
        {
            await OnNotificationTapped(notification);
        };
        frame.GestureRecognizers.Add(tapGestureRecognizer);
        
        return frame;
    }
    
    private async Task OnNotificationTapped(Notification notification)
    {
        try
        {
            // Mark as read if not already
            if (!notification.IsRead)
            {
                // Marks read on the server first; the local flag and the reload happen only if the
                // PUT does not throw, so a failed call leaves the entry unread and shows an error.
                await _apiService.PutAsync($"notification/{notification.Id}/read", new { });
                notification.IsRead = true;
                await LoadNotifications(); // Refresh the UI
            }
            
            // Already-read notifications skip the server call and go straight to this alert.
            await DisplayAlert(notification.Title, notification.Message, "OK");
        }
        catch (Exception)
        {
            await DisplayAlert("Error", "Failed to open notification", "OK");
        }
    }
    
    /// <summary>
    /// The difference is taken from UtcNow, so CreatedAt is compared as UTC. For example, 90
    /// minutes gives TotalHours 1.5 and returns "1h ago", and 3 days 5 hours returns "3d ago". A
    /// future time produces a negative span and returns "just now".
    /// </summary>
    private string GetRelativeTime(DateTime dateTime)
    {
        var timeSpan = DateTime.UtcNow - dateTime;
        
        if (timeSpan.TotalMinutes < 1)
            return "just now";
        if (timeSpan.TotalHours < 1)
            return $"{(int)timeSpan.TotalMinutes}m ago";
        if (timeSpan.TotalDays < 1)
            return $"{(int)timeSpan.TotalHours}h ago";
        if (timeSpan.TotalDays < 7)
            return $"{(int)timeSpan.TotalDays}d ago";
        
        // Spans of seven days or more fall back to the abbreviated month and day in local time.
        return dateTime.ToLocalTime().ToString("MMM d");
    }
    
    /// <summary>
    /// The image is chosen in this order: an absolute URL, then a server-relative path prefixed
    /// with the static file base URL, then a bundled icon picked by notification type.
    /// </summary>
    private ImageSource GetNotificationIcon(Notification notification)
    {
        try
        {
            // Check if related to user and has photo
            if (!string.IsNullOrEmpty(notification.RelatedUserPhotoUrl))
            {
                // The "http" prefix also matches https URLs.
                if (notification.RelatedUserPhotoUrl.StartsWith("http"))
                {
                    return ImageSource.FromUri(new Uri(notification.RelatedUserPhotoUrl));
                }
                else if (notification.RelatedUserPhotoUrl.StartsWith("/"))
                {
                    // Only values starting with "/" are joined to the base URL; any other
                    // non-empty value falls through to the type-based icon.
                    return ImageSource.FromUri(new Uri(_apiService.GetStaticFileBaseUrl() + notification.RelatedUserPhotoUrl));
                }
            }
            
            // Default icon based on notification type
            string iconName = notification.Type switch
            {
                "rating" => "star",
                "friend_request_received" => "people",
                "friend_request_accepted" => "people",
                "friend_request_rejected" => "people",
                "admin" => "settings",
                _ => "avatar_male"
            };
            
            // Types that are not listed, including a null Type, get the avatar_male icon.
            return ImageSource.FromFile(iconName);
        }
        catch (Exception)
        {
            // This is reached, for example, when new Uri throws on a malformed address.
            return ImageSource.FromFile("avatar_male"); // Fallback to a default image
        }
    }
}
