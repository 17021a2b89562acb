/*
 * Shapes of the notification, friend request and abuse report data exchanged with the web API.
 */
namespace Cyrirel.Models;

public class Notification
{
    public int Id { get; set; }
    public string Title { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public string? Type { get; set; }
    public string? RelatedUserPhotoUrl { get; set; }
    public bool IsRead { get; set; }
    public DateTime CreatedAt { get; set; }
}

public class NotificationSummary
{
    /// <summary>
    /// Read by the unread-count poll, which treats a missing summary as zero.
    /// </summary>
    public int UnreadCount { get; set; }
}

public class FriendRequestsResponse
{
    /// <summary>
    /// Both lists start empty, so a response that omits one deserialises to an empty list instead
    /// of null.
    /// </summary>
    public List<FriendRequest> Received { get; set; } = new();
    public List<FriendRequest> Sent { get; set; } = new();
}

public class FriendRequest
{
    public int Id { get; set; }
    public string Status { get; set; } = string.Empty;
    public UserBasicInfo OtherUser { get; set; } = new();
}

public class CreateAbuseReportRequest
{
    public int ReportedUserId { get; set; }
    public string? Reason { get; set; }
}

public class AbuseReport
{
    public int Id { get; set; }
    public string Status { get; set; } = string.Empty;
}
