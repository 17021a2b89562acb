/*
 * Shows the splash screen for two seconds, then picks the app's first real page from the stored
 * sign-in state. A token read from SecureStorage is handed to ApiService and checked by fetching
 * the current user's profile. A valid profile leads to the main tabbed app or the disclaimer,
 * depending on whether the user has agreed to it. Every missing token, failed request or
 * resolution error ends on the login page. Each target page is resolved from the MAUI service
 * provider and installed as Application.Current.MainPage, which replaces this splash page as the
 * app's root.
 */
using Cyrirel.Services;

namespace Cyrirel.Views
{
    public partial class SplashPage : ContentPage
    {
        /// <summary>
        /// Injected so the token can be attached before the profile request; the same instance is
        /// used for that request.
        /// </summary>
        private readonly ApiService _apiService;

        public SplashPage(ApiService apiService)
        {
            InitializeComponent();
            _apiService = apiService;
        }

        /// <summary>
        /// This is async void, so an exception escaping it would not reach any caller; the outer
        /// try/catch is what keeps a startup failure from going unobserved.
        /// </summary>
        protected override async void OnAppearing()
        {
            base.OnAppearing();
            
            // The delay runs before any storage or network work, so the total splash time is two
            // seconds plus the token read and the profile request.
            try
            {
                // Show splash for at least 2 seconds
                await Task.Delay(2000);
                
                // Check authentication
                string token = null;
                try
                {
                    // GetAsync yields null when no value is stored under the key, which falls
                    // through to the login navigation at the end.
                    token = await SecureStorage.GetAsync("auth_token");
                }
                catch (Exception ex)
                {
                    // SecureStorage may not be available on all platforms
                    System.Diagnostics.Debug.WriteLine($"SecureStorage access failed: {ex.Message}");
                    await NavigateToLogin();
                    return;
                }
                
                // A null or an empty string both skip validation and go straight to login.
                if (!string.IsNullOrEmpty(token))
                {
                    // The token is set before the profile call so that call is made with it.
                    _apiService.SetAuthToken(token);
                    
                    // Validate token by making a simple API call
                    try
                    {
                        // A null result counts as an invalid token and leads to login, the same as
                        // a thrown error.
                        var user = await _apiService.GetAsync<Cyrirel.Models.User>("profile/me");
                        
                        if (user != null)
                        {
                            // Check if user has agreed to disclaimer
                            if (user.HasAgreedToDisclaimer)
                            {
                                await NavigateToMainApp();
                            }
                            else
                            {
                                await NavigateToDisclaimer();
                            }
                            // Returning here keeps execution from reaching the no-token login
                            // navigation after the method's if block.
                            return;
                        }
                        else
                        {
                            // Token validation failed, go to login
                            await NavigateToLogin();
                            return;
                        }
                    }
                    catch (HttpRequestException httpEx)
                    {
                        // Request failed; the token is kept, so the next launch tries again
                        System.Diagnostics.Debug.WriteLine($"Token validation failed: {httpEx.Message}");
                        await NavigateToLogin();
                        return;
                    }
                    catch (TaskCanceledException tcEx)
                    {
                        // Network timeout
                        System.Diagnostics.Debug.WriteLine($"Network timeout during token validation: {tcEx.Message}");
                        // HttpClient reports a timeout as TaskCanceledException; the token is
                        // kept as for any other failed request.
                        await NavigateToLogin();
                        return;
                    }
                    catch (Exception ex)
                    {
                        // C# requires this general catch to come after the HttpRequestException
                        // and TaskCanceledException handlers; placed earlier, it would make them
                        // unreachable and fail to compile.
                        System.Diagnostics.Debug.WriteLine($"Error validating token: {ex.Message}");
                        // On other errors, go to login
                        await NavigateToLogin();
                        return;
                    }
                }
                
                // No token, go to login
                await NavigateToLogin();
            }
            catch (Exception ex)
            {
                // Catch any unhandled exceptions and navigate to login
                System.Diagnostics.Debug.WriteLine($"Unhandled exception in SplashPage.OnAppearing: {ex.Message}");
                try
                {
                    // The alert is awaited, so the user dismisses it before login replaces the
                    // page; it is guarded in case the page can no longer show dialogs.
                    await DisplayAlert("Error", "The app encountered an error during startup. Please try again.", "OK");
                }
                catch
                {
                    // If DisplayAlert fails, just continue to login
                }
                try
                {
                    await NavigateToLogin();
                }
                catch
                {
                    // If navigation fails, we're in trouble but can't do much else
                }
            }
        }

        private async Task NavigateToLogin()
        {
            try
            {
                // Replacing MainPage touches the UI, so the work is marshalled to the main thread;
                // if the caller is already on it, the delegate runs directly.
                await MainThread.InvokeOnMainThreadAsync(() =>
                {
                    try
                    {
                        // Use dependency injection for consistency
                        var loginPage = Application.Current?.Handler?.MauiContext?.Services?
                            .GetRequiredService<Views.LoginPage>();
                        
                        // The ?. chain gives null when the application, its handler, MAUI context
                        // or service collection is not available yet. An unregistered LoginPage
                        // makes GetRequiredService throw instead, which is handled by the catch
                        // below.
                        if (loginPage != null)
                        {
                            // Wrapping in a NavigationPage gives login a navigation stack for
                            // pushing further pages; the splash page is no longer the root.
                            Application.Current.MainPage = new NavigationPage(loginPage);
                        }
                        else
                        {
                            // Fallback if DI fails
                            System.Diagnostics.Debug.WriteLine("Failed to resolve LoginPage from DI, using fallback");
                            DisplayAlert("Error", "Failed to load login page. Please restart the app.", "OK");
                        }
                    }
                    catch (Exception ex)
                    {
                        System.Diagnostics.Debug.WriteLine($"Error navigating to login: {ex.Message}");
                        DisplayAlert("Error", "Failed to load login page. Please restart the app.", "OK");
                    }
                });
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Exception in NavigateToLogin: {ex.Message}");
                // Reached only if InvokeOnMainThreadAsync itself throws, since the delegate
                // catches its own errors.
                await DisplayAlert("Error", "Failed to navigate to login. Please restart the app.", "OK");
            }
        }

        private async Task NavigateToDisclaimer()
        {
            try
            {
                await MainThread.InvokeOnMainThreadAsync(() =>
                {
                    try
                    {
                        // Resolved the same way as LoginPage: null means part of the service chain
                        // is missing, and an unregistered type throws.
                        var disclaimerPage = Application.Current?.Handler?.MauiContext?.Services?
                            .GetRequiredService<DisclaimerPage>();
                        
                        if (disclaimerPage != null)
                        {
                            Application.Current.MainPage = new NavigationPage(disclaimerPage);
                        }
                        else
                        {
                            // Fallback
                            System.Diagnostics.Debug.WriteLine("Failed to resolve DisclaimerPage from DI, falling back to login");
                            // A disclaimer that cannot be shown falls back to login rather than
                            // leaving the user on the splash page.
                            NavigateToLogin();
                        }
                    }
                    catch (Exception ex)
                    {
                        System.Diagnostics.Debug.WriteLine($"Error navigating to disclaimer: {ex.Message}");
                        NavigateToLogin();
                    }
                });
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Exception in NavigateToDisclaimer: {ex.Message}");
                // Covers failures of the main-thread dispatch itself, with the same login
                // fallback.
                await NavigateToLogin();
            }
        }

        private async Task NavigateToMainApp()
        {
            try
            {
                // The async-lambda overload returns a task that finishes only when the lambda
                // does, so awaiting it also waits for any inner login fallback.
                await MainThread.InvokeOnMainThreadAsync(async () =>
                {
                    try
                    {
                        // The provider is checked separately here so a missing context leads to
                        // login instead of a null dereference.
                        var serviceProvider = Application.Current?.Handler?.MauiContext?.Services;
                        if (serviceProvider == null)
                        {
                            System.Diagnostics.Debug.WriteLine("Service provider is null in NavigateToMainApp");
                            await NavigateToLogin();
                            return;
                        }
                        
                        var mainPage = serviceProvider.GetRequiredService<MainTabbedPage>();
                        if (mainPage == null)
                        {
                            System.Diagnostics.Debug.WriteLine("MainTabbedPage is null in NavigateToMainApp");
                            await NavigateToLogin();
                            return;
                        }
                        
                        // Set as MainPage directly for main app navigation
                        if (Application.Current != null)
                        {
                            // Unlike login and disclaimer, the tabbed page is installed as
                            // MainPage without a NavigationPage wrapper.
                            Application.Current.MainPage = mainPage;
                        }
                        else
                        {
                            System.Diagnostics.Debug.WriteLine("Application.Current is null");
                            await NavigateToLogin();
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure while resolving or installing the tabbed page still ends on
                        // login, the same as the null checks above.
                        System.Diagnostics.Debug.WriteLine($"Error navigating to main app: {ex.Message}");
                        // If main app fails to load, go to login
                        await NavigateToLogin();
                    }
                });
            }
            catch (Exception ex)
            {
                // The outer handler catches a failure of the main-thread dispatch itself and sends
                // the user to login.
                System.Diagnostics.Debug.WriteLine($"Exception in NavigateToMainApp: {ex.Message}");
                await NavigateToLogin();
            }
        }
    }
}
