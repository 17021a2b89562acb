/*
 * Data shapes for the signed-in user, other users' profiles, photos, and the login and
 * registration exchanges with the web API. Strings with a non-null default read as empty when a
 * response omits them, while nullable fields stay null.
 */
namespace Cyrirel.Models;

public class User
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    /// <summary>
    /// Stored as a birth year, whereas Profile carries a ready-made Age.
    /// </summary>
    public int YearOfBirth { get; set; }
    public string Gender { get; set; } = string.Empty;
    public string? GenderPreference { get; set; }
    public string? Race { get; set; }
    public string? State { get; set; }
    public string? City { get; set; }
    /// <summary>
    /// These are plain doubles, so an absent coordinate reads as 0 rather than null.
    /// </summary>
    public double Latitude { get; set; }
    public double Longitude { get; set; }
    public string? Bio { get; set; }
    public string? PhotoUrl { get; set; }
    /// <summary>
    /// Starts empty, so code can iterate it even when a response has no photos array.
    /// </summary>
    public List<UserPhoto> Photos { get; set; } = new();
    public string? Instagram { get; set; }
    public string? Facebook { get; set; }
    public string? Snapchat { get; set; }
    public string? TikTok { get; set; }
    public string? Twitter { get; set; }
    public string? LinkedIn { get; set; }
    public string? PhoneNumber { get; set; }
    public bool HasAgreedToDisclaimer { get; set; }
}

public class UserPhoto
{
    public int Id { get; set; }
    public string PhotoUrl { get; set; } = string.Empty;
    /// <summary>
    /// IsPrimary and DisplayOrder are independent fields, and nothing here ties the primary photo
    /// to a position in the order.
    /// </summary>
    public bool IsPrimary { get; set; }
    public int DisplayOrder { get; set; }
}

/// <summary>
/// Another user as the rating, friends and search screens see them; the social handles and phone
/// number only arrive when the caller is their friend.
/// </summary>
public class Profile
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public int Age { get; set; }
    public string? Gender { get; set; }
    public string? Race { get; set; }
    public string? Bio { get; set; }
    public string? City { get; set; }
    public string? State { get; set; }
    public string? PhotoUrl { get; set; }
    public List<UserPhoto> Photos { get; set; } = new();
    public bool IsFriend { get; set; }
    public bool HasRated { get; set; }
    public bool HasPendingFriendRequest { get; set; }
    /// <summary>
    /// Nullable, unlike FriendRequest.Id, so a profile with no request can leave it unset.
    /// </summary>
    public int? FriendRequestId { get; set; }
    public string? FriendRequestDirection { get; set; }
    public string? Instagram { get; set; }
    public string? Facebook { get; set; }
    public string? Snapchat { get; set; }
    public string? TikTok { get; set; }
    public string? Twitter { get; set; }
    public string? LinkedIn { get; set; }
    public string? PhoneNumber { get; set; }
}

public class UserBasicInfo
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Gender { get; set; }
    public string? Bio { get; set; }
    /// <summary>
    /// Nullable here, so a missing year can be told apart from 0, which User.YearOfBirth cannot do.
    /// </summary>
    public int? YearOfBirth { get; set; }
    public string? PhotoUrl { get; set; }
}

public class LoginRequest
{
    public string Email { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
}

public class RegisterRequest
{
    public string Name { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public int YearOfBirth { get; set; }
    public string Gender { get; set; } = string.Empty;
    /// <summary>
    /// Required text here, though User.GenderPreference is nullable.
    /// </summary>
    public string GenderPreference { get; set; } = string.Empty;
    public string State { get; set; } = string.Empty;
    public string City { get; set; } = string.Empty;
    public double Latitude { get; set; }
    public double Longitude { get; set; }
    public string Bio { get; set; } = string.Empty;
    /// <summary>
    /// Optional, and null sends no photo with the registration.
    /// </summary>
    public string? PhotoBase64 { get; set; }
    public string? Instagram { get; set; }
    public string? Facebook { get; set; }
    public string? Snapchat { get; set; }
    public string? TikTok { get; set; }
    public string? Twitter { get; set; }
    public string? LinkedIn { get; set; }
    public string? PhoneNumber { get; set; }
    public string InviteCode { get; set; } = string.Empty;
}

public class AuthResponse
{
    /// <summary>
    /// The token comes back beside the user record rather than inside it. The API client sends a
    /// token as a Bearer header once SetAuthToken is given one.
    /// </summary>
    public string Token { get; set; } = string.Empty;
    public User User { get; set; } = new();
}
