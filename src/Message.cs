/*
 * Defines immutable message and room records; a message shows a themed caption in place of a buzz
 * body, and a room stores members and invitees as comma-joined strings, split anew on each read.
 */
namespace LorviVex;

public record Message(long Id, string From, string To, string Body, long Time, string FileName, long Size,
    int BuzzTheme = 0, MessageStyle? Style = null, long Reply = 0,
    bool Edited = false, bool Deleted = false, bool Pinned = false, bool Star = false, string Reactions = "", string? KeyTag = null, string? Digest = null,
    bool Locked = false, string? Wire = null, string? OriginalFile = null)
{
    /// <summary>Text to show: a BUZZ! by its caption, else the Body.</summary>
    public string DisplayText =>
        Body == "BUZZ!!!" && BuzzTheme != 0 ? "BUZZ • " + BuzzArt.Caption(BuzzTheme) : Body;

    /// <summary>Local send time, for example "05.03.2026 14:07".</summary>
    public string TimeText => DateTimeOffset.FromUnixTimeMilliseconds(Time).LocalDateTime.ToString("dd.MM.yyyy HH:mm");
    /// <summary>The quoted text of the message this one replies to, when the server sends it.</summary>
    public string? ReplyText { get; init; }
    /// <summary>The text before the last edit, when the server sends it.</summary>
    public string? EditText { get; init; }
    /// <summary>An attachment's extension without the dot; null without an attachment.</summary>
    public string? FileType => string.IsNullOrEmpty(FileName) ? null : System.IO.Path.GetExtension(FileName).TrimStart('.');
    public InviteState Invite { get; init; }
}

public enum InviteState { None, Cancelled }

public record Room(string Id, string Title, string Owner, int Scene, long Since, long Seen, string Members, string Pending)
{
    /// <summary>
    /// Empty entries drop out: "a,,b" yields two names, "" yields none.
    /// </summary>
    public string[] People => Members.Split(',', StringSplitOptions.RemoveEmptyEntries);
    public string[] Invited => Pending.Split(',', StringSplitOptions.RemoveEmptyEntries);
    /// <summary>Whether the signed-in user is a member, not only invited; the server sets it.</summary>
    public bool Joined { get; init; }
}
