using Xunit;

namespace Tests;

public class RegisterTests : AppTest
{
    /// <summary>
    /// The login page is recognised by its "Forgot Password?" link, and the wait for the "Create
    /// Account" heading ensures the form exists before any field is typed.
    /// </summary>
    private void OpenRegisterForm()
    {
        See("Forgot Password?");
        Phone.Tap("Register");
        See("Create Account");
    }

    /// <summary>
    /// The defaults give a strong, matching password and an accepted invite code, so a caller
    /// overrides only the field under test. The email comes from EmailOf(name), so reusing an
    /// existing user's name yields a taken email.
    /// </summary>
    private void FillForm(string name, string password = "Passw0rd!", string confirm = "Passw0rd!", string invite = "welcome")
    {
        Phone.Type("NameEntry", name);
        Phone.Type("EmailEntry", EmailOf(name));
        Phone.Type("PasswordEntry", password);
        Phone.Type("ConfirmPasswordEntry", confirm);
        Phone.Type("InviteCodeEntry", invite);
        Phone.Pick("YearPicker", "1990");
        Phone.Pick("GenderPicker", "Female");
        Phone.Pick("GenderPreferencePicker", "Everyone");
        // State is picked before city because the city list depends on it.
        Phone.Pick("StatePicker", "Oregon");
        Phone.Pick("CityPicker", "Eugene");
    }

    [Fact]
    public async Task RegisteringLeadsToTheDisclaimerWithTheUserStored()
    {
        OpenRegisterForm();
        See("[YearPicker] - (83 choices)");
        // With no state chosen, the city picker is disabled with no choices.
        See("[CityPicker] - (0 choices) disabled");
        FillForm("Rita Register");
        // The invite code typed as "welcome" is displayed upper-cased.
        See("[InviteCodeEntry] WELCOME");
        See("Passwords match ✓");
        See("[CityPicker] Eugene (3 choices)");
        // "▼" opens the optional fields; the spaces around the Instagram handle are gone in the
        // stored user.
        Phone.Tap("▼");
        Phone.Type("InstagramEntry", " rita.gram ");
        Phone.Tap("RegisterButton");
        See("Important Disclaimer");

        var user = Assert.Single(Store.Users);
        Assert.Equal(("Rita Register", 1990, "Oregon", "Eugene", "rita.gram"), (user.Name, user.YearOfBirth, user.State, user.City, user.Instagram));
        // No latitude is typed, so the stored value follows from the chosen city and is compared
        // to 3 decimal places.
        Assert.Equal(44.0521, user.Latitude, 3);
        Assert.False(user.HasAgreedToDisclaimer);
        Assert.Equal(user.Id.ToString(), await Phone.Storage.GetAsync("user_id"));
    }

    [Fact]
    public async Task FormRulesAndTheApisRefusalsAreShownAsThePageWordsThem()
    {
        // "Taken Tom" exists beforehand so the last registration below hits the duplicate-email
        // refusal.
        await UserAsync("Taken Tom");
        OpenRegisterForm();
        // Birth years from 100 to 18 years back are offered; 17 years back is not, so picking it
        // throws.
        var year = DateTime.Now.Year;
        Phone.Pick("YearPicker", (year - 18).ToString());
        Phone.Pick("YearPicker", (year - 100).ToString());
        Assert.Throws<InvalidOperationException>(() => Phone.Pick("YearPicker", (year - 17).ToString()));
        Phone.Pick("StatePicker", "Texas");
        Phone.Pick("CityPicker", "El Paso");
        // Switching state drops the chosen city: Utah's list shows no selection, and El Paso is no
        // longer pickable.
        Phone.Pick("StatePicker", "Utah");
        See("[CityPicker] - (3 choices)");
        Assert.Throws<InvalidOperationException>(() => Phone.Pick("CityPicker", "El Paso"));

        Phone.Tap("▼");
        See("[InstagramEntry]");
        Phone.Tap("▲");
        Gone("[InstagramEntry]");

        Phone.Tap("RegisterButton");
        Answer("Please fill all required fields");

        // "abcdefg1!" has a number and a special character but no uppercase letter.
        FillForm("Weak Will", password: "abcdefg1!", confirm: "abcdefg1!");
        Phone.Tap("RegisterButton");
        Answer("Password must be at least 8 characters with 1 uppercase letter, 1 number, and 1 special character");

        FillForm("Mis Match", password: "Passw0rd!", confirm: "Passw0rd?");
        See("Passwords do not match");
        Phone.Tap("RegisterButton");
        Answer("ALERT Error: Passwords do not match");

        FillForm("Bad Invite", invite: "nope");
        Phone.Tap("RegisterButton");
        Answer("ALERT Registration Error: Invalid invite code");

        FillForm("Taken Tom");
        Phone.Tap("RegisterButton");
        Answer("ALERT Registration Error: Email is already registered");
        // After all five refusals, only the user created at the start is stored.
        Assert.Single(Store.Users);
    }
}
