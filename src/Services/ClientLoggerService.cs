/*
 * Every log call writes a line to the debug output and queues an entry under a lock. A send swaps
 * the queue out and posts that batch to the API's client log endpoint.
 */
using System.Diagnostics;

namespace Cyrirel.Services;

public interface IClientLoggerService
{
    void LogInfo(string message, string source);
    void LogDebug(string message, string source);
    void LogError(string message, Exception? exception, string source);
    void LogNavigation(string from, string to);
    Task SendLogsImmediatelyAsync();
}

/// <summary>
/// Keeps the app's log entries until they are sent to the API's client log.
/// </summary>
public class ClientLoggerService : IClientLoggerService
{
    private readonly ApiService _apiService;
    private readonly List<ClientLogEntry> _entries = new();

    public ClientLoggerService(ApiService apiService)
    {
        _apiService = apiService;
    }

    public void LogInfo(string message, string source) => Add("Info", message, source);

    public void LogDebug(string message, string source) => Add("Debug", message, source);

    /// <summary>
    /// An exception adds its type and message, so "Load failed" with an InvalidOperationException
    /// saying "bad state" becomes "Load failed (InvalidOperationException: bad state)".
    /// </summary>
    public void LogError(string message, Exception? exception, string source) =>
        Add("Error", exception == null ? message : $"{message} ({exception.GetType().Name}: {exception.Message})", source);

    public void LogNavigation(string from, string to) => Add("Navigation", $"{from} -> {to}", "Navigation");

    public async Task SendLogsImmediatelyAsync()
    {
        List<ClientLogEntry> batch;
        // Copying and clearing under the same lock as Add means an entry logged during the post
        // goes into the next batch instead of being lost or sent twice.
        lock (_entries)
        {
            batch = _entries.ToList();
            _entries.Clear();
        }

        if (batch.Count == 0)
        {
            return;
        }

        // The batch has already left the queue, so if the post fails it is not re-queued, and only
        // the debug line below records the failure.
        try
        {
            await _apiService.PostAsync<List<ClientLogEntry>, object>("clientlog", batch);
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"Sending client logs failed: {ex.Message}");
        }
    }

    private void Add(string level, string message, string source)
    {
        Debug.WriteLine($"[{level}] {source}: {message}");
        lock (_entries)
        {
            _entries.Add(new ClientLogEntry(DateTime.UtcNow, level, source, message));
        }
    }
}

public record ClientLogEntry(DateTime Timestamp, string Level, string Source, string Message);
