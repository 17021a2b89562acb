// Stand-in for the app's web API: the test-data routes the Settings page calls.
namespace ApiStandIn;

public static class TestData
{
    private static readonly (string Word, string Gender, string State, string City)[] Testers =
    {
        ("one", "Male", "California", "Los Angeles"), ("two", "Female", "New York", "New York City"),
        ("three", "Male", "Texas", "Austin"), ("four", "Female", "Florida", "Miami"),
        ("five", "Other", "Illinois", "Chicago"), ("six", "Female", "Washington", "Seattle"),
        ("seven", "Male", "Colorado", "Denver"), ("eight", "Female", "Georgia", "Atlanta"),
        ("nine", "Male", "Oregon", "Portland"), ("ten", "Female", "Massachusetts", "Boston"),
    };

    public static string EmailOf(string word) => $"tester.{word}@demo.example";

    public static void Map(RouteGroupBuilder api, Store store, Func<HttpContext, UserRecord?> caller)
    {
        // Ten test users with self ratings and some ratings among them; a second run adds nobody twice.
        api.MapPost("/testdata/seed", () =>
        {
            var created = new List<UserRecord>();
            foreach (var (word, gender, state, city) in Testers.Where(t => store.Users.All(u => u.Email != EmailOf(t.Word))))
            {
                var user = new UserRecord
                {
                    Id = store.NextId(), Name = $"Tester {char.ToUpper(word[0])}{word[1..]}", Email = EmailOf(word),
                    PasswordHash = Store.HashPassword(ApiServer.TestPassword), YearOfBirth = DateTime.UtcNow.Year - 20 - created.Count * 3,
                    Gender = gender, State = state, City = city, Bio = $"Test user {word}", HasAgreedToDisclaimer = true, IsTestUser = true,
                    Instagram = $"tester_{word}", PhoneNumber = $"+1555000{created.Count:D4}"
                };
                store.Users.Add(user);
                store.SelfRatings.Add(new SelfRatingRecord
                {
                    Id = store.NextId(), UserId = user.Id, CreatedAt = DateTime.UtcNow,
                    Values = store.Categories.ToDictionary(c => c.Id, c => 4 + (user.Id + c.Id) % 6)
                });
                created.Add(user);
            }

            // Each new tester rates the one created before it.
            for (var i = 1; i < created.Count; i++)
            {
                store.Ratings.Add(new RatingRecord(store.NextId(), created[i].Id, created[i - 1].Id, DateTime.UtcNow,
                    store.Categories.ToDictionary(c => c.Id, c => 3 + (i + c.Id) % 8)));
            }

            return Results.Ok(new { created = created.Count });
        });

        // Removes the test users and everything that refers to them.
        api.MapDelete("/testdata/clear", () =>
        {
            var ids = store.Users.Where(u => u.IsTestUser).Select(u => u.Id).ToHashSet();
            store.Users.RemoveAll(u => ids.Contains(u.Id));
            foreach (var token in store.Tokens.Where(t => ids.Contains(t.Value)).Select(t => t.Key).ToList())
                store.Tokens.Remove(token);
            store.SelfRatings.RemoveAll(s => ids.Contains(s.UserId));
            store.Ratings.RemoveAll(r => ids.Contains(r.RaterId) || ids.Contains(r.RatedUserId));
            store.FriendRequests.RemoveAll(r => ids.Contains(r.SenderId) || ids.Contains(r.ReceiverId));
            store.Notifications.RemoveAll(n => ids.Contains(n.UserId) || n.RelatedUserId is { } related && ids.Contains(related));
            store.AbuseReports.RemoveAll(r => ids.Contains(r.ReporterId) || ids.Contains(r.ReportedUserId));
            store.ResetTokens.RemoveAll(t => ids.Contains(t.UserId));
            return Results.Ok(new { removed = ids.Count });
        });

        api.MapGet("/testdata/check-users", () =>
        {
            var testers = store.Users.Where(u => u.IsTestUser).ToList();
            return Results.Json($"Users: {store.Users.Count}\nTest users: {testers.Count}"
                + string.Concat(testers.Select(u => $"\n• {u.Name} <{u.Email}> {u.Gender}")));
        });

        api.MapGet("/testdata/debug-next-profile", (HttpContext http) =>
        {
            if (caller(http) is not { } me) return Results.Unauthorized();
            var next = store.NextToRate(me);
            return Results.Json($"Users: {store.Users.Count}\nRated by you: {store.Ratings.Count(r => r.RaterId == me.Id)}\n"
                + $"Your preference: {me.GenderPreference}\nNext profile: {(next == null ? "none" : $"{next.Name} (#{next.Id})")}");
        });
    }
}
