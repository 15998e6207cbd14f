/*
 * Validates clip links, profile fields and message styles against fixed rules. ClipLink.Parse
 * turns an https link into a provider-prefixed id by host and path shape, then rechecks it with
 * Valid, so any malformed id becomes an empty string. ProfileInfo.ForFriend blanks fields whose
 * share flag is off, and each Valid bounds lengths, characters or menu choices.
 */
using System.Text.RegularExpressions;
using System.Web;

namespace LorviVex;

public static class TextRules
{
    /// <summary>The text as it is saved from an input: trimmed of surrounding whitespace.</summary>
    public static string ActiveText(this string text) => text.Trim();
}

/// <summary>Recognise a clip address and pull the provider and video id out of it.</summary>
public static class ClipLink
{
    /// <summary>
    /// Whole-string anchors: a yt id is exactly 11 letters, digits, underscores or hyphens, and a
    /// tt id is 15 to 22 digits.
    /// </summary>
    public static bool Valid(string s) =>
        Regex.IsMatch(s, @"\A(yt:[a-zA-Z0-9_-]{11}|tt:[0-9]{15,22})\z");

    /// <summary>Return "yt:id" or "tt:id" for a link, or "" when the link is anything else. Links are matched by
    /// host so a page lookalike cannot pass itself off as the site it imitates.</summary>
    public static string Parse(string text)
    {
        if (!Uri.TryCreate(text.Trim(), UriKind.Absolute, out var u) || u.Scheme != "https"
            || !u.IsDefaultPort || u.UserInfo != "") return "";
        var path = u.AbsolutePath.Trim('/').Split('/');
        // If the query lacks v or modal_id, the indexer yields null and raw becomes just the
        // prefix, which Valid rejects.
        var raw = u.Host switch
        {
            "youtu.be" when path.Length == 1 => "yt:" + path[0],
            "www.youtube.com" or "youtube.com" or "m.youtube.com"
                when path is ["watch"] => "yt:" + HttpUtility.ParseQueryString(u.Query)["v"],
            "www.youtube.com" or "youtube.com" or "m.youtube.com"
                when path is ["shorts" or "embed" or "live", var id] => "yt:" + id,
            "www.tiktok.com" or "tiktok.com" or "m.tiktok.com"
                when path is [_, "video", var id] => "tt:" + id,
            "www.tiktok.com" or "tiktok.com" or "m.tiktok.com"
                when u.Query.Contains("modal_id=") => "tt:" + HttpUtility.ParseQueryString(u.Query)["modal_id"],
            _ => "",
        };
        return Valid(raw) ? raw : "";
    }
}

/// <summary>What you choose to show of yourself. A friend sees the first name and last name only when ShareName
/// is on; nickname and note sit behind ShareAlias and ShareAbout.</summary>
public sealed record ProfileInfo(
    string FirstName = "",
    string LastName = "",
    string Alias = "",
    string About = "",
    bool ShareName = false,
    bool ShareAlias = true,
    bool ShareAbout = false,
    bool SharePhoto = true)
{
    /// <summary>Whose profile this is, with that user's status, presence and avatar face.</summary>
    public string Me { get; init; } = "";
    public string Status { get; init; } = "";
    public bool Online { get; init; }
    public int Photo { get; init; }

    /// <summary>
    /// Hidden fields become empty, and the copy's share flags reset to their defaults except
    /// SharePhoto, which carries over.
    /// </summary>
    public ProfileInfo ForFriend() => new(
        ShareName ? FirstName : "",
        ShareName ? LastName : "",
        ShareAlias ? Alias : "",
        ShareAbout ? About : "",
        false, true, false, SharePhoto);

    public bool Valid()
    {
        static bool Single(string? s) => s != null && s.Length <= 40 && !s.Any(char.IsControl);
        // Name parts and alias allow at most 40 characters with no control characters, while About
        // allows 300 and permits only line breaks among control characters.
        return Single(FirstName) && Single(LastName) && Single(Alias)
               && About != null && About.Length <= 300
               && !About.Any(c => char.IsControl(c) && c is not ('\n' or '\r'));
    }
}

/// <summary>Default message appearance. The client offers exactly this menu, and Valid checks a style against it.</summary>
public sealed record MessageStyle(
    string Font = "Segoe UI",
    int Size = 15,
    string Color = "#28243B",
    bool Bold = false,
    bool Italic = false,
    bool Underline = false)
{
    public static readonly string[] Fonts = ["Segoe UI", "Arial", "Calibri", "Cambria", "Comic Sans MS", "Consolas", "Georgia", "Tahoma", "Times New Roman", "Verdana"];
    public static readonly int[] Sizes = [12, 13, 14, 15, 16, 18, 20, 22, 24, 28];
    public static readonly string[] Colors = ["#28243B", "#454D5B", "#6938A2", "#914589", "#B22853", "#BA2029", "#AA4605", "#855F08",
                                              "#127046", "#007078", "#1054A0", "#353A96"];

    /// <summary>
    /// Matches are exact and case-sensitive, so "#28243b" or size 17 fails.
    /// </summary>
    public bool Valid() => Fonts.Contains(Font) && Sizes.Contains(Size) && Colors.Contains(Color);
}
