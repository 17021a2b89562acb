/*
 * Seeds a self-rating and ratings from fresh raters through the API, then checks the My Rating
 * page's overall score, breakdown, self comparison, accuracy and trends. Each value array is rated
 * by a new user, so the shown rating count equals the number of arrays passed.
 */
using Xunit;

namespace Tests;

public class MyRatingTests : AppTest
{
    private async Task<string> RatedUserAsync(string name, int[] self, params int[][] ratings)
    {
        var (id, token) = await UserAsync(name);
        if (self.Length > 0)
        {
            await SelfRateAsync(token, self);
        }

        // Numbering the raters gives each registration its own name and so its own email.
        var rater = 0;
        foreach (var values in ratings)
        {
            var (_, raterToken) = await UserAsync($"Rater {++rater} Of {name}");
            await RateAsync(raterToken, id, values);
        }

        return token;
    }

    [Fact]
    public async Task BreakdownComparisonAccuracyAndTrendsFollowTheRatings()
    {
        await RatedUserAsync("Mia Mine", new[] { 8, 8, 8, 8 }, new[] { 6, 7, 8, 9 }, new[] { 6, 5, 8, 7 });
        LogIn("Mia Mine");
        Phone.Tab("My Rating");
        // Category by category the two ratings average to 6, 6, 8 and 8, so the overall is 7.0.
        See("Based on 2 ratings");
        See("7.0\nOVERALL\n😊\nYou're doing great! Keep it up! 💪");

        Phone.Tap("📊 The Breakdown");
        See("💇 Hair\n🙂\n6.0\n😍 Looks\n🙂\n6.0\n👔 Clothing\n😍\n8.0\n🚶 Posture\n😍\n8.0");

        Phone.Tap("🔍 Self vs Others");
        See("💇 Hair\nYou: 8\nOthers: 6.0\n(+2.0)");
        See("👔 Clothing\nYou: 8\nOthers: 8.0\n🚶");
        See("🔍 You tend to rate yourself higher than others do.");

        Phone.Tap("🎯 Overall: You vs Reality");
        See("8.0\nYOU THINK");
        See("7.0\nTHEY SAY");
        // A self score of 8.0 against 7.0 is a gap of 1.0, shown as 90%.
        See("👍 90% Accurate\nPretty close! Minor perception gap.");

        Phone.Tap("📈 Your Rating Trends");
        See("30 days ago\nToday");
        Phone.Tap("7 Days");
        See("(7 Days)");
        Assert.Equal("7 Days", Phone.Read(page => ((Button)page.FindByName("Last7DaysButton")).Text));
    }

    [Fact]
    public async Task WithoutRatingsTheNoVibesFrameShows()
    {
        await RatedUserAsync("Nia None", new[] { 5, 5, 5, 5 });
        LogInAlone("Nia None");
        Phone.Tab("My Rating");
        See("🤷 No Vibes Yet!");
        NotSee("🔍 Self vs Others");
    }

    /// <summary>
    /// Starts a new phone already signed in as the named user, so one test can check several users
    /// in turn.
    /// </summary>
    private async Task ShowMyRatingAsync(string name, int[] self, params int[][] ratings)
    {
        var token = await RatedUserAsync(name, self, ratings);
        StartWith(("auth_token", token), ("user_id", Store.Users.First(u => u.Name == name).Id.ToString()));
        See("[Rate] | Profile");
        Phone.Tab("My Rating");
        See($"Based on {ratings.Length} ratings");
        Phone.Tap("🔍 Self vs Others");
        Phone.Tap("🎯 Overall: You vs Reality");
    }

    [Fact]
    public async Task AccuracyBandsAndInsightsFollowTheGapBetweenSelfAndOthers()
    {
        // The expected accuracy drops ten points per point of gap: 10 against 6.5 gives 65%, 2
        // against 6 gives 60%, and 8 against 7.5 gives 95%.
        await ShowMyRatingAsync("Even Eve", new[] { 5, 5, 5, 5 }, new[] { 5, 5, 5, 5 });
        See("5.0\nOVERALL\n😐\nYou're on the right track! 🛤️");
        See("🎯 100% Accurate!\nYour self-perception is spot on!");
        See("🎯 You have great self-awareness!");

        await ShowMyRatingAsync("High Hal", new[] { 10, 10, 10, 10 }, new[] { 6, 7, 6, 7 });
        See("🔍 65% Accurate\nYou rate yourself 3.5 points higher than others do. 😅 Maybe a reality check is needed?");

        await ShowMyRatingAsync("Low Lou", new[] { 2, 2, 2, 2 }, new[] { 6, 6, 6, 6 });
        See("✨ 60% Accurate\nOthers rate you 4.0 points higher than you rate yourself! 🌟 Be more confident!");
        See("✨ You're being too modest!");

        await ShowMyRatingAsync("Half Hana", new[] { 8, 8, 8, 8 }, new[] { 8, 8, 8, 8 }, new[] { 7, 7, 7, 7 });
        See("👍 95% Accurate");
        See("🔍 You tend to rate yourself higher than others do.");

        // Self scores of 9, 9, 3 and 3 sit above the others' 5 in two categories and below it in
        // two, which gives the mixed insight.
        await ShowMyRatingAsync("Mixed Max", new[] { 9, 9, 3, 3 }, new[] { 5, 5, 5, 5 });
        See("⚖️ You have mixed self-perception");
        NotSee("too modest");
    }
}
