/*
 * Drives the Rate tab. Sliders set four category values, submitting shows a comparison against the
 * rated user's averages, and Next Profile moves on until an end alert. Other tests cover photo
 * paging, the follow and friend-request buttons, reporting and the unread badges, with data seeded
 * through the API and the Store.
 */
using Microsoft.Maui.Controls;
using Xunit;

namespace Tests;

public class RateTests : AppTest
{
    [Fact]
    public async Task RatingShowsTheComparisonThenTheNextProfileUntilTheEnd()
    {
        var (_, bobToken) = await UserAsync("Bob Rated", gender: "Male");
        await UserAsync("Cid Next", gender: "Male");
        var (raterId, _) = await UserAsync("Rae Rater");
        await RateAsync(bobToken, raterId, 1, 1, 1, 1);
        var (_, otherToken) = await UserAsync("Oli Other");
        // Store.Users[0] is Bob, the first user registered, so Oli's 6s give him averages to
        // compare with.
        await RateAsync(otherToken, Store.Users[0].Id, 6, 6, 6, 6);

        LogIn("Rae Rater");
        See("Bob Rated");
        See("30 years old, Male");
        See("Bio of Bob Rated");
        Phone.Slide(1, 9);
        See("💇 Hair\n9\n🤩");
        // A slider set to 3.4 shows 3, so values are rounded to whole numbers.
        Phone.Slide(2, 3.4);
        See("😍 Looks\n3\n😔");
        Phone.Tap("Submit Rating");
        See("Rating Comparison");
        // Bob's Hair average takes Oli's 6 and Rae's 9, giving 7.5.
        See("You: 9   Average: 7.5");
        // The overall average over both ratings is (24 + 22) / 8 = 5.75, Rae's own is 22 / 4 =
        // 5.5, and the difference of -0.25 shows as -0.2.
        See("Overall Average\n5.8\nYour Average\n5.5\nDifference\n-0.2");
        // Untouched sliders submit 5.
        Assert.Equal(new[] { 9, 3, 5, 5 }, Store.Ratings.Last().Values.OrderBy(v => v.Key).Select(v => v.Value));

        Phone.Tap("Next Profile");
        See("Cid Next");
        Phone.Tap("Submit Rating");
        See("Rating Comparison");
        Phone.Tap("Next Profile");
        See("Oli Other");
        Phone.Tap("Submit Rating");
        See("Rating Comparison");
        Phone.Tap("Next Profile");
        Answer("Looks like you've rated everyone available right now.", "Got it!");
        See("That's all folks! 🎬");

        // A user registered after the end only appears once Refresh reloads the list.
        await UserAsync("Zed Late");
        Phone.Tap("Refresh");
        See("Zed Late");
    }

    [Fact]
    public async Task PhotosCanBePagedAndZoomed()
    {
        var (_, token) = await UserAsync("Pia Photos");
        foreach (var data in new[] { "AAAA", "BBBB", "CCCC" })
        {
            await AsAsync(token, HttpMethod.Post, "profile/me/photos", new { PhotoBase64 = $"data:image/png;base64,{data}", IsPrimary = false });
        }

        // With no primary photo set, the check below expects one of the uploaded photos rather
        // than the default female avatar.
        Store.Users[0].Photos.ForEach(p => p.IsPrimary = false);
        await UserAsync("Vic Viewer");
        LogIn("Vic Viewer");
        See("Pia Photos");
        Assert.False(SpinWait.SpinUntil(() => Phone.Read(p => p.FindByName<Image>("ProfileImage").Source) is FileImageSource { File: "avatar_female.svg" }, 2000));
        // The first photo shows only the forward arrow, a middle one shows both, and the last
        // shows only back.
        See("(›)");
        NotSee("(‹)");
        Phone.Tap("›");
        See("(‹)\n(›)");
        Phone.Tap("›");
        Gone("(›)");
        Phone.Tap("‹");
        See("(‹)\n(›)");

        // Tapping the image opens a zoomed view, which ✕ closes.
        Phone.Tap("ProfileImage");
        See("(✕)");
        Phone.Tap("✕");
        See("Pia Photos");
    }

    [Fact]
    public async Task FollowSendsAndCancelsARequestAndAcceptsAReceivedOne()
    {
        var (fayId, _) = await UserAsync("Fay Follow");
        var (_, gusToken) = await UserAsync("Gus Greeter");
        var (meId, _) = await UserAsync("Me Follower");
        await AsAsync(gusToken, HttpMethod.Post, "friendrequest", new { receiverId = meId });

        LogIn("Me Follower");
        See("Fay Follow");
        Phone.Tap("Follow");
        See("(Request Sent)");
        // Follow creates a pending request to Fay, and tapping Request Sent deletes it.
        Assert.Contains(Store.FriendRequests, r => r.SenderId == meId && r.ReceiverId == fayId && r.Status == "Pending");
        Phone.Tap("Request Sent");
        See("(Follow)");
        Assert.DoesNotContain(Store.FriendRequests, r => r.ReceiverId == fayId);

        Phone.Tap("Submit Rating");
        See("Rating Comparison");
        Phone.Tap("Next Profile");
        See("Gus Greeter");
        // Gus sent a request, so his card offers Accept, which makes them friends and records a
        // friend_request_accepted notification.
        See("(Accept Request)");
        Phone.Tap("Accept Request");
        See("(Friends)");
        Assert.True(Store.AreFriends(meId, Store.Users[1].Id));
        Assert.Contains(Store.Notifications, n => n.Type == "friend_request_accepted");
    }

    [Fact]
    public async Task ReportWithReasonIsStoredAndTheNextProfileShown()
    {
        var (badId, _) = await UserAsync("Bad Actor");
        await UserAsync("Rex Reporter");
        LogIn("Rex Reporter");
        See("Bad Actor");
        Phone.Tap("Report");
        Answer("Are you sure you want to report Bad Actor?", "Report");
        Answer("Please provide a reason", "Spam account");
        Answer("Thank you for your report.");
        See("Bad Actor");
        var report = Assert.Single(Store.AbuseReports);
        // The reason typed into the prompt is stored with the report, whose status starts as
        // Pending.
        Assert.Equal((badId, "Spam account", "Pending"), (report.ReportedUserId, report.Reason, report.Status));
    }

    [Fact]
    public async Task UnreadBadgeShowsAndTheBellOpensSettings()
    {
        var (_, senderToken) = await UserAsync("Sue Sender");
        var (meId, _) = await UserAsync("Bea Badge");
        await AsAsync(senderToken, HttpMethod.Post, "friendrequest", new { receiverId = meId });
        LogIn("Bea Badge");
        See("Rate User\n1\n");
        // The bell image switches to the Settings tab.
        Phone.Tap("bell.svg");
        See("Rate | Profile | My Rating | Friends | [Settings]");
    }

    [Fact]
    public async Task FacesFollowTheSliderAndAHigherRatingShowsAPlusDifference()
    {
        var (_, token) = await UserAsync("Fay Faces");
        await UserAsync("Ray Rater");
        await RateAsync(token, Store.Users[1].Id, 1, 1, 1, 1);
        LogIn("Ray Rater");
        See("Fay Faces");
        Phone.Slide(1, 1);
        Phone.Slide(2, 4);
        Phone.Slide(3, 6.4);
        Phone.Slide(4, 7.6);
        // The faces follow the value: 1 shows 😢, 4 😔, 6 😊 and 8 😄, with 6.4 and 7.6 rounding to 6
        // and 8.
        See("💇 Hair\n1\n😢");
        See("😍 Looks\n4\n😔");
        See("👔 Clothing\n6\n😊");
        See("🚶 Posture\n8\n😄");

        var (_, otherToken) = await UserAsync("Low Lee");
        await RateAsync(otherToken, Store.Users[0].Id, 1, 1, 1, 1);
        Phone.Slide(1, 5);
        Phone.Slide(2, 5);
        Phone.Slide(3, 5);
        Phone.Slide(4, 5);
        Phone.Tap("Submit Rating");
        // Fay now has Low's 1s and Ray's 5s, so the overall average is (4 + 20) / 8 = 3.0, and
        // Ray's 5.0 is 2.0 above it.
        See("Overall Average\n3.0\nYour Average\n5.0\nDifference\n+2.0");
    }

    [Fact]
    public async Task UnreadCountsOverNinetyNineShowAsNinetyNinePlus()
    {
        var (meId, _) = await UserAsync("Busy Bee");
        await UserAsync("Some One");
        // 120 unread notifications exceed both badges: the Rate badge caps at 99+ and the Settings
        // button at 9+.
        for (var i = 0; i < 120; i++)
        {
            Store.Notify(meId, "admin", $"Note {i}", "Hello");
        }

        LogIn("Busy Bee");
        See("Rate User\n99+\n");
        Phone.Tab("Settings");
        See("(Notifications)\n9+\n");
    }
}
