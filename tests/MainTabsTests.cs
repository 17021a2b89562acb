/*
 * Visits each main tab in turn. It then checks that the Rate tab's unread badge updates from a
 * friend request sent while the app sits idle.
 */
using Xunit;

namespace Tests;

public class MainTabsTests : AppTest
{
    [Fact]
    public async Task TabsShowTheirPagesAndPollingUpdatesTheBadge()
    {
        var (meId, _) = await UserAsync("Tia Tabs");
        var (_, otherToken) = await UserAsync("Oscar Other");
        LogIn("Tia Tabs");
        See("[Rate] | Profile | My Rating | Friends | Settings");
        Phone.Tab("Profile");
        See("[NameEntry] Tia Tabs");
        Phone.Tab("My Rating");
        See("🌟 Your Vibe Check 🌟");
        Phone.Tab("Friends");
        See("(Find Friends)");
        Phone.Tab("Settings");
        See("(Logout)");
        Phone.Tab("Rate");
        See("Oscar Other");
        NotSee("Rate User\n1\n");

        // No page reloads here: only the 30-second poll brings the new count.
        await AsAsync(otherToken, HttpMethod.Post, "friendrequest", new { receiverId = meId });
        // Forty seconds leave room for one thirty-second poll plus the API round trip.
        See("Rate User\n1\n", 40);
    }
}
