/*
 * Opens a friend's profile from the Friends tab and checks its details, rating summary, links and
 * removal. The friendship and one rating are made through the API first: 8, 6, 7 and 9 average to
 * 7.5, with Hair at 8.0.
 */
using Xunit;

namespace Tests;

public class ProfileViewTests : AppTest
{
    [Fact]
    public async Task FriendsProfileShowsDetailsRatingsAndSocialLinksAndCanBeRemoved()
    {
        var (meId, meToken) = await UserAsync("Vera Viewer");
        var (franId, franToken) = await UserAsync("Fran Friend", instagram: "fran.gram", phone: "+15550100");
        await AsAsync(meToken, HttpMethod.Post, "friendrequest", new { receiverId = franId });
        await AsAsync(franToken, HttpMethod.Put, $"friendrequest/{Store.FriendRequests.Single().Id}", new { status = true });
        await RateAsync(meToken, franId, 8, 6, 7, 9);

        LogIn("Vera Viewer");
        Phone.Tab("Friends");
        See("Fran Friend");
        Phone.Tap("Fran Friend");
        See("Fran Friend\n30 years old • Female");
        See("About\nBio of Fran Friend");
        See("📍\nAustin, Texas");
        See("Connect\n📱\n@fran.gram\n📞\n+15550100");
        See("Rating Summary\n7.5\nOVERALL\nBased on 1 ratings\n💇\nHair\n8.0");
        NotSee("Rate This Person");

        Phone.Tap("@fran.gram");
        Phone.Tap("+15550100");
        Assert.True(SpinWait.SpinUntil(() => PhonePrinted.Contains("DIAL +15550100"), 10_000));
        Assert.Contains("OPEN https://instagram.com/fran.gram", PhonePrinted);

        Phone.Tap("Remove Friend");
        Answer("Are you sure you want to remove Fran Friend as a friend?", "Yes");
        Answer("Friend removed");
        See("Find Friends");
        // Removing the friend ends the friendship in the Store as well as going back to the
        // Friends page.
        Assert.False(Store.AreFriends(meId, franId));
    }
}
