/*
 * Walks the login page through its three outcomes: empty fields, a wrong password, and the right
 * one, which opens the tabs with Rate selected and stores the token.
 */
using Xunit;

namespace Tests;

public class LoginTests : AppTest
{
    [Fact]
    public async Task LoginChecksFieldsAndPasswordThenOpensMainTabs()
    {
        await UserAsync("Lena Login");
        See("Forgot Password?");
        Phone.Tap("LoginButton");
        Answer("Please enter email and password");

        Phone.Type("EmailEntry", EmailOf("Lena Login"));
        Phone.Type("PasswordEntry", "Wrong0ne!");
        Phone.Tap("LoginButton");
        Answer("Invalid email or password");

        Phone.Type("PasswordEntry", "Passw0rd!");
        Phone.Tap("LoginButton");
        See("[Rate] | Profile | My Rating | Friends | Settings");
        Assert.NotNull(await Phone.Storage.GetAsync("auth_token"));
    }
}
