/*
 * Builds the Shell, takes an optional logger from the given service provider, registers named page
 * routes, and logs each setup step and every navigation.
 */
using Microsoft.Maui.Controls;
using Cyrirel.Views;
using Cyrirel.Services;
using Microsoft.Extensions.DependencyInjection;

namespace Cyrirel
{
    public partial class AppShell : Shell
    {
        private readonly IServiceProvider? _serviceProvider;
        private readonly IClientLoggerService? _logger;

        public AppShell(IServiceProvider? serviceProvider = null)
        {
            try
            {
                _serviceProvider = serviceProvider;
                // With no provider, _logger stays null and every log call below is skipped through
                // ?., so the shell still builds without logging.
                _logger = _serviceProvider?.GetService<IClientLoggerService>();
                
                _logger?.LogInfo("AppShell constructor started", "AppShell");
                
                InitializeComponent();
                
                _logger?.LogInfo("AppShell InitializeComponent completed", "AppShell");
                
                RegisterRoutes();
                
                _logger?.LogInfo("AppShell initialization complete", "AppShell");
            }
            catch (Exception ex)
            {
                // A failure in InitializeComponent or RegisterRoutes is only logged and not
                // rethrown, so the constructor can return a partly built shell.
                _logger?.LogError("AppShell initialization failed: " + ex.Message, ex, "AppShell");
            }
        }
        
        private void RegisterRoutes()
        {
            try
            {
                // Register routes for navigation
                Routing.RegisterRoute("ProfileViewPage", typeof(ProfileViewPage));
                // The route name NotificationsPage maps to the NotificationsPageSimple type, so
                // navigating by that name creates the simple page.
                Routing.RegisterRoute("NotificationsPage", typeof(NotificationsPageSimple));
                Routing.RegisterRoute("SelfRatingPage", typeof(SelfRatingPage));
                
                _logger?.LogInfo("Routes registered successfully", "AppShell");
            }
            catch (Exception ex)
            {
                _logger?.LogError("Failed to register routes: " + ex.Message, ex, "AppShell");
            }
        }
        
        protected override void OnNavigating(ShellNavigatingEventArgs args)
        {
            base.OnNavigating(args);
            // A missing current or target location is logged as Unknown.
            _logger?.LogNavigation(args.Current?.Location.ToString() ?? "Unknown", args.Target?.Location.ToString() ?? "Unknown");
        }
    }
}
