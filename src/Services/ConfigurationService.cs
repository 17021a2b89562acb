namespace Cyrirel.Services;

public interface IConfigurationService
{
    string ApiBaseUrl { get; }
}

/// <summary>
/// Points the app at its web API on this machine.
/// </summary>
public class ConfigurationService : IConfigurationService
{
    public string ApiBaseUrl => "http://localhost:5183/api/";
}
