using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using ApiStandIn;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using PhoneStandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

/// <summary>
/// Each test gets a fresh API stand-in in this process and a fresh phone that starts the app.
/// </summary>
public abstract class AppTest : IDisposable
{
    private readonly StringWriter _apiOutput = new();
    private readonly StringWriter _phoneOutput = new();
    private Phone? _phone;

    protected AppTest()
    {
        Api = ApiServer.Start(TextWriter.Synchronized(_apiOutput));
        Http = new HttpClient { BaseAddress = new Uri(ApiServer.Url + "/api/") };
    }

    protected WebApplication Api { get; }
    protected HttpClient Http { get; }
    protected Store Store => Api.Services.GetRequiredService<Store>();
    protected Phone Phone => _phone ??= Phone.Start(TextWriter.Synchronized(_phoneOutput));

    /// <summary>
    /// Starts the app on a phone whose secure storage already holds these values.
    /// </summary>
    protected void StartWith(params (string Key, string Value)[] stored)
    {
        var storage = new MemorySecureStorage();
        foreach (var (key, value) in stored)
        {
            storage.SetAsync(key, value).Wait();
        }

        _phone = Phone.Start(TextWriter.Synchronized(_phoneOutput), storage);
    }

    /// <summary>
    /// What the API and the phone printed (reset links, OPEN and DIAL lines).
    /// </summary>
    protected string ApiPrinted => _apiOutput.ToString();
    protected string PhonePrinted => _phoneOutput.ToString();

    public void Dispose()
    {
        Http.Dispose();
        Api.StopAsync().GetAwaiter().GetResult();
        ((IDisposable)Api).Dispose();
    }

    protected void See(string text, double seconds = 10) =>
        Assert.True(Phone.Wait(text, seconds), $"not seen: {text}\n{Phone.Dialog}\n{Phone.Screen()}");

    protected void NotSee(string text) => Assert.DoesNotContain(text, Phone.Screen());

    /// <summary>
    /// Waits until the text has left the screen.
    /// </summary>
    protected void Gone(string text)
    {
        for (var tries = 0; tries < 200 && Phone.Screen().Contains(text); tries++)
        {
            Thread.Sleep(50);
        }

        NotSee(text);
    }

    /// <summary>
    /// Waits for a dialog holding text, then answers it.
    /// </summary>
    protected string Answer(string text, string? answer = "OK")
    {
        See(text);
        var dialog = Phone.Dialog!;
        Assert.Contains(text, dialog);
        Phone.Answer(answer);
        return dialog;
    }

    /// <summary>
    /// Registers a user through the API's own route; the disclaimer is agreed unless told not to.
    /// </summary>
    protected async Task<(int Id, string Token)> UserAsync(string name, string gender = "Female", string preference = "Everyone",
        bool agreed = true, string? instagram = null, string? phone = null)
    {
        var response = await Http.PostAsJsonAsync("auth/register", new
        {
            Name = name, Email = EmailOf(name), Password = "Passw0rd!", YearOfBirth = DateTime.UtcNow.Year - 30,
            Gender = gender, GenderPreference = preference, State = "Texas", City = "Austin", Bio = $"Bio of {name}",
            Instagram = instagram, PhoneNumber = phone, InviteCode = "WELCOME"
        });
        var auth = await response.Content.ReadFromJsonAsync<JsonElement>();
        var result = (auth.GetProperty("user").GetProperty("id").GetInt32(), auth.GetProperty("token").GetString()!);
        if (agreed)
        {
            await AsAsync(result.Item2, HttpMethod.Post, "auth/agree-disclaimer");
        }

        return result;
    }

    protected static string EmailOf(string name) => $"{name.Replace(' ', '.').ToLowerInvariant()}@example.com";

    protected async Task<HttpResponseMessage> AsAsync(string token, HttpMethod method, string path, object? body = null)
    {
        using var request = new HttpRequestMessage(method, path) { Content = body == null ? null : JsonContent.Create(body) };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return await Http.SendAsync(request);
    }

    protected Task RateAsync(string token, int userId, params int[] values) => AsAsync(token, HttpMethod.Post, "flexiblerating",
        new { RatedUserId = userId, Ratings = values.Select((v, i) => new { CategoryId = i + 1, Value = v }) });

    protected Task SelfRateAsync(string token, params int[] values) => AsAsync(token, HttpMethod.Post, "selfrating",
        new { Ratings = values.Select((v, i) => new { CategoryId = i + 1, Value = v }) });

    /// <summary>
    /// Starts the app and logs in through the login page.
    /// </summary>
    protected void LogIn(string name, string password = "Passw0rd!", string arrival = "Rate this user")
    {
        See("Forgot Password?");
        Phone.Type("EmailEntry", EmailOf(name));
        Phone.Type("PasswordEntry", password);
        Phone.Tap("LoginButton");
        See(arrival);
    }

    /// <summary>
    /// Logs in a user with nobody left to rate, and answers the Rate tab's end-of-list alert.
    /// </summary>
    protected void LogInAlone(string name)
    {
        LogIn(name, arrival: "That's all folks!");
        Answer("All caught up!", "Got it!");
    }
}
