// Stand-in for the app's web API: the routes the app calls, computed from what was stored.
using System.Security.Cryptography;
using System.Text.Json;

namespace ApiStandIn;

public static class ApiServer
{
    public const string Url = "http://localhost:5183";
    public const string TestPassword = "<test-password>";

    /// <summary>
    /// Starts the API in this process; its console lines (client logs, reset links) go to output.
    /// </summary>
    public static WebApplication Start(TextWriter output)
    {
        var app = Build(output, Array.Empty<string>());
        app.Start();
        return app;
    }

    public static WebApplication Build(TextWriter output, string[] args)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
        builder.WebHost.UseUrls(Url);
        builder.Services.AddSingleton<Store>();
        var app = builder.Build();
        var inviteCodes = app.Configuration.GetSection("InviteCodes").Get<string[]>() ?? Array.Empty<string>();
        var store = app.Services.GetRequiredService<Store>();
        var api = app.MapGroup("/api");

        void Print(string line)
        {
            lock (output) output.WriteLine(line);
        }

        // Every route runs under one lock: the data is a plain in-memory graph.
        api.AddEndpointFilter((context, next) =>
        {
            lock (store) return ValueTask.FromResult(next(context).AsTask().GetAwaiter().GetResult());
        });

        UserRecord? Caller(HttpContext http)
        {
            var header = http.Request.Headers.Authorization.ToString();
            return header.StartsWith("Bearer ") && store.Tokens.TryGetValue(header[7..], out var id) ? store.User(id) : null;
        }

        IResult Refuse(string message) => Results.BadRequest(new { message });

        string? PhotoUrl(PhotoRecord? photo) => photo == null ? null : $"/api/image/{photo.Id}";

        object[] Photos(UserRecord user) => user.Photos.OrderBy(p => p.DisplayOrder)
            .Select(p => (object)new { p.Id, PhotoUrl = PhotoUrl(p), p.IsPrimary, p.DisplayOrder }).ToArray();

        string? PrimaryPhotoUrl(UserRecord user) => PhotoUrl(user.Photos.FirstOrDefault(p => p.IsPrimary));

        object UserOf(UserRecord u) => new
        {
            u.Id, u.Name, u.Email, u.YearOfBirth, u.Gender, u.GenderPreference, u.Race, u.State, u.City,
            u.Latitude, u.Longitude, u.Bio, PhotoUrl = PrimaryPhotoUrl(u), Photos = Photos(u),
            u.Instagram, u.Facebook, u.Snapchat, u.TikTok, u.Twitter, u.LinkedIn, u.PhoneNumber, u.HasAgreedToDisclaimer
        };

        // Another user as the caller sees them: social handles and phone only for friends.
        object ProfileOf(UserRecord u, UserRecord caller)
        {
            var isFriend = store.AreFriends(caller.Id, u.Id);
            var pending = store.PendingBetween(caller.Id, u.Id);
            return new
            {
                u.Id, u.Name, Age = DateTime.UtcNow.Year - u.YearOfBirth, u.Gender, u.Race, u.Bio, u.City, u.State,
                PhotoUrl = PrimaryPhotoUrl(u), Photos = Photos(u), IsFriend = isFriend,
                HasRated = store.Ratings.Any(r => r.RaterId == caller.Id && r.RatedUserId == u.Id),
                HasPendingFriendRequest = pending != null,
                FriendRequestId = pending?.Id,
                FriendRequestDirection = pending == null ? null : pending.SenderId == caller.Id ? "sent" : "received",
                Instagram = isFriend ? u.Instagram : null, Facebook = isFriend ? u.Facebook : null,
                Snapchat = isFriend ? u.Snapchat : null, TikTok = isFriend ? u.TikTok : null,
                Twitter = isFriend ? u.Twitter : null, LinkedIn = isFriend ? u.LinkedIn : null,
                PhoneNumber = isFriend ? u.PhoneNumber : null
            };
        }

        object AuthOf(UserRecord u) => new { Token = store.IssueToken(u.Id), User = UserOf(u) };

        // ----- auth -----

        api.MapPost("/auth/login", (LoginBody body) =>
        {
            var user = store.Users.FirstOrDefault(u => string.Equals(u.Email, body.Email?.Trim(), StringComparison.OrdinalIgnoreCase));
            return user != null && Store.VerifyPassword(body.Password ?? "", user.PasswordHash) ? Results.Ok(AuthOf(user)) : Results.Unauthorized();
        });

        api.MapPost("/auth/register", (RegisterBody body) =>
        {
            if (!inviteCodes.Contains(body.InviteCode?.Trim().ToUpperInvariant()))
                return Refuse("Invalid invite code");
            if (string.IsNullOrWhiteSpace(body.Email) || string.IsNullOrWhiteSpace(body.Password) || string.IsNullOrWhiteSpace(body.Name))
                return Refuse("Name, email and password are required");
            if (store.Users.Any(u => string.Equals(u.Email, body.Email.Trim(), StringComparison.OrdinalIgnoreCase)))
                return Refuse("Email is already registered");

            var user = new UserRecord
            {
                Id = store.NextId(), Name = body.Name.Trim(), Email = body.Email.Trim(), PasswordHash = Store.HashPassword(body.Password),
                YearOfBirth = body.YearOfBirth, Gender = body.Gender ?? "", GenderPreference = body.GenderPreference ?? "Everyone",
                State = body.State, City = body.City, Latitude = body.Latitude, Longitude = body.Longitude, Bio = body.Bio,
                Instagram = body.Instagram, Facebook = body.Facebook, Snapchat = body.Snapchat, TikTok = body.TikTok,
                Twitter = body.Twitter, LinkedIn = body.LinkedIn, PhoneNumber = body.PhoneNumber
            };
            if (!string.IsNullOrEmpty(body.PhotoBase64))
                store.AddPhoto(user, body.PhotoBase64, true);
            store.Users.Add(user);
            return Results.Ok(AuthOf(user));
        });

        api.MapPost("/auth/forgot-password", (HttpContext http, EmailBody body) =>
        {
            var user = store.Users.FirstOrDefault(u => string.Equals(u.Email, body.Email?.Trim(), StringComparison.OrdinalIgnoreCase));
            if (user != null)
            {
                var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
                store.ResetTokens.Add(new ResetTokenRecord { Token = token, UserId = user.Id, ExpiresAt = DateTime.UtcNow.AddHours(1) });
                // Stands in for the mail server: the link the e-mail would carry.
                Print($"RESET LINK for {user.Email}: {Url}/reset-password?token={token}");
            }

            return Results.Ok(new { message = "If an account exists with that email, a reset link has been sent." });
        });

        api.MapPost("/auth/reset-password", (ResetBody body) =>
        {
            var reset = store.ResetTokens.FirstOrDefault(t => t.Token == body.Token);
            if (reset == null || reset.Used || reset.ExpiresAt < DateTime.UtcNow)
                return Refuse("The reset link is invalid or has expired");
            if (string.IsNullOrEmpty(body.NewPassword) || body.NewPassword != body.ConfirmPassword)
                return Refuse("Passwords do not match");

            store.User(reset.UserId)!.PasswordHash = Store.HashPassword(body.NewPassword);
            reset.Used = true;
            return Results.Ok(new { message = "Password reset" });
        });

        api.MapPost("/auth/agree-disclaimer", (HttpContext http) =>
        {
            var caller = Caller(http);
            if (caller == null) return Results.Unauthorized();
            caller.HasAgreedToDisclaimer = true;
            return Results.Ok(new { message = "Agreed" });
        });

        // ----- own profile and photos -----

        api.MapGet("/profile/me", (HttpContext http) => Caller(http) is { } caller ? Results.Ok(UserOf(caller)) : Results.Unauthorized());

        api.MapPut("/profile/me", (HttpContext http, ProfileBody body) =>
        {
            if (Caller(http) is not { } u) return Results.Unauthorized();
            u.YearOfBirth = body.YearOfBirth; u.Gender = body.Gender ?? u.Gender; u.Race = body.Race;
            u.GenderPreference = body.GenderPreference ?? u.GenderPreference; u.State = body.State; u.City = body.City;
            u.Latitude = body.Latitude; u.Longitude = body.Longitude; u.Bio = body.Bio;
            u.Instagram = body.Instagram; u.Facebook = body.Facebook; u.Snapchat = body.Snapchat; u.TikTok = body.TikTok;
            u.Twitter = body.Twitter; u.LinkedIn = body.LinkedIn; u.PhoneNumber = body.PhoneNumber;
            return Results.Ok(UserOf(u));
        });

        api.MapPost("/profile/me/photos", (HttpContext http, PhotoBody body) =>
        {
            if (Caller(http) is not { } u) return Results.Unauthorized();
            if (string.IsNullOrEmpty(body.PhotoBase64)) return Refuse("No photo");
            var photo = store.AddPhoto(u, body.PhotoBase64, body.IsPrimary);
            return Results.Ok(new { photo.Id, PhotoUrl = PhotoUrl(photo), photo.IsPrimary, photo.DisplayOrder });
        });

        api.MapPut("/profile/me/photos/{id:int}/primary", (HttpContext http, int id) =>
        {
            if (Caller(http) is not { } u) return Results.Unauthorized();
            var photo = u.Photos.FirstOrDefault(p => p.Id == id);
            if (photo == null) return Results.NotFound();
            u.Photos.ForEach(p => p.IsPrimary = p == photo);
            return Results.Ok(new { photo.Id, PhotoUrl = PhotoUrl(photo), photo.IsPrimary, photo.DisplayOrder });
        });

        api.MapDelete("/profile/me/photos/{id:int}", (HttpContext http, int id) =>
        {
            if (Caller(http) is not { } u) return Results.Unauthorized();
            var photo = u.Photos.FirstOrDefault(p => p.Id == id);
            if (photo == null) return Results.NotFound();
            u.Photos.Remove(photo);
            if (photo.IsPrimary && u.Photos.Count > 0)
                u.Photos.OrderBy(p => p.DisplayOrder).First().IsPrimary = true;
            return Results.NoContent();
        });

        api.MapGet("/image/{id:int}", (HttpContext http, int id) =>
        {
            if (Caller(http) == null) return Results.Unauthorized();
            var photo = store.Users.SelectMany(u => u.Photos).FirstOrDefault(p => p.Id == id);
            return photo == null ? Results.NotFound() : Results.Bytes(photo.Bytes, photo.ContentType);
        });

        // ----- other people -----

        api.MapGet("/profile/{id:int}", (HttpContext http, int id) =>
            Caller(http) is not { } caller ? Results.Unauthorized()
            : store.User(id) is { } user ? Results.Ok(ProfileOf(user, caller)) : Results.NotFound());

        api.MapGet("/profile/next", (HttpContext http) =>
            Caller(http) is not { } caller ? Results.Unauthorized()
            : store.NextToRate(caller) is { } next ? Results.Ok(ProfileOf(next, caller)) : Results.NotFound());

        api.MapGet("/profile/friends/{userId:int}", (HttpContext http, int userId) =>
            Caller(http) is not { } caller ? Results.Unauthorized()
            : Results.Ok(store.Users.Where(u => store.AreFriends(userId, u.Id)).Select(u => ProfileOf(u, caller)).ToList()));

        api.MapGet("/profile/search", (HttpContext http, string? query) =>
            Caller(http) is not { } caller ? Results.Unauthorized()
            : Results.Ok(store.Users
                .Where(u => u.Id != caller.Id && u.Name.Contains(query?.Trim() ?? "", StringComparison.OrdinalIgnoreCase))
                .Select(u => ProfileOf(u, caller)).ToList()));

        // ----- ratings -----

        api.MapGet("/ratingcategory", () => store.Categories);
        api.MapGet("/ratingcategories", () => store.Categories);

        object SelfRatingOf(SelfRatingRecord s) => new
        {
            s.Id, s.UserId, IsCurrent = true, s.CreatedAt, s.UpdatedAt,
            Ratings = s.Values.Select(v => new { CategoryId = v.Key, Value = v.Value }),
            RatingDetails = s.Values.Select(v => new { CategoryId = v.Key, Value = v.Value, Category = store.Categories.First(c => c.Id == v.Key) })
        };

        bool ValidValues(List<ValueBody>? values) => values is { Count: > 0 }
            && values.All(v => v.Value is >= 1 and <= 10 && store.Categories.Any(c => c.Id == v.CategoryId));

        api.MapGet("/selfrating", (HttpContext http) =>
            Caller(http) is not { } caller ? Results.Unauthorized()
            : store.SelfRatings.FirstOrDefault(s => s.UserId == caller.Id) is { } self ? Results.Ok(SelfRatingOf(self)) : Results.NotFound());

        api.MapPost("/selfrating", (HttpContext http, RatingsBody body) =>
        {
            if (Caller(http) is not { } caller) return Results.Unauthorized();
            if (!ValidValues(body.Ratings)) return Refuse("Each category needs a value from 1 to 10");
            var self = store.SelfRatings.FirstOrDefault(s => s.UserId == caller.Id);
            if (self == null)
                store.SelfRatings.Add(self = new SelfRatingRecord { Id = store.NextId(), UserId = caller.Id, CreatedAt = DateTime.UtcNow });
            else
                self.UpdatedAt = DateTime.UtcNow;
            self.Values = body.Ratings!.ToDictionary(v => v.CategoryId, v => v.Value);
            return Results.Ok(SelfRatingOf(self));
        });

        api.MapPost("/flexiblerating", (HttpContext http, RatingsBody body) =>
        {
            if (Caller(http) is not { } caller) return Results.Unauthorized();
            if (store.User(body.RatedUserId) == null) return Results.NotFound();
            if (body.RatedUserId == caller.Id) return Refuse("You cannot rate yourself");
            if (store.Ratings.Any(r => r.RaterId == caller.Id && r.RatedUserId == body.RatedUserId)) return Refuse("You have already rated this user");
            if (!ValidValues(body.Ratings)) return Refuse("Each category needs a value from 1 to 10");

            var rating = new RatingRecord(store.NextId(), caller.Id, body.RatedUserId, DateTime.UtcNow, body.Ratings!.ToDictionary(v => v.CategoryId, v => v.Value));
            store.Ratings.Add(rating);
            store.Notify(body.RatedUserId, "rating", "New rating", "Someone just rated you! See how you compare.");
            return Results.Ok(new
            {
                UserRating = new
                {
                    rating.Id, rating.RaterId, rating.RatedUserId, rating.CreatedAt,
                    Ratings = store.Categories.Where(c => rating.Values.ContainsKey(c.Id)).ToDictionary(c => c.Name, c => new
                    {
                        CategoryId = c.Id, CategoryName = c.Name, Value = rating.Values[c.Id], c.Emoji, c.Color
                    })
                },
                AverageRating = store.AverageOf(body.RatedUserId)
            });
        });

        api.MapGet("/flexiblerating/average/{userId:int}", (HttpContext http, int userId) =>
            Caller(http) == null ? Results.Unauthorized() : Results.Ok(store.AverageOf(userId)));

        api.MapGet("/flexiblerating/comparison/{userId:int}", (HttpContext http, int userId) =>
        {
            if (Caller(http) == null) return Results.Unauthorized();
            var self = store.SelfRatings.FirstOrDefault(s => s.UserId == userId);
            return Results.Ok(new { AverageRating = store.AverageOf(userId), SelfRating = self == null ? null : SelfRatingOf(self) });
        });

        // ----- friends -----

        api.MapPost("/friendrequest", (HttpContext http, JsonElement body) =>
        {
            if (Caller(http) is not { } caller) return Results.Unauthorized();
            // The Friends page names the receiver receiverId, the Rate page RecipientId.
            var receiverId = body.EnumerateObject()
                .Where(p => p.Name.Equals("receiverId", StringComparison.OrdinalIgnoreCase) || p.Name.Equals("recipientId", StringComparison.OrdinalIgnoreCase))
                .Select(p => p.Value.GetInt32()).FirstOrDefault();
            var receiver = store.User(receiverId);
            if (receiver == null) return Results.NotFound();
            if (receiver.Id == caller.Id) return Refuse("You cannot send a friend request to yourself");
            if (store.AreFriends(caller.Id, receiver.Id)) return Refuse("You are already friends");
            if (store.PendingBetween(caller.Id, receiver.Id) != null) return Refuse("A friend request is already pending");

            var request = new FriendRequestRecord { Id = store.NextId(), SenderId = caller.Id, ReceiverId = receiver.Id, CreatedAt = DateTime.UtcNow };
            store.FriendRequests.Add(request);
            store.Notify(receiver.Id, "friend_request_received", "New friend request", $"{caller.Name} sent you a friend request", caller.Id);
            return Results.Ok(request);
        });

        api.MapPut("/friendrequest/{id:int}", (HttpContext http, int id, JsonElement body) =>
        {
            if (Caller(http) is not { } caller) return Results.Unauthorized();
            var request = store.FriendRequests.FirstOrDefault(r => r.Id == id);
            if (request == null) return Results.NotFound();
            if (request.ReceiverId != caller.Id) return Results.StatusCode(StatusCodes.Status403Forbidden);
            if (request.Status != "Pending") return Refuse("This request has already been answered");

            // The Friends page answers with status, the Rate page with Accept.
            var accept = body.EnumerateObject()
                .Any(p => (p.Name.Equals("status", StringComparison.OrdinalIgnoreCase) || p.Name.Equals("accept", StringComparison.OrdinalIgnoreCase))
                    && p.Value.ValueKind == JsonValueKind.True);
            request.Status = accept ? "Accepted" : "Rejected";
            store.Notify(request.SenderId, accept ? "friend_request_accepted" : "friend_request_rejected",
                accept ? "Friend request accepted" : "Friend request declined",
                accept ? $"{caller.Name} accepted your friend request" : $"{caller.Name} declined your friend request", caller.Id);
            return Results.Ok(request);
        });

        api.MapDelete("/friendrequest/{id:int}", (HttpContext http, int id) =>
        {
            if (Caller(http) is not { } caller) return Results.Unauthorized();
            var request = store.FriendRequests.FirstOrDefault(r => r.Id == id && r.Status == "Pending");
            if (request == null) return Results.NotFound();
            if (request.SenderId != caller.Id) return Results.StatusCode(StatusCodes.Status403Forbidden);
            store.FriendRequests.Remove(request);
            return Results.NoContent();
        });

        api.MapDelete("/friendrequest/unfriend/{userId:int}", (HttpContext http, int userId) =>
        {
            if (Caller(http) is not { } caller) return Results.Unauthorized();
            return store.FriendRequests.RemoveAll(r => r.Status == "Accepted"
                && ((r.SenderId == caller.Id && r.ReceiverId == userId) || (r.SenderId == userId && r.ReceiverId == caller.Id))) > 0
                ? Results.NoContent() : Results.NotFound();
        });

        api.MapGet("/friendrequest/user/{userId:int}", (HttpContext http, int userId) =>
        {
            if (Caller(http) is not { } caller) return Results.Unauthorized();
            if (caller.Id != userId) return Results.StatusCode(StatusCodes.Status403Forbidden);
            object Entry(FriendRequestRecord r, int otherId)
            {
                var other = store.User(otherId)!;
                return new
                {
                    r.Id, r.Status, r.CreatedAt,
                    OtherUser = new { other.Id, other.Name, other.Gender, other.Bio, YearOfBirth = (int?)other.YearOfBirth, PhotoUrl = PrimaryPhotoUrl(other) }
                };
            }

            return Results.Ok(new
            {
                Received = store.FriendRequests.Where(r => r.ReceiverId == userId).Select(r => Entry(r, r.SenderId)).ToList(),
                Sent = store.FriendRequests.Where(r => r.SenderId == userId).Select(r => Entry(r, r.ReceiverId)).ToList()
            });
        });

        // ----- notifications, reports, logs -----

        api.MapGet("/notification", (HttpContext http) =>
            Caller(http) is not { } caller ? Results.Unauthorized()
            : Results.Ok(store.Notifications.Where(n => n.UserId == caller.Id).OrderByDescending(n => n.CreatedAt).ThenByDescending(n => n.Id)
                .Select(n => new
                {
                    n.Id, n.Title, n.Message, n.Type, n.RelatedUserId,
                    RelatedUserPhotoUrl = n.RelatedUserId is { } related && store.User(related) is { } user ? PrimaryPhotoUrl(user) : null,
                    n.IsRead, n.CreatedAt
                }).ToList()));

        api.MapGet("/notification/summary", (HttpContext http) =>
        {
            if (Caller(http) is not { } caller) return Results.Unauthorized();
            var own = store.Notifications.Where(n => n.UserId == caller.Id).ToList();
            return Results.Ok(new { UnreadCount = own.Count(n => !n.IsRead), TotalCount = own.Count });
        });

        api.MapPut("/notification/{id:int}/read", (HttpContext http, int id) =>
        {
            if (Caller(http) is not { } caller) return Results.Unauthorized();
            var notification = store.Notifications.FirstOrDefault(n => n.Id == id && n.UserId == caller.Id);
            if (notification == null) return Results.NotFound();
            notification.IsRead = true;
            return Results.NoContent();
        });

        api.MapPost("/abusereport", (HttpContext http, ReportBody body) =>
        {
            if (Caller(http) is not { } caller) return Results.Unauthorized();
            if (store.User(body.ReportedUserId) == null) return Results.NotFound();
            var report = new AbuseReportRecord(store.NextId(), caller.Id, body.ReportedUserId, body.Reason, "Pending", DateTime.UtcNow);
            store.AbuseReports.Add(report);
            return Results.Ok(report);
        });

        api.MapPost("/clientlog", (List<ClientLogRecord> entries) =>
        {
            store.ClientLogs.AddRange(entries);
            entries.ForEach(e => Print($"CLIENT {e.Level} {e.Source}: {e.Message}"));
            return Results.Ok(new { received = entries.Count });
        });

        TestData.Map(api, store, Caller);
        return app;
    }
}

public record LoginBody(string? Email, string? Password);
public record EmailBody(string? Email);
public record ResetBody(string? Token, string? NewPassword, string? ConfirmPassword);
public record PhotoBody(string? PhotoBase64, bool IsPrimary);
public record ValueBody(int CategoryId, int Value);
public record RatingsBody(int RatedUserId, List<ValueBody>? Ratings);
public record ReportBody(int ReportedUserId, string? Reason);

public record RegisterBody(string Name, string Email, string Password, int YearOfBirth, string? Gender, string? GenderPreference,
    string? State, string? City, double Latitude, double Longitude, string? Bio, string? PhotoBase64,
    string? Instagram, string? Facebook, string? Snapchat, string? TikTok, string? Twitter, string? LinkedIn, string? PhoneNumber, string? InviteCode);

public record ProfileBody(int YearOfBirth, string? Gender, string? Race, string? GenderPreference, string? State, string? City,
    double Latitude, double Longitude, string? Bio, string? Instagram, string? Facebook, string? Snapchat, string? TikTok,
    string? Twitter, string? LinkedIn, string? PhoneNumber);
