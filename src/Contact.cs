/*
 * Immutable value records for contact groups and contacts; Alias defaults to empty, so a contact
 * with neither nickname nor alias shows its Id.
 */
namespace LorviVex;

/// <summary>
/// Groups are keyed by a numeric Id.
/// </summary>
public record ContactGroup(
    long Id,
    string Title);

/// <summary>
/// An immutable snapshot of one contact row; it does not implement INotifyPropertyChanged.
/// </summary>
public record Contact(
    string Id,
    string State,
    string Status,
    bool Online,
    int Face,
    long Seen,
    long Read,
    bool Writing,
    string Photo,
    int Scene,
    bool CanSeeMe,
    long Folder,
    string Nickname,
    bool Favorite,
    string Alias = "",
    PeerFlags Flags = PeerFlags.None)
{
    /// <summary>Shows the nickname first, then the alias, and last the Id.</summary>
    public string Display => string.IsNullOrEmpty(Nickname)
        ? (string.IsNullOrEmpty(Alias) ? Id : Alias)
        : Nickname;

    /// <summary>Hidden from the list is the same switch as CanSeeMe, which ToggleVisibility flips.</summary>
    public bool Hidden => !CanSeeMe;
}

[Flags] public enum PeerFlags { None = 0, Verified = 1 }
