// Stand-in for the app's web API: the data it keeps, in memory.
using System.Security.Cryptography;

namespace ApiStandIn;

public class UserRecord
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string Email { get; set; } = "";
    public string PasswordHash { get; set; } = "";
    public int YearOfBirth { get; set; }
    public string Gender { get; set; } = "";
    public string GenderPreference { get; set; } = "Everyone";
    public string? Race { get; set; }
    public string? State { get; set; }
    public string? City { get; set; }
    public double Latitude { get; set; }
    public double Longitude { get; set; }
    public string? Bio { get; set; }
    public string? Instagram { get; set; }
    public string? Facebook { get; set; }
    public string? Snapchat { get; set; }
    public string? TikTok { get; set; }
    public string? Twitter { get; set; }
    public string? LinkedIn { get; set; }
    public string? PhoneNumber { get; set; }
    public bool HasAgreedToDisclaimer { get; set; }
    public bool IsTestUser { get; set; }
    public List<PhotoRecord> Photos { get; } = new();
}

public record PhotoRecord(int Id, byte[] Bytes, string ContentType)
{
    public bool IsPrimary { get; set; }
    public int DisplayOrder { get; set; }
}

public record Category(int Id, string Name, string Emoji, string Color, int DisplayOrder);

public class SelfRatingRecord
{
    public int Id { get; set; }
    public int UserId { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }
    public Dictionary<int, int> Values { get; set; } = new();
}

public record RatingRecord(int Id, int RaterId, int RatedUserId, DateTime CreatedAt, Dictionary<int, int> Values);

public class FriendRequestRecord
{
    public int Id { get; set; }
    public int SenderId { get; set; }
    public int ReceiverId { get; set; }
    public string Status { get; set; } = "Pending";
    public DateTime CreatedAt { get; set; }
}

public class NotificationRecord
{
    public int Id { get; set; }
    public int UserId { get; set; }
    public string Title { get; set; } = "";
    public string Message { get; set; } = "";
    public string Type { get; set; } = "";
    public int? RelatedUserId { get; set; }
    public bool IsRead { get; set; }
    public DateTime CreatedAt { get; set; }
}

public record AbuseReportRecord(int Id, int ReporterId, int ReportedUserId, string? Reason, string Status, DateTime CreatedAt);

public class ResetTokenRecord
{
    public string Token { get; set; } = "";
    public int UserId { get; set; }
    public DateTime ExpiresAt { get; set; }
    public bool Used { get; set; }
}

public record ClientLogRecord(DateTime Timestamp, string Level, string Source, string Message);

public class Store
{
    private int _nextId;

    public List<UserRecord> Users { get; } = new();
    public Dictionary<string, int> Tokens { get; } = new();
    public List<Category> Categories { get; } = new()
    {
        new(1, "Hair", "💇", "#FFD700", 1),
        new(2, "Looks", "😍", "#FF69B4", 2),
        new(3, "Clothing", "👔", "#00CED1", 3),
        new(4, "Posture", "🚶", "#32CD32", 4),
    };
    public List<SelfRatingRecord> SelfRatings { get; } = new();
    public List<RatingRecord> Ratings { get; } = new();
    public List<FriendRequestRecord> FriendRequests { get; } = new();
    public List<NotificationRecord> Notifications { get; } = new();
    public List<AbuseReportRecord> AbuseReports { get; } = new();
    public List<ResetTokenRecord> ResetTokens { get; } = new();
    public List<ClientLogRecord> ClientLogs { get; } = new();

    public int NextId() => ++_nextId;

    public UserRecord? User(int id) => Users.FirstOrDefault(u => u.Id == id);

    public string IssueToken(int userId)
    {
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
        Tokens[token] = userId;
        return token;
    }

    public static string HashPassword(string password)
    {
        var salt = RandomNumberGenerator.GetBytes(16);
        return $"{Convert.ToBase64String(salt)}:{Convert.ToBase64String(Pbkdf2(password, salt))}";
    }

    public static bool VerifyPassword(string password, string hash)
    {
        var parts = hash.Split(':');
        return CryptographicOperations.FixedTimeEquals(Pbkdf2(password, Convert.FromBase64String(parts[0])), Convert.FromBase64String(parts[1]));
    }

    private static byte[] Pbkdf2(string password, byte[] salt) =>
        Rfc2898DeriveBytes.Pbkdf2(password, salt, 10_000, HashAlgorithmName.SHA256, 32);

    public bool AreFriends(int a, int b) => FriendRequests.Any(r => r.Status == "Accepted"
        && ((r.SenderId == a && r.ReceiverId == b) || (r.SenderId == b && r.ReceiverId == a)));

    public FriendRequestRecord? PendingBetween(int a, int b) => FriendRequests.FirstOrDefault(r => r.Status == "Pending"
        && ((r.SenderId == a && r.ReceiverId == b) || (r.SenderId == b && r.ReceiverId == a)));

    public void Notify(int userId, string type, string title, string message, int? relatedUserId = null) =>
        Notifications.Add(new NotificationRecord
        {
            Id = NextId(), UserId = userId, Type = type, Title = title, Message = message,
            RelatedUserId = relatedUserId, CreatedAt = DateTime.UtcNow
        });

    public PhotoRecord AddPhoto(UserRecord user, string base64, bool isPrimary)
    {
        // A data URL ("data:image/png;base64,...") carries its type; bare base64 is taken as JPEG.
        var contentType = "image/jpeg";
        if (base64.StartsWith("data:"))
        {
            contentType = base64[5..base64.IndexOf(';')];
            base64 = base64[(base64.IndexOf(',') + 1)..];
        }

        var photo = new PhotoRecord(NextId(), Convert.FromBase64String(base64), contentType)
        {
            IsPrimary = isPrimary || user.Photos.Count == 0,
            DisplayOrder = user.Photos.Count == 0 ? 0 : user.Photos.Max(p => p.DisplayOrder) + 1
        };
        if (photo.IsPrimary)
        {
            user.Photos.ForEach(p => p.IsPrimary = false);
        }

        user.Photos.Add(photo);
        return photo;
    }

    /// <summary>
    /// Averages per category name over every rating the user received.
    /// </summary>
    public object AverageOf(int userId)
    {
        var received = Ratings.Where(r => r.RatedUserId == userId).ToList();
        return new
        {
            TotalRatings = received.Count,
            Ratings = Categories
                .Where(c => received.Any(r => r.Values.ContainsKey(c.Id)))
                .ToDictionary(c => c.Name, c => new
                {
                    CategoryId = c.Id,
                    CategoryName = c.Name,
                    AverageValue = received.Where(r => r.Values.ContainsKey(c.Id)).Average(r => r.Values[c.Id]),
                    c.Emoji,
                    c.Color
                })
        };
    }

    /// <summary>
    /// The user the caller should rate next: the first other user they have not rated whose gender
    /// fits their preference.
    /// </summary>
    public UserRecord? NextToRate(UserRecord caller) => Users.FirstOrDefault(u => u.Id != caller.Id
        && !Ratings.Any(r => r.RaterId == caller.Id && r.RatedUserId == u.Id)
        && caller.GenderPreference switch
        {
            "Men only" => u.Gender == "Male",
            "Women only" => u.Gender == "Female",
            _ => true
        });
}
