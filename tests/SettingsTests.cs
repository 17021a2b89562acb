/*
 * Walks the settings tab for one logged-in user through seeding, status, clearing and logout, in
 * that order, since each step's user counts depend on the previous one.
 */
using Xunit;

namespace Tests;

public class SettingsTests : AppTest
{
    [Fact]
    public async Task SeedCheckAndClearTestDataThenLogout()
    {
        await UserAsync("Stan Settings");
        LogInAlone("Stan Settings");
        Phone.Tab("Settings");
        See("(Seed Test Data)");
        NotSee("Settings\n(Notifications)\n0");

        Phone.Tap("Seed Test Data");
        Answer("tester.one@demo.example");
        See("(Seed Test Data)");
        Assert.Equal(10, Store.Users.Count(u => u.IsTestUser));
        // A second seed reports success, but the total stays 11: the one user plus the 10 test
        // users.
        Phone.Tap("Seed Test Data");
        Answer("Test data has been created!");
        Assert.Equal(11, Store.Users.Count);

        Phone.Tap("Check User Status");
        var status = Answer("Current User Status");
        Assert.Contains("Name: Stan Settings", status);
        Assert.Contains("Test users: 10", status);
        Assert.Contains("Next profile: Tester One", status);

        Phone.Tap("Clear Test Data");
        // Clearing waits for a "Yes" to its confirmation; then only the logged-in user remains.
        Answer("This will remove all test users. Are you sure?", "Yes");
        Answer("Test data has been cleared.");
        Assert.Single(Store.Users);

        Phone.Tap("Logout");
        Answer("Are you sure you want to logout?", "Yes");
        See("Forgot Password?");
        // Logout also removes the stored auth token.
        Assert.Null(await Phone.Storage.GetAsync("auth_token"));
    }
}
