/*
 * Each test lets a page load against a working server, then changes the server behind the app's
 * back so the next tap fails: it clears the stored notifications, stops the API, or marks the
 * friend request rejected. It then answers the dialog the app opens, and in two tests checks that
 * the page still shows what it showed before.
 */
using Xunit;

namespace Tests;

/// <summary>
/// The API client answers null for 401 and 404 and throws for other failures; the pages rely on it.
/// </summary>
public class ApiFailureTests : AppTest
{
    [Fact]
    public async Task AFailedMarkAsReadLeavesTheEntryUnreadAndSaysSo()
    {
        var (meId, _) = await UserAsync("Una Unread");
        Store.Notify(meId, "admin", "Gone soon", "Hello");
        LogInAlone("Una Unread");
        Phone.Tab("Settings");
        Phone.Tap("Notifications");
        See("Gone soon");
        // The entry stays on screen but no longer exists on the server, so the tap that marks it
        // read fails.
        Store.Notifications.Clear();
        Phone.Tap("Gone soon");
        Answer("Failed to open notification");
        See("Gone soon");
    }

    [Fact]
    public async Task AnUnreachableServerOffersARetryOnTheFriendsPage()
    {
        await UserAsync("Carl Connect");
        LogInAlone("Carl Connect");
        Phone.Tab("Friends");
        See("No friends yet");
        await Api.StopAsync();
        Phone.Tap("Requests");
        Answer("Unable to connect to the server. Would you like to try again?", "Cancel");
        See("(Requests)");
    }

    [Fact]
    public async Task ARefusedFriendAnswerIsReportedOnTheRatePage()
    {
        var (_, annToken) = await UserAsync("Ann Asks");
        var (meId, _) = await UserAsync("Moe Me");
        await AsAsync(annToken, HttpMethod.Post, "friendrequest", new { receiverId = meId });
        LogIn("Moe Me");
        See("(Accept Request)");
        // The Accept button is still shown, but the request is no longer pending on the server.
        Store.FriendRequests.Single().Status = "Rejected";
        Phone.Tap("Accept Request");
        Answer("Failed to update friend status");
    }
}
