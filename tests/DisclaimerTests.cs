/*
 * Checks the disclaimer gate for a user registered without agreeing: I Agree follows the checkbox,
 * and agreeing opens self-rating and sets the stored flag.
 */
using Xunit;

namespace Tests;

public class DisclaimerTests : AppTest
{
    [Fact]
    public async Task AgreeIsEnabledOnlyWhileTickedAndLeadsToSelfRating()
    {
        var (_, token) = await UserAsync("Dora Disclaimer", agreed: false);
        StartWith(("auth_token", token));
        See("(I Agree) disabled");
        Phone.Check("AgreeCheckBox");
        // A trailing newline with no "disabled" marker is how the screen shows the button enabled.
        See("(I Agree)\n");
        Phone.Check("AgreeCheckBox");
        See("(I Agree) disabled");
        Phone.Check("AgreeCheckBox");
        Phone.Tap("I Agree");
        See("How Do You Rate Yourself?");
        Assert.True(Store.Users.Single().HasAgreedToDisclaimer);
    }
}
