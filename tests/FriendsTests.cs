/*
 * Drives the Friends tab against relationships seeded through the API: a friend, a received
 * request, a sent request and strangers. The tests tap list, request and search buttons, then
 * check both the screen text and the in-process Store. SpinUntil covers calls the phone makes in
 * the background.
 */
using Xunit;

namespace Tests;

public class FriendsTests : AppTest
{
    [Fact]
    public async Task FriendsRequestsAndFindWorkThroughTheirButtons()
    {
        var (meId, meToken) = await UserAsync("Max Me");
        // The Instagram handle and phone number give the friend card its 📱 and 📞 buttons, and the
        // phone prints their taps as OPEN and DIAL lines.
        var (franId, franToken) = await UserAsync("Fran Friend", instagram: "fran.gram", phone: "+15550100");
        await AsAsync(meToken, HttpMethod.Post, "friendrequest", new { receiverId = franId });
        // Only one request exists at this point, so Single picks the one to Fran, and accepting it
        // makes Max and Fran friends.
        var franRequest = Store.FriendRequests.Single().Id;
        await AsAsync(franToken, HttpMethod.Put, $"friendrequest/{franRequest}", new { status = true });
        var (_, rickToken) = await UserAsync("Rick Received");
        await AsAsync(rickToken, HttpMethod.Post, "friendrequest", new { receiverId = meId });
        var (saraId, _) = await UserAsync("Sara Sent");
        await AsAsync(meToken, HttpMethod.Post, "friendrequest", new { receiverId = saraId });
        var (noraId, _) = await UserAsync("Nora Nobody");

        LogIn("Max Me");
        Phone.Tab("Friends");
        See("Fran Friend\n30 years old, Female\n📱\n📞\n(Remove Friend)");
        Phone.Tap("📱");
        Phone.Tap("📞");
        // Dialing happens off the test thread, so the printed line is polled for rather than read
        // once.
        Assert.True(SpinUntil(() => PhonePrinted.Contains("DIAL +15550100")));
        Assert.Contains("OPEN https://instagram.com/fran.gram", PhonePrinted);

        Phone.Tap("Requests");
        See("Rick Received\n30 years old, Female\n(Accept)\nSara Sent\n30 years old, Female\n(Cancel Request)");
        Phone.Tap("Accept");
        See("Sara Sent");
        // Accepting moves Rick out of Requests, while Sara's sent request stays until it is
        // cancelled below.
        Gone("Rick Received");
        Phone.Tap("Cancel Request");
        See("No pending requests");
        Assert.DoesNotContain(Store.FriendRequests, r => r.ReceiverId == saraId);

        Phone.Tap("Find Friends");
        See("Search for friends");
        // "No" has two characters, one short of the three the search asks for.
        Phone.Type("SearchBar", "No");
        See("Enter 1 more character to search");
        Phone.Type("SearchBar", "nor");
        See("Found 1 user");
        See("Nora Nobody\n30 years old, Female\n(Send Request)");
        Phone.Tap("Send Request");
        Assert.True(SpinUntil(() => Store.FriendRequests.Any(r => r.SenderId == meId && r.ReceiverId == noraId)));
        // After sending, the page is back at its search prompt, so the query is typed again to see
        // the changed button.
        See("Search for friends");
        Phone.Type("SearchBar", "nora");
        See("Nora Nobody\n30 years old, Female\n(Request Sent)");
        Phone.Tap("Nora Nobody");
        Answer("Age: 30\nGender: Female\nBio: Bio of Nora Nobody", "Close");

        Phone.Tap("Friends");
        See("Rick Received");
        Phone.Tap("Remove Friend");
        Gone("Fran Friend");
        See("Rick Received\n30 years old, Female\n(Remove Friend)");
        Assert.False(Store.AreFriends(meId, franId));

        Phone.Tap("Rick Received");
        See("Location");
        Phone.Back();
        See("Find Friends");
        // Clearing the requests also removes the friendships the list shows, so pull-to-refresh
        // must fall back to the empty state.
        Store.FriendRequests.Clear();
        Phone.Tap("FriendsRefreshView");
        See("No friends yet");
    }

    /// <summary>
    /// Each Sam user holds a different relationship to the searcher, so the four buttons cover
    /// friend, sent, received and none.
    /// </summary>
    [Fact]
    public async Task SearchHintsCountCharactersAndButtonsFollowAndActOnTheRelationship()
    {
        var (meId, meToken) = await UserAsync("Sol Searcher");
        var (friendId, friendToken) = await UserAsync("Sam Friend");
        await AsAsync(meToken, HttpMethod.Post, "friendrequest", new { receiverId = friendId });
        await AsAsync(friendToken, HttpMethod.Put, $"friendrequest/{Store.FriendRequests.Single().Id}", new { status = true });
        var (sentId, _) = await UserAsync("Sam Sent");
        await AsAsync(meToken, HttpMethod.Post, "friendrequest", new { receiverId = sentId });
        var (askerId, askerToken) = await UserAsync("Sam Asker");
        await AsAsync(askerToken, HttpMethod.Post, "friendrequest", new { receiverId = meId });
        await UserAsync("Sam Stranger");

        LogIn("Sol Searcher");
        Phone.Tab("Friends");
        See("(Remove Friend)");
        Phone.Tap("Find Friends");
        See("Search for friends");
        See("Enter at least 3 characters to search");
        Phone.Type("SearchBar", "s");
        // With one character typed, two are still missing: the hint counts down from three.
        See("Enter 2 more characters to search");
        Phone.Type("SearchBar", "sa");
        See("Enter 1 more character to search");
        Phone.Type("SearchBar", "zzz");
        See("No users found with that name");
        Phone.Type("SearchBar", "sam");
        // "Sol Searcher" doesn't contain "sam", so only the four Sam users match.
        See("Found 4 users");
        See("Sam Friend\n30 years old, Female\n(Already Friends)");
        See("Sam Sent\n30 years old, Female\n(Request Sent)");
        See("Sam Asker\n30 years old, Female\n(Respond to Request)");
        See("Sam Stranger\n30 years old, Female\n(Send Request)");
        Phone.Type("SearchBar", "");
        See("Enter at least 3 characters to search");

        Phone.Type("SearchBar", "sam");
        See("(Already Friends)");
        Phone.Tap("Already Friends");
        Answer("You are already friends!");
        Phone.Tap("Respond to Request");
        // Responding accepts Sam Asker's request, so on the next search that card shows Already
        // Friends.
        Assert.True(SpinUntil(() => Store.AreFriends(meId, askerId)));
        See("Search for friends");
        Phone.Type("SearchBar", "sam");
        See("Sam Asker\n30 years old, Female\n(Already Friends)");
        Phone.Tap("Request Sent");
        Assert.True(SpinUntil(() => !Store.FriendRequests.Any(r => r.ReceiverId == sentId)));
        // The two accepted requests remain, Sam Friend's and Sam Asker's, because cancelling
        // removed the one to Sam Sent.
        Assert.Equal(2, Store.FriendRequests.Count);
        See("Search for friends");

        // Dropping every token makes the phone's next search call fail, which must show the error
        // and clear the loading text.
        Store.Tokens.Clear();
        Phone.Type("SearchBar", "stranger");
        See("Search failed. Please try again.");
        NotSee("Searching users...");
    }

    /// <summary>
    /// Polls for up to ten seconds and returns false on timeout, so the assertions fail instead of
    /// hanging.
    /// </summary>
    private static bool SpinUntil(Func<bool> condition) => SpinWait.SpinUntil(condition, TimeSpan.FromSeconds(10));
}
