/*
 * Tests the self-rating page, both after the disclaimer and from the profile. OpenSelfRatingAsync
 * creates a user who has not agreed, starts the app with that token and id, and ticks the
 * agreement box that enables "I Agree".
 */
using Xunit;

namespace Tests;

public class SelfRatingTests : AppTest
{
    private async Task OpenSelfRatingAsync(string name)
    {
        var (id, token) = await UserAsync(name, agreed: false);
        StartWith(("auth_token", token), ("user_id", id.ToString()));
        See("(I Agree) disabled");
        Phone.Check("AgreeCheckBox");
        Phone.Tap("I Agree");
        // Sliders start at 5.
        See("slider 4: 5");
    }

    [Fact]
    public async Task SavedSelfRatingLeadsToMainTabs()
    {
        await OpenSelfRatingAsync("Sam Self");
        Phone.Slide(1, 8);
        // 2.6 is shown as typed, but it is stored as 3; ordered by key, the saved values are 8, 5,
        // 5, 3.
        Phone.Slide(4, 2.6);
        See("slider 4: 2.6");
        Phone.Tap("Submit My Self-Rating");
        Answer("Your self-rating has been saved!");
        See("[Rate] | Profile");
        Assert.Equal(new[] { 8, 5, 5, 3 }, Store.SelfRatings.Single().Values.OrderBy(v => v.Key).Select(v => v.Value));
    }

    [Fact]
    public async Task SkipLeadsToMainTabsWithoutSelfRating()
    {
        await OpenSelfRatingAsync("Skip Sue");
        Phone.Tap("Skip for now");
        See("[Rate] | Profile");
        Assert.Empty(Store.SelfRatings);
    }

    [Fact]
    public async Task UpdateFromProfileStartsFromSavedValuesAndReturnsToProfile()
    {
        var (_, token) = await UserAsync("Una Update");
        // The saved 7, 6, 5, 4 become the sliders' starting values when updating.
        await SelfRateAsync(token, 7, 6, 5, 4);
        LogInAlone("Una Update");
        Phone.Tab("Profile");
        See("Last updated:");
        Phone.Tap("Update");
        See("Update My Self-Rating");
        See("slider 1: 7");
        See("slider 4: 4");
        Phone.Slide(2, 9);
        Phone.Tap("Update My Self-Rating");
        Answer("Your self-rating has been updated!");
        See("My Self-Rating");
        // The profile shows the second value, changed to 9, under "Looks".
        See("Looks\n9");
    }
}
