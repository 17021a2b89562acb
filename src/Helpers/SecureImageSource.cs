namespace Cyrirel.Helpers;

/// <summary>
/// Loads images from the API, which only serves them to a signed-in caller.
/// </summary>
public static class SecureImageSource
{
    private static readonly HttpClient HttpClient = new();

    /// <summary>
    /// An http(s) URL is downloaded with the stored token and comes back as a stream image, or
    /// null when the download fails; anything else is a local file name.
    /// </summary>
    public static async Task<ImageSource?> FromUrlAsync(string url)
    {
        if (!url.StartsWith("http://") && !url.StartsWith("https://"))
        {
            return ImageSource.FromFile(url);
        }

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            var token = await SecureStorage.GetAsync("auth_token");
            if (!string.IsNullOrEmpty(token))
            {
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            }

            using var response = await HttpClient.SendAsync(request);
            if (!response.IsSuccessStatusCode)
            {
                return null;
            }

            var bytes = await response.Content.ReadAsByteArrayAsync();
            return ImageSource.FromStream(() => new MemoryStream(bytes));
        }
        catch (Exception)
        {
            return null;
        }
    }
}

public static class ImageHelper
{
    public static Task<ImageSource?> LoadImageFromUrl(string url) => SecureImageSource.FromUrlAsync(url);
}
