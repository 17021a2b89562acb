/*
 * A bindable row model whose only change notification is for the profile image, which can be
 * filled in after the row is bound. The social and phone helpers turn the optional handles into
 * visibility flags and profile links.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Cyrirel.Models;

/// <summary>
/// One row of the Friends page: a friend, a pending request or a search result.
/// </summary>
public class FriendViewModel : INotifyPropertyChanged
{
    private ImageSource? _profileImageSource;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Unlike ProfileImageSource, these plain properties raise no PropertyChanged, so a value
    /// changed after binding is not shown.
    /// </summary>
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Gender { get; set; } = string.Empty;
    public string Bio { get; set; } = string.Empty;
    public int Age { get; set; }
    public string? PhotoUrl { get; set; }
    public bool IsFriend { get; set; }
    public int RequestId { get; set; }
    public string? RequestType { get; set; }
    public string ActionButtonText { get; set; } = string.Empty;
    public Color? ActionButtonColor { get; set; }
    public string? Instagram { get; set; }
    public string? Facebook { get; set; }
    public string? Snapchat { get; set; }
    public string? TikTok { get; set; }
    public string? Twitter { get; set; }
    public string? LinkedIn { get; set; }
    public string? PhoneNumber { get; set; }

    /// <summary>
    /// Photos are downloaded after the row is shown, so a change is announced to the binding.
    /// </summary>
    public ImageSource? ProfileImageSource
    {
        get => _profileImageSource;
        set
        {
            _profileImageSource = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Only null and empty count as missing, so a handle made only of whitespace still reports
    /// true.
    /// </summary>
    public bool HasInstagram => !string.IsNullOrEmpty(Instagram);
    public bool HasFacebook => !string.IsNullOrEmpty(Facebook);
    public bool HasSnapchat => !string.IsNullOrEmpty(Snapchat);
    public bool HasPhoneNumber => !string.IsNullOrEmpty(PhoneNumber);
    /// <summary>
    /// The handle is appended to the site path as it stands, without escaping, and a null handle
    /// leaves only the bare path.
    /// </summary>
    public string InstagramUrl => $"https://instagram.com/{Instagram}";
    public string FacebookUrl => $"https://facebook.com/{Facebook}";
    public string SnapchatUrl => $"https://snapchat.com/add/{Snapchat}";

    /// <summary>
    /// CallerMemberName fills in the calling property's name, so the setter above reports
    /// ProfileImageSource.
    /// </summary>
    private void OnPropertyChanged([CallerMemberName] string? propertyName = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
