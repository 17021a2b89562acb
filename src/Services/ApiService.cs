using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace Cyrirel.Services;

public class ApiResult<T>
{
    public bool IsSuccess { get; set; }
    public T? Data { get; set; }
    public string? ErrorMessage { get; set; }
}

/// <summary>
/// The one client of the app's web API. Typed calls answer null when the server answers 401 or 404
/// and throw HttpRequestException on any other failed status; network failures and time-outs
/// throw as HttpClient does.
/// </summary>
public class ApiService
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _httpClient;

    public ApiService(IConfigurationService configurationService)
    {
        _httpClient = new HttpClient { BaseAddress = new Uri(configurationService.ApiBaseUrl) };
    }

    public void SetAuthToken(string token) =>
        _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);

    public async Task<T?> GetAsync<T>(string endpoint) =>
        await ReadAsync<T>(await _httpClient.GetAsync(Resolve(endpoint)));

    public async Task<TResponse?> PostAsync<TRequest, TResponse>(string endpoint, TRequest data) =>
        await ReadAsync<TResponse>(await _httpClient.PostAsJsonAsync(Resolve(endpoint), data, JsonOptions));

    public async Task<TResponse?> PutAsync<TRequest, TResponse>(string endpoint, TRequest data) =>
        await ReadAsync<TResponse>(await _httpClient.PutAsJsonAsync(Resolve(endpoint), data, JsonOptions));

    public async Task<bool> PostAsync(string endpoint) =>
        (await _httpClient.PostAsync(Resolve(endpoint), null)).IsSuccessStatusCode;

    public async Task PutAsync(string endpoint, object body) =>
        (await _httpClient.PutAsJsonAsync(Resolve(endpoint), body, JsonOptions)).EnsureSuccessStatusCode();

    public async Task<bool> DeleteAsync(string endpoint) =>
        (await _httpClient.DeleteAsync(Resolve(endpoint))).IsSuccessStatusCode;

    /// <summary>
    /// Never throws for a failed status: the server's own message comes back in ErrorMessage.
    /// </summary>
    public async Task<ApiResult<TResponse>> PostWithErrorAsync<TRequest, TResponse>(string endpoint, TRequest data)
    {
        var response = await _httpClient.PostAsJsonAsync(Resolve(endpoint), data, JsonOptions);
        if (response.IsSuccessStatusCode)
        {
            return new ApiResult<TResponse> { IsSuccess = true, Data = await DeserializeAsync<TResponse>(response) };
        }

        var body = await response.Content.ReadAsStringAsync();
        try
        {
            return new ApiResult<TResponse> { ErrorMessage = JsonDocument.Parse(body).RootElement.GetProperty("message").GetString() };
        }
        catch (Exception)
        {
            return new ApiResult<TResponse> { ErrorMessage = string.IsNullOrEmpty(body) ? response.ReasonPhrase : body };
        }
    }

    /// <summary>
    /// The server root, e.g. "http://localhost:5183/", to which "/api/…" paths are joined.
    /// </summary>
    public string GetBaseUrl() => new Uri(_httpClient.BaseAddress!, "/").ToString();

    public string GetStaticFileBaseUrl() => GetBaseUrl().TrimEnd('/');

    // "/profile/me" and "profile/me" both resolve under the API base.
    private static string Resolve(string endpoint) => endpoint.TrimStart('/');

    private static async Task<T?> ReadAsync<T>(HttpResponseMessage response)
    {
        if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.NotFound)
        {
            return default;
        }

        response.EnsureSuccessStatusCode();
        return await DeserializeAsync<T>(response);
    }

    private static async Task<T?> DeserializeAsync<T>(HttpResponseMessage response)
    {
        var body = await response.Content.ReadAsStringAsync();
        return string.IsNullOrEmpty(body) ? default : JsonSerializer.Deserialize<T>(body, JsonOptions);
    }
}
