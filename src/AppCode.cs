using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;
using Cyrirel.Services;
using Cyrirel.Converters;
using Cyrirel.Views;

namespace Cyrirel
{
    /// <summary>
    /// Application root; the constructor gets SplashPage injected, so the splash is built through
    /// the container before any window exists.
    /// </summary>
    public class AppCode : Application
    {
        public AppCode(SplashPage splashPage)
        {
            // Initialize resources
            Resources = new ResourceDictionary();
            
            // Register converters
            Resources.Add("BoolToFollowTextConverter", new BoolToFollowTextConverter());
            // Keys must match the StaticResource names used in XAML; registering in code means
            // these exist before any page resolves them.
            Resources.Add("BoolToColorConverter", new BoolToColorConverter());
            
            // Create a NavigationPage with SplashPage as root
            MainPage = new NavigationPage(splashPage);
        }
        
        protected override Window CreateWindow(IActivationState activationState)
        {
            // Wraps whatever MainPage holds at window creation, the splash NavigationPage unless
            // it was replaced first.
            return new Window(MainPage);
        }

        /// <summary>
        /// The password-reset e-mail's link opens the app on the reset form with its token.
        /// </summary>
        protected override async void OnAppLinkRequestReceived(Uri uri)
        {
            base.OnAppLinkRequestReceived(uri);
            var token = System.Web.HttpUtility.ParseQueryString(uri.Query)["token"];
            if (uri.AbsolutePath.EndsWith("reset-password") && !string.IsNullOrEmpty(token))
            {
                var forgotPasswordPage = Handler.MauiContext.Services.GetRequiredService<ForgotPasswordPage>();
                forgotPasswordPage.SetResetToken(token);
                // Signed in, MainPage is the tabs; each tab is a NavigationPage that can push.
                var navigation = MainPage is TabbedPage tabs ? tabs.CurrentPage.Navigation : MainPage.Navigation;
                await navigation.PushAsync(forgotPasswordPage);
            }
        }
    }
}
