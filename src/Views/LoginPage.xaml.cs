/*
 * Code-behind for a login screen. It checks the email and password fields, posts them to the auth
 * login endpoint through ApiService, and stores the returned token and user id in SecureStorage.
 * It then hands the token to ApiService and replaces the app's root page with either a disclaimer
 * page or the main tabbed page. Pages are resolved from the MAUI service provider, with a manual
 * fallback for the tabbed page. Each step is logged, and the logger is flushed before some
 * navigations and error alerts.
 */
using Microsoft.Extensions.DependencyInjection;
using Cyrirel.Services;
using Cyrirel.Models;

namespace Cyrirel.Views
{
    public partial class LoginPage : ContentPage
    {
        private readonly ApiService _apiService;
        private readonly IClientLoggerService _logger;

        /// <summary>
        /// InitializeComponent must run first so the XAML elements used by the handlers below
        /// exist.
        /// </summary>
        public LoginPage(ApiService apiService, IClientLoggerService logger)
        {
            InitializeComponent();
            _apiService = apiService;
            _logger = logger;
            _logger.LogInfo("LoginPage initialized", "LoginPage");
        }

        private async void OnLoginClicked(object sender, EventArgs e)
        {
            // While a login is running, the button is disabled, so this return stops a repeated
            // tap from starting a second request.
            if (!LoginButton.IsEnabled)
                return;

            // Both fields need some non-whitespace text. The request still sends the raw text,
            // untrimmed.
            if (string.IsNullOrWhiteSpace(EmailEntry.Text) || string.IsNullOrWhiteSpace(PasswordEntry.Text))
            {
                await DisplayAlert("Error", "Please enter email and password", "OK");
                return;
            }

            // Show loading indicator and disable button
            LoginButton.IsEnabled = false;
            LoginButton.Text = "Logging in...";
            LoginLoadingIndicator.IsVisible = true;
            LoginLoadingIndicator.IsRunning = true;

            try
            {
                _logger.LogInfo($"Login attempt for: {EmailEntry.Text}", "LoginPage");
                var loginRequest = new LoginRequest
                {
                    Email = EmailEntry.Text,
                    Password = PasswordEntry.Text
                };

                _logger.LogDebug("Calling login API", "LoginPage");
                // A null response is treated as bad credentials by the else branch below.
                // Exceptions from the call fall to the outer catch, which shows a generic message.
                var response = await _apiService.PostAsync<LoginRequest, AuthResponse>("/auth/login", loginRequest);

                if (response != null)
                {
                    // The success path reads response.User and response.Token directly for the id,
                    // storage and disclaimer check.
                    _logger.LogInfo($"Login successful for user: {response.User.Id}", "LoginPage");
                    
                    // Store token in secure storage
                    await SecureStorage.SetAsync("auth_token", response.Token);
                    await SecureStorage.SetAsync("user_id", response.User.Id.ToString());
                    
                    // Only the token length is logged, and a null token logs 0.
                    _logger.LogInfo($"Token stored, length: {response.Token?.Length ?? 0}", "LoginPage");
                    
                    // Set the token in ApiService for current session
                    _apiService.SetAuthToken(response.Token);
                    _logger.LogDebug("Auth token set in API service", "LoginPage");
                    
                    // Verify the token was stored
                    var storedToken = await SecureStorage.GetAsync("auth_token");
                    // The stored value is read back and compared. A mismatch is only logged, and
                    // login carries on.
                    if (storedToken != response.Token)
                    {
                        _logger.LogError("Token mismatch after storage!", null, "LoginPage");
                    }
                    else
                    {
                        _logger.LogInfo("Token verified in SecureStorage", "LoginPage");
                    }

                    // Check if user has agreed to disclaimer
                    if (!response.User.HasAgreedToDisclaimer)
                    {
                        // Users who have not agreed see the disclaimer before the main app.
                        // Wrapping it in a new NavigationPage gives it its own stack, and
                        // replacing MainPage leaves the login page behind.
                        _logger.LogInfo("Navigating to disclaimer page", "LoginPage");
                        
                        // Create fresh NavigationPage with DisclaimerPage
                        var disclaimerPage = Application.Current?.Handler?.MauiContext?.Services.GetRequiredService<DisclaimerPage>() 
                            ?? throw new InvalidOperationException("Failed to resolve DisclaimerPage");
                        
                        Application.Current.MainPage = new NavigationPage(disclaimerPage);
                    }
                    else
                    {
                        _logger.LogInfo("Navigating to main app", "LoginPage");
                        
                        // Try to flush logs before navigation
                        try
                        {
                            _logger.LogInfo("About to navigate - flushing logs", "LoginPage");
                            // The task is discarded, so navigation does not wait for the upload.
                            // The surrounding catch only sees exceptions thrown before the task is
                            // returned.
                            _ = _logger.SendLogsImmediatelyAsync(); // Fire and forget
                        }
                        catch { } // Ignore if this fails
                        
                        try
                        {
                            _logger.LogInfo("Getting MainTabbedPage from DI", "LoginPage");
                            // This is nullable so the fallback path in the catch below can fill
                            // it.
                            MainTabbedPage? mainTabbedPage = null;
                            
                            try
                            {
                                _logger.LogInfo("About to call GetRequiredService", "LoginPage");
                                var services = Application.Current?.Handler?.MauiContext?.Services;
                                // This throw is caught by the catch just below. There the fallback
                                // reads the same null provider, logs missing dependencies, shows
                                // an alert and returns.
                                if (services == null)
                                {
                                    _logger.LogError("Services is null", null, "LoginPage");
                                    await _logger.SendLogsImmediatelyAsync();
                                    throw new InvalidOperationException("Services not available");
                                }
                                
                                _logger.LogInfo("Getting MainTabbedPage from services", "LoginPage");
                                mainTabbedPage = services.GetRequiredService<MainTabbedPage>();
                                _logger.LogInfo("MainTabbedPage created successfully", "LoginPage");
                            }
                            catch (Exception diEx)
                            {
                                _logger.LogError($"DI failed to create MainTabbedPage: {diEx.Message}", diEx, "LoginPage");
                                // When there is no inner exception, the message interpolates as
                                // empty.
                                _logger.LogError($"Inner exception: {diEx.InnerException?.Message}", diEx.InnerException, "LoginPage");
                                
                                // Send logs before trying the fallback
                                await _logger.SendLogsImmediatelyAsync();
                                
                                // Try creating manually without DI
                                try
                                {
                                    _logger.LogInfo("Attempting to create MainTabbedPage without DI", "LoginPage");
                                    var fallbackServices = Application.Current?.Handler?.MauiContext?.Services;
                                    // GetService returns null for an unregistered type instead of
                                    // throwing. A missing NotificationService therefore takes the
                                    // else branch rather than the manual-creation catch.
                                    var notificationService = fallbackServices?.GetService<NotificationService>();
                                    
                                    if (fallbackServices != null && notificationService != null)
                                    {
                                        // The constructor is called directly with the provider and
                                        // NotificationService, bypassing the container's own
                                        // resolution of the page.
                                        mainTabbedPage = new MainTabbedPage(fallbackServices, notificationService);
                                        _logger.LogInfo("MainTabbedPage created manually", "LoginPage");
                                    }
                                    else
                                    {
                                        _logger.LogError("Cannot create MainTabbedPage - missing dependencies", null, "LoginPage");
                                    }
                                }
                                catch (Exception manualEx)
                                {
                                    _logger.LogError($"Manual creation also failed: {manualEx.Message}", manualEx, "LoginPage");
                                }
                                
                                // If both the DI and manual attempts fail, the user sees the
                                // original DI error. The finally block below still restores the
                                // button.
                                if (mainTabbedPage == null)
                                {
                                    await DisplayAlert("Error", $"Failed to load main screen: {diEx.Message}", "OK");
                                    return;
                                }
                            }
                            
                            // The page is checked again after whichever path produced it, before
                            // it becomes the root.
                            if (mainTabbedPage == null)
                            {
                                _logger.LogError("MainTabbedPage is null", null, "LoginPage");
                                throw new InvalidOperationException("Failed to resolve MainTabbedPage");
                            }
                            
                            _logger.LogInfo("Setting Application.Current.MainPage", "LoginPage");
                            // Setting MainPage replaces the whole root, so the login page and its
                            // navigation stack are dropped.
                            Application.Current.MainPage = mainTabbedPage;
                            _logger.LogInfo("Navigation complete", "LoginPage");
                        }
                        catch (Exception navEx)
                        {
                            // Errors from resolving or setting the main page are reported with
                            // their own message here, instead of the outer generic login failure.
                            _logger.LogError($"Navigation failed: {navEx.Message}", navEx, "LoginPage");
                            
                            // Send logs before showing the error
                            await _logger.SendLogsImmediatelyAsync();
                            
                            // Show error to user
                            await DisplayAlert("Error", $"Navigation failed: {navEx.Message}", "OK");
                        }
                    }
                }
                else
                {
                    // Reached only when the API returned null rather than throwing.
                    await DisplayAlert("Error", "Invalid email or password", "OK");
                }
            }
            catch (Exception ex)
            {
                // Also catches failures from SecureStorage and from resolving the disclaimer page,
                // all shown with the same generic text.
                _logger.LogError($"Login failed: {ex.Message}", ex, "LoginPage");
                await DisplayAlert("Error", "Failed to login. Please try again.", "OK");
            }
            finally
            {
                // Always restore UI state
                LoginButton.IsEnabled = true;
                // This runs even after MainPage was replaced, in which case it updates a page that
                // is no longer shown.
                LoginButton.Text = "Login";
                LoginLoadingIndicator.IsVisible = false;
                LoginLoadingIndicator.IsRunning = false;
            }
        }

        /// <summary>
        /// The fallback constructor runs only when Application.Current, its Handler or MauiContext
        /// is null. GetRequiredService itself throws if the page is unregistered. PushAsync needs
        /// this page to be hosted in a NavigationPage.
        /// </summary>
        private async void OnForgotPasswordTapped(object sender, EventArgs e)
        {
            var forgotPasswordPage = Application.Current?.Handler?.MauiContext?.Services.GetRequiredService<ForgotPasswordPage>() 
                ?? new ForgotPasswordPage(_apiService);
            await Navigation.PushAsync(forgotPasswordPage);
        }

        /// <summary>
        /// Unlike the forgot-password handler, this has no manual fallback and throws when the
        /// provider chain yields null.
        /// </summary>
        private async void OnRegisterTapped(object sender, EventArgs e)
        {
            var registerPage = Application.Current?.Handler?.MauiContext?.Services.GetRequiredService<RegisterPage>() 
                ?? throw new InvalidOperationException("Failed to resolve RegisterPage");
            await Navigation.PushAsync(registerPage);
        }
    }
}
