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
    }
}
