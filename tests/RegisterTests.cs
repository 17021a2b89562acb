using Xunit;

namespace Tests;

public class RegisterTests : AppTest
{
    private void OpenRegisterForm()
    {
        See("Forgot Password?");
        Phone.Tap("Register");
        See("Create Account");
    }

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
        Phone.Pick("StatePicker", "Oregon");
        Phone.Pick("CityPicker", "Eugene");
    }

    [Fact]
    public void RegisteringLeadsToTheDisclaimerWithTheUserStored()
    {
        OpenRegisterForm();
        See("[YearPicker] - (83 choices)");
        See("[CityPicker] - (0 choices) disabled");
        FillForm("Rita Register");
        See("[InviteCodeEntry] WELCOME");
        See("Passwords match ✓");
        See("[CityPicker] Eugene (3 choices)");
        Phone.Tap("▼");
        Phone.Type("InstagramEntry", " rita.gram ");
        Phone.Tap("RegisterButton");
        See("Important Disclaimer");

        var user = Assert.Single(Store.Users);
        Assert.Equal(("Rita Register", 1990, "Oregon", "Eugene", "rita.gram"), (user.Name, user.YearOfBirth, user.State, user.City, user.Instagram));
        Assert.Equal(44.0521, user.Latitude, 3);
        Assert.False(user.HasAgreedToDisclaimer);
        Assert.Equal(user.Id.ToString(), Phone.Storage.GetAsync("user_id").Result);
    }
}
