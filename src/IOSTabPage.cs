/*
 * Builds a five-tab screen by hand: a content area over a custom tab bar, where each button swaps
 * in the visual content of one of five pages that it resolves from the service provider. Switching
 * a tab resolves the page again and moves that page's Content and BindingContext into a shared
 * ScrollView. The page itself is never shown. A background task then returns to the main thread to
 * run the page's load method, and for the rating tab it also sets up its token, sliders and
 * handlers through reflection. The tab title string is the key that ties the buttons, the page
 * cache, both switch statements and the current-tab marker together. Notification polling runs
 * only while this page is on screen.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Cyrirel.Views;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace Cyrirel
{
    public class IOSTabPage : ContentPage
    {
        private readonly IServiceProvider _serviceProvider;
        private Grid _mainGrid;
        private ContentPage _currentPage;
        /// <summary>
        /// Page cache keyed by tab title. LoadPages fills it and every successful switch overwrites
        /// it. SwitchToTab reads it back only when resolving a page throws.
        /// </summary>
        private Dictionary<string, ContentPage> _pages = new();
        /// <summary>
        /// Buttons keyed by the same title strings. SwitchToTab iterates over them to highlight the
        /// active tab.
        /// </summary>
        private Dictionary<string, Button> _tabButtons = new();
        /// <summary>
        /// Hosts only the active tab's extracted Content view, never the page object itself. It is
        /// created in CreateUI, so SwitchToTab must not run before that.
        /// </summary>
        private ScrollView? _contentContainer;
        /// <summary>
        /// Starts empty so the constructor's first switch to "Rate" is not treated as a repeat. It
        /// is set only after content has actually been placed in the container.
        /// </summary>
        private string _currentTab = "";
        /// <summary>
        /// Its polling is started and stopped from OnAppearing and OnDisappearing.
        /// </summary>
        private readonly Cyrirel.Views.NotificationService _notificationService;

        public IOSTabPage(IServiceProvider serviceProvider, Cyrirel.Views.NotificationService notificationService)
        {
            try
            {
                // Order matters here: CreateUI must create the container and buttons before
                // LoadPages fills the cache, and the first SwitchToTab needs both.
                Console.WriteLine("[iOS Tab Console] === IOSTabPage CONSTRUCTOR START ===");
                _serviceProvider = serviceProvider;
                _notificationService = notificationService;

                Title = "Cyrirel";
                BackgroundColor = Color.FromHex("#F5F5F5");

                Console.WriteLine("[iOS Tab Console] Creating UI...");
                CreateUI();
                Console.WriteLine("[iOS Tab Console] Loading pages...");
                LoadPages();
                Console.WriteLine("[iOS Tab Console] Switching to initial tab: Rate");
                SwitchToTab("Rate");
                Console.WriteLine("[iOS Tab Console] === IOSTabPage CONSTRUCTOR END ===");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[iOS Tab Console] FATAL ERROR: {ex.Message}");
                // The failure is logged and then rethrown, so whoever resolves or constructs this
                // page sees the original exception.
                throw;
            }
        }

        private void CreateUI()
        {
            // Row 0 takes all remaining height for content and row 1 is a fixed 60-unit strip for
            // the tab bar.
            _mainGrid = new Grid
            {
                RowDefinitions = new RowDefinitionCollection
                {
                    new RowDefinition { Height = GridLength.Star },
                    new RowDefinition { Height = 60 }
                }
            };

            // Content container
            _contentContainer = new ScrollView
            {
                HorizontalOptions = LayoutOptions.Fill,
                VerticalOptions = LayoutOptions.Fill
            };
            _mainGrid.Add(_contentContainer, 0, 0);

            // Tab bar
            var tabBar = new Grid
            {
                BackgroundColor = Color.FromHex("#1E2A5E"),
                ColumnDefinitions = new ColumnDefinitionCollection
                {
                    new ColumnDefinition { Width = GridLength.Star },
                    new ColumnDefinition { Width = GridLength.Star },
                    new ColumnDefinition { Width = GridLength.Star },
                    new ColumnDefinition { Width = GridLength.Star },
                    new ColumnDefinition { Width = GridLength.Star }
                },
                Padding = new Thickness(0, 5)
            };

            // Create tab buttons
            CreateTabButton(tabBar, 0, "Rate", "⭐");
            CreateTabButton(tabBar, 1, "Profile", "👤");
            CreateTabButton(tabBar, 2, "My Rating", "📊");
            CreateTabButton(tabBar, 3, "Friends", "👥");
            CreateTabButton(tabBar, 4, "Settings", "⚙️");

            _mainGrid.Add(tabBar, 0, 1);
            Content = _mainGrid;
        }

        /// <summary>
        /// The title is both the button label and the key for _tabButtons, _pages and both switch
        /// statements in SwitchToTab, so every title must match those case strings exactly. For
        /// example, "My Rating" needs its space.
        /// </summary>
        private void CreateTabButton(Grid tabBar, int column, string title, string icon)
        {
            // The text puts the icon on one line and the title on the next, for example "⭐\nRate",
            // inside one of five equal-width columns.
            var button = new Button
            {
                Text = $"{icon}\n{title}",
                BackgroundColor = Colors.Transparent,
                TextColor = Colors.White,
                FontSize = 10,
                HeightRequest = 50,
                CornerRadius = 0,
                BorderWidth = 0
            };

            // The lambda captures this button's title, so a tap passes that exact key to
            // SwitchToTab.
            button.Clicked += (s, e) => SwitchToTab(title);

            // Registering the same title twice would replace the earlier button in the dictionary,
            // although both stay in the grid.
            _tabButtons[title] = button;
            tabBar.Add(button, column, 0);
        }

        /// <summary>
        /// Resolves each page once so the cache holds an instance per tab for SwitchToTab's
        /// fallback path.
        /// </summary>
        private void LoadPages()
        {
            try
            {
                // Keys here must match the CreateTabButton titles. If any resolve throws, the
                // empty catch keeps only the entries set before it.
                _pages["Rate"] = _serviceProvider.GetRequiredService<RatingPage>();
                _pages["Profile"] = _serviceProvider.GetRequiredService<ProfilePage>();
                _pages["My Rating"] = _serviceProvider.GetRequiredService<MyRatingPageFlexible>();
                _pages["Friends"] = _serviceProvider.GetRequiredService<FriendsPage>();
                _pages["Settings"] = _serviceProvider.GetRequiredService<SettingsPage>();
                
                // Force UI initialization
                foreach (var page in _pages)
                {
                    // The result is discarded on purpose; the read only makes each page's Content
                    // getter run.
                    var _ = page.Value.Content != null;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Highlights the chosen button, clears the container, and resolves the page for the tab.
        /// It then installs the page's Content and queues its data load. Names that match no case
        /// leave the container empty.
        /// </summary>
        private void SwitchToTab(string tabName)
        {
            try
            {
                Console.WriteLine($"[iOS Tab Console] SwitchToTab called with: {tabName}");
                
                // Tapping the active tab does nothing, so its page is not resolved or reloaded
                // again.
                if (_currentTab == tabName)
                {
                    Console.WriteLine($"[iOS Tab Console] Already on tab: {tabName}, skipping");
                    return;
                }
                
                Console.WriteLine($"[iOS Tab Console] === SWITCHING FROM {_currentTab} TO {tabName} ===");
                
                // Update tab button states
                foreach (var button in _tabButtons)
                {
                    // For tabName "Friends", that button turns yellow and bold and the other four
                    // turn white and normal. This happens before the content is known to load.
                    button.Value.TextColor = button.Key == tabName ? Colors.Yellow : Colors.White;
                    button.Value.FontAttributes = button.Key == tabName ? FontAttributes.Bold : FontAttributes.None;
                }
                
                // Release the current content from the container
                _contentContainer.Content = null;
                
                ContentPage? freshPage = null;
                
                try
                {
                    // Create a fresh instance of the page
                    Console.WriteLine($"[iOS Tab Console] Creating fresh instance of {tabName} page");
                    // Each case resolves from the container. Whether a new instance comes back
                    // depends on how that page type is registered.
                    switch (tabName)
                    {
                        case "Rate": 
                            Console.WriteLine("[iOS Tab Console] Getting RatingPage from DI");
                            freshPage = _serviceProvider.GetRequiredService<RatingPage>();
                            Console.WriteLine("[iOS Tab Console] RatingPage created");
                            break;
                        case "Profile": freshPage = _serviceProvider.GetRequiredService<ProfilePage>(); break;
                        case "My Rating": freshPage = _serviceProvider.GetRequiredService<MyRatingPageFlexible>(); break;
                        case "Friends": freshPage = _serviceProvider.GetRequiredService<FriendsPage>(); break;
                        case "Settings": freshPage = _serviceProvider.GetRequiredService<SettingsPage>(); break;
                    }
                    
                    // If the page or its Content is null, the container stays empty and
                    // _currentTab keeps the old name. Tapping the same tab again then runs the
                    // whole switch again instead of being skipped.
                    if (freshPage != null)
                    {
                        Console.WriteLine($"[iOS Tab Console] Fresh page created successfully for {tabName}");
                        // Cache the fresh instance
                        _currentPage = freshPage;
                        // Replaces the cached instance, so a later fallback uses the most recently
                        // resolved page for this tab.
                        _pages[tabName] = freshPage;
                        
                        Console.WriteLine($"[iOS Tab Console] Setting up page host for {tabName}");
                        var tabContent = freshPage.Content;
                        // Only the Content view is placed in the ScrollView, so the page's own
                        // lifecycle events are not driven by this host. That is why loading is
                        // started by hand below.
                        if (tabContent != null)
                        {
                            Console.WriteLine($"[iOS Tab Console] Content is not null, type: {tabContent.GetType().Name}");
                            // Transfer the BindingContext to the extracted content to ensure compiled bindings work
                            tabContent.BindingContext = freshPage.BindingContext;
                            _contentContainer.Content = tabContent;
                            // Set only here and in the fallback, after content is in place.
                            _currentTab = tabName;
                            Console.WriteLine($"[iOS Tab Console] Content added to container for {tabName}");
                            
                            // Start data loading immediately, don't wait for OnAppearing
                            Console.WriteLine($"[iOS Tab Console] Starting immediate data load for {tabName}");
                            // The task is not awaited, so the tab switch returns at once while
                            // loading runs later. The lambda captures freshPage and tabName for
                            // this specific switch.
                            Task.Run(async () => 
                            {
                                try
                                {
                                    Console.WriteLine($"[iOS Tab Console] Task.Run started for {tabName}");
                                    await Task.Delay(100); // Brief delay to ensure page is attached
                                    Console.WriteLine($"[iOS Tab Console] Delay complete for {tabName}");
                                    
                                    // All page loading and UI access run on the main thread. The
                                    // awaits inside keep that thread free between steps.
                                    await MainThread.InvokeOnMainThreadAsync(async () =>
                                    {
                                        Console.WriteLine($"[iOS Tab Console] On MainThread for {tabName}");
                                        try
                                        {
                                            // Force the data to load immediately
                                            Console.WriteLine($"[iOS Tab Console] About to call load method for: {tabName}");
                                            // Cases mirror the tab titles. "Settings" has no load
                                            // method and falls through to default.
                                            switch (tabName)
                                            {
                                                case "Rate":
                                                    Console.WriteLine("[iOS Tab Console] In Rate case");
                                                    if (freshPage is RatingPage ratingPage)
                                                    {
                                                        Console.WriteLine("[iOS Tab Console] About to initialize RatingPage");
                                                        
                                                        // Initialize auth token from SecureStorage for iOS
                                                        var authToken = await Microsoft.Maui.Storage.SecureStorage.GetAsync("auth_token");
                                                        // The token is read from SecureStorage under
                                                        // "auth_token" and pushed into the page's private
                                                        // _apiService field, but only when it is non-empty.
                                                        // Without a token the page keeps whatever token
                                                        // state its service already has.
                                                        if (!string.IsNullOrEmpty(authToken))
                                                        {
                                                            // Reflection lookups return null if the field is
                                                            // missing or not of type ApiService, and then this
                                                            // step is skipped without error.
                                                            var apiServiceField = ratingPage.GetType().GetField("_apiService", 
                                                                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                                                            if (apiServiceField != null)
                                                            {
                                                                var apiService = apiServiceField.GetValue(ratingPage) as Cyrirel.Services.ApiService;
                                                                apiService?.SetAuthToken(authToken);
                                                            }
                                                        }
                                                        
                                                        // First load categories to create sliders
                                                        var categoriesMethod = ratingPage.GetType().GetMethod("LoadCategories",
                                                            System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                                                        if (categoriesMethod != null)
                                                        {
                                                            Console.WriteLine("[iOS Tab Console] Calling LoadCategories to create sliders");
                                                            // The result is awaited only if the private method
                                                            // returns a Task. A void method has already run by
                                                            // the time Invoke returns.
                                                            var categoriesTask = categoriesMethod.Invoke(ratingPage, null) as Task;
                                                            if (categoriesTask != null)
                                                            {
                                                                await categoriesTask;
                                                                Console.WriteLine("[iOS Tab Console] LoadCategories completed");
                                                            }
                                                        }
                                                        
                                                        Console.WriteLine("[iOS Tab Console] About to call LoadNextProfile on RatingPage");
                                                        // This runs after LoadCategories, so the sliders
                                                        // exist before the first profile is loaded.
                                                        await ratingPage.LoadNextProfile();
                                                        Console.WriteLine("[iOS Tab Console] LoadNextProfile completed");
                                                        
                                                        // Re-wire the event handlers after page recreation
                                                        Console.WriteLine("[iOS Tab Console] Re-wiring event handlers for RatingPage");
                                                        // This comes last, so the controls it searches for
                                                        // are present in the hosted content by the time it
                                                        // runs.
                                                        RewireRatingPageEvents(ratingPage);
                                                    }
                                                    else
                                                    {
                                                        // This runs when the "Rate" key resolves to
                                                        // something other than a RatingPage, for example
                                                        // after a changed registration.
                                                        Console.WriteLine($"[iOS Tab Console] ERROR: Page is not RatingPage, it's {freshPage.GetType().Name}");
                                                    }
                                                    break;
                                                case "Profile":
                                                    if (freshPage is ProfilePage profilePage)
                                                    {
                                                        Console.WriteLine("[iOS Tab Console] Calling LoadUserProfile...");
                                                        await profilePage.LoadUserProfile();
                                                        Console.WriteLine("[iOS Tab Console] LoadUserProfile completed");
                                                    }
                                                    break;
                                                case "My Rating":
                                                    if (freshPage is MyRatingPageFlexible myRatingPage)
                                                    {
                                                        Console.WriteLine("[iOS Tab Console] Calling LoadData...");
                                                        await myRatingPage.LoadData();
                                                        Console.WriteLine("[iOS Tab Console] LoadData completed");
                                                    }
                                                    break;
                                                case "Friends":
                                                    if (freshPage is FriendsPage friendsPage)
                                                    {
                                                        Console.WriteLine("[iOS Tab Console] Calling LoadFriends...");
                                                        await friendsPage.LoadFriends();
                                                        Console.WriteLine("[iOS Tab Console] LoadFriends completed");
                                                    }
                                                    break;
                                                default:
                                                    Console.WriteLine($"[iOS Tab Console] No load method defined for tab: {tabName}");
                                                    break;
                                            }
                                            
                                            // Force a UI refresh after the data load
                                            _contentContainer?.Content?.InvalidateMeasure();
                                            Console.WriteLine("[iOS Tab Console] Forced UI refresh after data load");
                                        }
                                        catch (Exception ex)
                                        {
                                            // Load failures are only logged; the tab stays shown
                                            // with whatever data it has.
                                            Console.WriteLine($"[iOS Tab Console] Error during data load: {ex.Message}");
                                        }
                                    });
                                    Console.WriteLine($"[iOS Tab Console] Task.Run completed for {tabName}");
                                }
                                catch (Exception ex)
                                {
                                    Console.WriteLine($"[iOS Tab Console] Task.Run error: {ex.Message}");
                                }
                            }).ContinueWith(t =>
                            {
                                // This logs a fault from the outer task; exceptions inside the
                                // task are already caught and logged there.
                                if (t.IsFaulted)
                                {
                                    Console.WriteLine($"[iOS Tab Console] Task faulted: {t.Exception?.GetBaseException().Message}");
                                }
                            });
                        }
                    }
                }
                catch (Exception)
                {
                    // On iOS, fall back to cached page if fresh creation fails
                    if (_pages.ContainsKey(tabName))
                    {
                        // This fallback runs only when resolving or installing the page throws. It
                        // reuses the page cached by LoadPages or by an earlier switch, if one
                        // exists for this name.
                        _currentPage = _pages[tabName];
                        var tabContent = _currentPage.Content;
                        if (tabContent != null)
                        {
                            _contentContainer.Content = tabContent;
                            _currentTab = tabName;
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Fail gracefully
            }
        }

        /// <summary>
        /// Finds three named controls inside the hosted content and attaches handlers that call the
        /// page's private handler methods by name. This ties taps on the extracted view back to the
        /// RatingPage instance.
        /// </summary>
        private void RewireRatingPageEvents(RatingPage ratingPage)
        {
            try
            {
                Console.WriteLine("[iOS Tab Console] Starting event re-wiring for RatingPage");
                
                // The search starts from the container's current content, so it assumes the rating
                // tab is still the one shown.
                var content = _contentContainer.Content;
                if (content != null)
                {
                    // Re-wire ProfileImage tap
                    var profileImage = FindByName<Image>(content, "ProfileImage");
                    if (profileImage != null)
                    {
                        Console.WriteLine("[iOS Tab Console] Found ProfileImage, adding tap gesture");
                        // Clear existing gestures
                        profileImage.GestureRecognizers.Clear();
                        var tapGesture = new TapGestureRecognizer();
                        tapGesture.Tapped += (s, e) => {
                            // The handler method is looked up by reflection on every tap. If no
                            // method has that name, the null-conditional makes the tap do nothing.
                            var method = ratingPage.GetType().GetMethod("OnImageTapped", 
                                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                            method?.Invoke(ratingPage, new object?[] { s, e });
                        };
                        profileImage.GestureRecognizers.Add(tapGesture);
                        
                        // Store reference
                        var field = ratingPage.GetType().GetField("ProfileImage",
                            System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                        // A non-public instance field is tried first. Otherwise a public property
                        // named ProfileImage is set, if one exists.
                        if (field == null)
                        {
                            var prop = ratingPage.GetType().GetProperty("ProfileImage");
                            prop?.SetValue(ratingPage, profileImage);
                        }
                        else
                        {
                            field.SetValue(ratingPage, profileImage);
                        }
                    }
                    
                    // Re-wire ReportButton
                    var reportButton = FindByName<Button>(content, "ReportButton");
                    if (reportButton != null)
                    {
                        Console.WriteLine("[iOS Tab Console] Found ReportButton, wiring click event");
                        reportButton.Clicked -= null;
                        // The handler passes the sender and event args straight through to the
                        // page's private OnReportClicked.
                        reportButton.Clicked += (s, e) => {
                            var method = ratingPage.GetType().GetMethod("OnReportClicked",
                                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                            method?.Invoke(ratingPage, new object?[] { s, e });
                        };
                    }
                    
                    // Re-wire SubmitRatingButton
                    var submitButton = FindByName<Button>(content, "SubmitRatingButton");
                    if (submitButton != null)
                    {
                        Console.WriteLine("[iOS Tab Console] Found SubmitRatingButton, wiring click event");
                        submitButton.Clicked -= null;
                        // This follows the same pattern as the report button, targeting
                        // OnSubmitRatingClicked.
                        submitButton.Clicked += (s, e) => {
                            var method = ratingPage.GetType().GetMethod("OnSubmitRatingClicked",
                                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                            method?.Invoke(ratingPage, new object?[] { s, e });
                        };
                    }
                    
                    Console.WriteLine("[iOS Tab Console] Event re-wiring completed");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[iOS Tab Console] Error re-wiring events: {ex.Message}");
            }
        }

        /// <summary>
        /// Depth-first search that returns the first element of type T whose AutomationId or
        /// StyleId equals name. It returns null for a null parent or when nothing matches.
        /// </summary>
        private T? FindByName<T>(object? parent, string name) where T : class
        {
            if (parent == null)
                return null;
            
            // Check if this element matches
            var element = parent as T;
            if (element != null)
            {
                var namedElement = parent as Element;
                // The type test alone is not enough; a control only matches when one of these two
                // identifiers equals the name.
                if (namedElement != null && (namedElement.AutomationId == name || namedElement.StyleId == name))
                {
                    return element;
                }
            }
            
            // Check children
            if (parent is Layout layout)
            {
                // Children are searched in layout order, so if two elements match, the one earlier
                // in the tree wins.
                foreach (var child in layout.Children)
                {
                    var result = FindByName<T>(child, name);
                    if (result != null)
                        return result;
                }
            }
            
            // Check specific containers
            if (parent is ContentView contentView && contentView.Content != null)
            {
                // Single-content containers return directly from their one child, since there are
                // no siblings left to search.
                return FindByName<T>(contentView.Content, name);
            }
            
            if (parent is ScrollView scrollView && scrollView.Content != null)
            {
                return FindByName<T>(scrollView.Content, name);
            }
            
            if (parent is Microsoft.Maui.Controls.Frame frame && frame.Content != null)
            {
                return FindByName<T>(frame.Content, name);
            }
            
            if (parent is Microsoft.Maui.Controls.Border border && border.Content != null)
            {
                return FindByName<T>(border.Content, name);
            }
            
            return null;
        }
        
        /// <summary>
        /// Polling starts each time this tab host appears, not when individual tabs change.
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();
            
            // Start notification polling
            _notificationService?.StartPolling();
        }
        
        /// <summary>
        /// Polling stops whenever the host leaves the screen. The null-conditional skips both calls
        /// if no service was supplied.
        /// </summary>
        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            
            // Stop notification polling when page disappears
            _notificationService?.StopPolling();
        }
    }
}
