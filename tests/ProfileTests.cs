/*
 * Exercises the Profile tab: editing and saving fields, cancelling an edit, managing photos
 * through action sheets, and the camera path. Each save is checked against the Store's user, and
 * switching tabs reloads the page to show the saved values stay.
 */
using Xunit;

namespace Tests;

public class ProfileTests : AppTest
{
    [Fact]
    public async Task EditedProfileIsSavedAndKeptAfterReloadWhileCancelRestores()
    {
        var (_, token) = await UserAsync("Pat Profile", instagram: "pat.gram");
        await SelfRateAsync(token, 7, 6, 5, 4);
        LogInAlone("Pat Profile");
        Phone.Tab("Profile");
        See("[NameEntry] Pat Profile");
        See("[EmailEntry] pat.profile@example.com");
        See("[InstagramEntry] pat.gram");
        // Hair shows the first self-rating value, 7.
        See("💇\nHair\n7");

        Phone.Tap("Edit Profile");
        Phone.Pick("RacePicker", "Asian");
        Phone.Pick("StatePicker", "Ohio");
        Phone.Pick("CityPicker", "Columbus");
        Phone.Type("BioEditor", "Loves hiking");
        Phone.Type("PhoneNumberEntry", "+15551234");
        Phone.Tap("Save Changes");
        Answer("Profile updated successfully");
        var user = Store.Users.Single();
        // The same User object is asserted again after the second save, since the Store updates it
        // in place.
        Assert.Equal(("Asian", "Ohio", "Columbus", "Loves hiking", "+15551234"), (user.Race, user.State, user.City, user.Bio, user.PhoneNumber));

        Phone.Tap("Edit Profile");
        Phone.Type("BioEditor", "Not kept");
        Phone.Pick("RacePicker", "Mixed");
        Phone.Pick("StatePicker", "Texas");
        // Cancel drops the bio, race and state changes, so the next save must not send them.
        Phone.Tap("Cancel");
        See("[BioEditor] Loves hiking");
        Phone.Tap("Edit Profile");
        Phone.Type("PhoneNumberEntry", "+15559876");
        Phone.Tap("Save Changes");
        Answer("Profile updated successfully");
        // Race and state are still Asian and Ohio, so the cancelled picks were not saved.
        Assert.Equal(("Asian", "Ohio", "Columbus", "+15559876"), (user.Race, user.State, user.City, user.PhoneNumber));

        Phone.Tab("Rate");
        Phone.Tab("Profile");
        See("[RaceEntry] Asian");
        See("[CityEntry] Columbus");
        See("[BioEditor] Loves hiking");
    }

    [Fact]
    public async Task PhotosCanBeMadePrimaryAndDeleted()
    {
        var (_, token) = await UserAsync("Phil Photo");
        foreach (var data in new[] { "AAAA", "BBBB" })
        {
            await AsAsync(token, HttpMethod.Post, "profile/me/photos", new { PhotoBase64 = $"data:image/png;base64,{data}", IsPrimary = false });
        }

        LogInAlone("Phil Photo");
        Phone.Tab("Profile");
        See("(Manage Photos)");
        Phone.Tap("Manage Photos");
        Answer("SHEET Manage Photos", "Set Primary Photo");
        // Photos are listed in upload order, so Photo 2 is the BBBB upload at index 1.
        Answer("SHEET Select Primary Photo: Photo 1 | Photo 2 | Cancel", "Photo 2");
        Answer("Primary photo updated");
        var photos = Store.Users.Single().Photos;
        Assert.True(photos[1].IsPrimary);
        Assert.False(photos[0].IsPrimary);

        // The page reloads the profile after the alert; the button is back once it has.
        Thread.Sleep(1000);
        See("(Manage Photos)");
        // Tap throws InvalidOperationException while the button can't yet be tapped, so it is
        // retried for up to ten seconds.
        Assert.True(SpinWait.SpinUntil(() =>
        {
            try { Phone.Tap("Manage Photos"); return true; }
            catch (InvalidOperationException) { return false; }
        }, 10_000));
        Answer("SHEET Manage Photos", "Delete Photo");
        Answer("Photo 2 (Primary)", "Photo 2 (Primary)");
        // Deleting the primary photo asks for a second confirmation.
        Answer("This is your primary photo.", "Delete");
        Answer("Photo deleted");
        // After the primary is deleted, the remaining photo becomes primary.
        Assert.True(Assert.Single(Store.Users.Single().Photos).IsPrimary);
    }

    [Fact]
    public async Task TakingAPhotoWithoutACameraShowsThePagesError()
    {
        await UserAsync("Cam Less");
        LogInAlone("Cam Less");
        Phone.Tab("Profile");
        See("(Add Photo)");
        Phone.Tap("Add Photo");
        // The phone has no camera, so taking a photo ends in the page's failure alert.
        Answer("SHEET Select Photo", "Take Photo");
        Answer("Failed to update photo");
    }
}
