using PhoneStandIn;
using Cyrirel.Views;
using Microsoft.Extensions.DependencyInjection;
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
            Assert.IsAssignableFrom(page, MainThreadLoop.Instance.Invoke(() => services.GetRequiredService(page)));
        }
    }

    [Fact]
    public void WithoutTokenTheSplashLeadsToLogin()
    {
        See("Cyrirel");
        See("Forgot Password?");
    }
}
