/*
 * StartPolling first stops any earlier loop, so only one runs at a time. The loop polls at once
 * and then on each tick of the timer until its token is cancelled. Each count is compared with the
 * last one seen.
 */
using Cyrirel.Models;
using Cyrirel.Services;

namespace Cyrirel.Views;

/// <summary>
/// Polls the unread notification count every 30 seconds while started and raises
/// UnreadCountChanged when a poll sees the count change.
/// </summary>
public class NotificationService
{
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(30);
    private readonly ApiService _apiService;
    private CancellationTokenSource? _polling;
    /// <summary>
    /// Null until the first successful poll, so that poll always raises the event, even for zero.
    /// The value is kept across a stop and a later start.
    /// </summary>
    private int? _lastUnreadCount;

    public event EventHandler<int>? UnreadCountChanged;

    public NotificationService(ApiService apiService)
    {
        _apiService = apiService;
    }

    public void StartPolling()
    {
        StopPolling();
        _polling = new CancellationTokenSource();
        _ = PollAsync(_polling.Token);
    }

    public void StopPolling()
    {
        _polling?.Cancel();
        _polling = null;
    }

    public async Task<int> GetUnreadCountAsync()
    {
        var summary = await _apiService.GetAsync<NotificationSummary>("notification/summary");
        // A 401 or 404 from the API comes back as a null summary and so reads as zero unread.
        return summary?.UnreadCount ?? 0;
    }

    private async Task PollAsync(CancellationToken cancellation)
    {
        using var timer = new PeriodicTimer(PollInterval);
        try
        {
            do
            {
                try
                {
                    var unreadCount = await GetUnreadCountAsync();
                    // Checked after the await, so a loop that was stopped while its request was in
                    // flight raises nothing.
                    if (!cancellation.IsCancellationRequested && unreadCount != _lastUnreadCount)
                    {
                        _lastUnreadCount = unreadCount;
                        UnreadCountChanged?.Invoke(this, unreadCount);
                    }
                }
                catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
                {
                    // The next poll tries again.
                }
            }
            while (await timer.WaitForNextTickAsync(cancellation));
        }
        catch (OperationCanceledException)
        {
        }
    }
}
