/*
 * Follows a password reset from the forgot-password form, through the printed link, to the reset
 * form. The API writes links to its output instead of sending mail. LatestLink pulls the newest
 * link from that output, and ResetThroughLink opens it on the phone and fills both password
 * fields.
 */
using System.Net.Http.Json;
using System.Text.RegularExpressions;
using Xunit;

namespace Tests;

public class PasswordResetTests : AppTest
{
    [Fact]
    public async Task EmailedLinkOpensResetFormAndOnlyTheNewPasswordLogsIn()
    {
        await UserAsync("Rob Reset");
        See("Forgot Password?");
        Phone.Tap("Forgot Password?");
        See("Send Reset Link");
        Phone.Tap("Send Reset Link");
        Answer("Please enter your email address");
        Phone.Type("EmailEntry", "not an email");
        Phone.Tap("Send Reset Link");
        Answer("Please enter a valid email address");
        Phone.Type("EmailEntry", EmailOf("Rob Reset"));
        Phone.Tap("Send Reset Link");
        See("Check your email!");

        // The first link is kept so that the end of the test can show a used link no longer works.
        var link = LatestLink();
        ResetThroughLink(link, "N3wSecret!");
        Answer("Your password has been reset successfully!");
        See("Don't have an account?");

        // The old password must now fail, and its alert is answered by hand because LogIn only
        // waits for it.
        LogIn("Rob Reset", "Passw0rd!", "Invalid email or password");
        Phone.Answer("OK");
        Phone.Type("PasswordEntry", "N3wSecret!");
        Phone.Tap("LoginButton");
        See("That's all folks!");
        Answer("All caught up!", "Got it!");

        // Opened while signed in, the link pushes the form onto the current tab.
        await Http.PostAsJsonAsync("auth/forgot-password", new { Email = EmailOf("Rob Reset") });
        ResetThroughLink(LatestLink(), "N3wSecret!2");
        Answer("Your password has been reset successfully!");
        See("[Rate] | Profile");

        // The link is spent.
        StartWith();
        See("Forgot Password?");
        ResetThroughLink(link, "Other0ne!");
        Answer("The link may have expired");
    }

    /// <summary>
    /// The last reset link the API printed in place of an e-mail.
    /// </summary>
    private string LatestLink() => Regex.Matches(ApiPrinted, @"http\S+reset-password\?token=\w+").Last().Value;

    private void ResetThroughLink(string link, string password)
    {
        Phone.Link(link);
        See("Create New Password");
        Phone.Type("NewPasswordEntry", password);
        Phone.Type("ConfirmPasswordEntry", password);
        Phone.Tap("ResetPasswordButton");
    }

    [Fact]
    public void ResetFormChecksFieldsStrengthAndMatchBeforeSending()
    {
        See("Forgot Password?");
        // The API doesn't know this token, so only the client-side checks can pass and the final
        // send fails.
        Phone.Link("http://localhost:5183/reset-password?token=unknown");
        See("Create New Password");
        Phone.Tap("ResetPasswordButton");
        Answer("Please fill in all fields");
        Phone.Type("NewPasswordEntry", "Short1!");
        Phone.Type("ConfirmPasswordEntry", "Other1!");
        // The match hint updates while the fields are typed, before any tap.
        See("Passwords do not match");
        Phone.Tap("ResetPasswordButton");
        // Length is checked before the match, so a short, mismatched pair reports the length.
        Answer("Password must be at least 8 characters");
        Phone.Type("NewPasswordEntry", "Longer1!x");
        Phone.Tap("ResetPasswordButton");
        Answer("ALERT Error: Passwords do not match");
        Phone.Type("ConfirmPasswordEntry", "Longer1!x");
        See("Passwords match ✓");
        Phone.Tap("ResetPasswordButton");
        Answer("The link may have expired");
    }
}
