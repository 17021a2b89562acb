/*
 * Checks startup: every page type resolves from the app's service container, and the splash page
 * routes by the stored token and the user's disclaimer state.
 */
using Cyrirel.Views;
using Microsoft.Extensions.DependencyInjection;
using PhoneStandIn;
using Xunit;

namespace Tests;

public class StartTests : AppTest
{
    [Fact]
    public void ContainerResolvesEveryPage()
    {
        var services = Phone.Services;
        foreach (var page in new[] { typeof(SplashPage), typeof(LoginPage), typeof(RegisterPage), typeof(ForgotPasswordPage),
            typeof(DisclaimerPage), typeof(SelfRatingPage), typeof(RatingPage), typeof(ProfilePage), typeof(MyRatingPageFlexible),
            typeof(FriendsPage), typeof(SettingsPage), typeof(MainTabbedPage) })
        {
            // Each page is created through MainThreadLoop.Instance.Invoke, not on the test thread.
            Assert.IsAssignableFrom(page, MainThreadLoop.Instance.Invoke(() => services.GetRequiredService(page)));
        }
    }

    [Fact]
    public void WithoutTokenTheSplashLeadsToLogin()
    {
        See("Cyrirel");
        See("Forgot Password?");
    }

    [Fact]
    public async Task StoredTokenLeadsToMainTabsOrDisclaimerAndRefusedTokenToLogin()
    {
        var (agreedId, agreedToken) = await UserAsync("Agreed Ann");
        // An agreed user with a token and an id opens the main tabs with Rate selected.
        StartWith(("auth_token", agreedToken), ("user_id", agreedId.ToString()));
        See("[Rate] | Profile | My Rating | Friends | Settings");

        var (_, newToken) = await UserAsync("New Nina", agreed: false);
        StartWith(("auth_token", newToken));
        // A user who has not agreed reaches the disclaimer, even with only a token stored.
        See("Important Disclaimer");

        // A token the API refuses falls back to the login page.
        StartWith(("auth_token", "refused"));
        See("Forgot Password?");
    }
}
