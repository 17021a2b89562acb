/*
 * Checks the notifications list reached from Settings. Unread items are highlighted and counted on
 * the Settings button, and tapping one marks it read and shows its text. The tests also cover the
 * empty state and relative times. Notifications come either from API actions or straight from
 * Store.Notify.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Xunit;

namespace Tests;

public class NotificationsTests : AppTest
{
    [Fact]
    public async Task UnreadAreHighlightedAndTappingMarksReadAndShowsTheText()
    {
        var (meId, _) = await UserAsync("Nat Notified");
        var (_, annToken) = await UserAsync("Ann Asker");
        await AsAsync(annToken, HttpMethod.Post, "friendrequest", new { receiverId = meId });
        // Ann's friend request and her rating produce the two unread notifications, listed newest
        // first.
        await RateAsync(annToken, meId, 5, 5, 5, 5);
        LogIn("Nat Notified");
        Phone.Tab("Settings");
        See("(Notifications)\n2\n");
        Phone.Tap("Notifications");
        See("New rating\njust now\nSomeone just rated you! See how you compare.\nNew friend request\njust now\nAnn Asker sent you a friend request");
        Assert.Equal(2, UnreadFrames());

        Phone.Tap("New friend request");
        Answer("ALERT New friend request: Ann Asker sent you a friend request");
        // Tapping marks the notification read in the Store, and the highlighted count drops to
        // one.
        Assert.True(Store.Notifications.Single(n => n.Type == "friend_request_received").IsRead);
        Assert.Equal(1, UnreadFrames());

        Phone.Back();
        See("(Seed Test Data)");
        See("(Notifications)\n1\n");
    }

    [Fact]
    public async Task WithoutNotificationsTheEmptyStateShows()
    {
        await UserAsync("Ned Nothing");
        LogInAlone("Ned Nothing");
        Phone.Tab("Settings");
        Phone.Tap("Notifications");
        See("No notifications yet");
    }

    [Fact]
    public async Task TimesAreShownRelativeToNowUpToAWeek()
    {
        var (meId, _) = await UserAsync("Tim Times");
        var ages = new[] { TimeSpan.FromSeconds(20), TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(90), TimeSpan.FromDays(3.5), TimeSpan.FromDays(10) };
        foreach (var age in ages)
        {
            Store.Notify(meId, "admin", $"Aged {age.TotalMinutes}", "Hello");
            // Notify appends, so Last is the notification just made, and back-dating it sets the
            // age the page formats.
            Store.Notifications.Last().CreatedAt = DateTime.UtcNow - age;
        }

        LogInAlone("Tim Times");
        Phone.Tab("Settings");
        Phone.Tap("Notifications");
        See("just now\nHello\n");
        See("5m ago\nHello\n");
        See("1h ago\nHello\n");
        See("3d ago\nHello\n");
        // Ten days is beyond the relative range, so the page shows the local date instead.
        See((DateTime.UtcNow - ages[4]).ToLocalTime().ToString("MMM d") + "\nHello\n");
    }

    /// <summary>
    /// Unread rows are the frames painted in the highlight colour, so the count falls as items are
    /// read.
    /// </summary>
    private int UnreadFrames() => Phone.Read(page =>
        ((VerticalStackLayout)page.FindByName("NotificationsContainer")).Children.OfType<Frame>()
            .Count(f => f.BackgroundColor.Equals(Color.FromArgb("#F0E6FF"))));
}
