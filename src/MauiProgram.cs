using Cyrirel.Services;
using Cyrirel.Views;

namespace Cyrirel;

public static class MauiProgram
{
    /// <summary>
    /// Called by the phone's platform. A host that stands in for the platform adds its own
    /// services through configurePlatform before the app is built; a phone passes none.
    /// </summary>
    public static MauiApp CreateMauiApp(Action<MauiAppBuilder>? configurePlatform = null)
    {
        var builder = MauiApp.CreateBuilder();
        builder.UseMauiApp<AppCode>();
        configurePlatform?.Invoke(builder);

        // One API client for the whole app, so a token set by one page serves all.
        builder.Services.AddSingleton<IConfigurationService, ConfigurationService>();
        builder.Services.AddSingleton<ApiService>();
        builder.Services.AddSingleton<IClientLoggerService, ClientLoggerService>();
        builder.Services.AddSingleton<NotificationService>();

        builder.Services.AddTransient<SplashPage>();
        builder.Services.AddTransient<LoginPage>();
        builder.Services.AddTransient<RegisterPage>();
        builder.Services.AddTransient<ForgotPasswordPage>();
        builder.Services.AddTransient<DisclaimerPage>();
        builder.Services.AddTransient<SelfRatingPage>();
        builder.Services.AddTransient<RatingPage>();
        builder.Services.AddTransient<ProfilePage>();
        builder.Services.AddTransient<MyRatingPageFlexible>();
        builder.Services.AddTransient<FriendsPage>();
        builder.Services.AddTransient<SettingsPage>();
        builder.Services.AddTransient<MainTabbedPage>();

        return builder.Build();
    }
}
