namespace Cyrirel.Views;

/// <summary>
/// The main screen after login: the five tab pages in IOSTabPage's order, each in its own
/// NavigationPage so it can push further pages. Notification polling runs while it is shown.
/// </summary>
public class MainTabbedPage : TabbedPage
{
    private readonly NotificationService _notificationService;

    public MainTabbedPage(IServiceProvider serviceProvider, NotificationService notificationService)
    {
        _notificationService = notificationService;

        AddTab<RatingPage>(serviceProvider, "Rate");
        AddTab<ProfilePage>(serviceProvider, "Profile");
        AddTab<MyRatingPageFlexible>(serviceProvider, "My Rating");
        AddTab<FriendsPage>(serviceProvider, "Friends");
        AddTab<SettingsPage>(serviceProvider, "Settings");
    }

    private void AddTab<TPage>(IServiceProvider serviceProvider, string title) where TPage : Page
    {
        Children.Add(new NavigationPage(serviceProvider.GetRequiredService<TPage>()) { Title = title });
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        _notificationService.StartPolling();
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        _notificationService.StopPolling();
    }
}
