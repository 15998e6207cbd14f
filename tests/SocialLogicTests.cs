/*
 * Checks ClipLink.Parse, ProfileInfo's sharing and validation, and MessageStyle's validation, all
 * without a server.
 */
using LorviVex;
using Xunit;

public class SocialLogicTests
{
    /// <summary>
    /// Parse returns a prefixed id. It gives yt: with the 11-character video id from youtu.be,
    /// watch?v= or shorts links, ignoring extra query parts. It gives tt: with the 19-digit id from
    /// a TikTok video path or a modal_id parameter.
    /// </summary>
    [Theory]
    [InlineData("https://youtu.be/dQw4w9WgXcQ", "yt:dQw4w9WgXcQ")]
    [InlineData(" https://www.youtube.com/watch?v=dQw4w9WgXcQ&t=5 ", "yt:dQw4w9WgXcQ")]
    [InlineData("https://m.youtube.com/shorts/dQw4w9WgXcQ", "yt:dQw4w9WgXcQ")]
    [InlineData("https://www.tiktok.com/@someone/video/7234567890123456789", "tt:7234567890123456789")]
    [InlineData("https://tiktok.com/foryou?modal_id=7234567890123456789", "tt:7234567890123456789")]
    public void ParseTakesTheIdOfKnownLinks(string link, string id) => Assert.Equal(id, ClipLink.Parse(link));

    /// <summary>
    /// Everything else yields an empty string: plain http, an explicit port, user info, a host that
    /// only begins with a known name, a missing v parameter, an id of the wrong length, or a short
    /// TikTok id.
    /// </summary>
    [Theory]
    [InlineData("http://youtu.be/dQw4w9WgXcQ")]
    [InlineData("https://youtu.be:8443/dQw4w9WgXcQ")]
    [InlineData("https://user@youtu.be/dQw4w9WgXcQ")]
    [InlineData("https://youtube.com.evil.example/watch?v=dQw4w9WgXcQ")]
    [InlineData("https://www.youtube.com/watch?list=abc")]
    [InlineData("https://youtu.be/short")]
    [InlineData("https://www.tiktok.com/@someone/video/12345")]
    [InlineData("not a link")]
    public void ParseRejectsEverythingElse(string link) => Assert.Equal("", ClipLink.Parse(link));

    [Fact]
    public void ForFriendHidesWhatIsNotShared()
    {
        var mine = new ProfileInfo("Ana", "Pop", "ani", "despre", ShareName: false, ShareAlias: true, ShareAbout: true, SharePhoto: false);
        // With ShareName false, ForFriend blanks both names but keeps the alias and about text.
        // The expected result keeps only ShareAlias set.
        Assert.Equal(new ProfileInfo("", "", "ani", "despre", false, true, false, false), mine.ForFriend());
        var named = (mine with { ShareName = true }).ForFriend();
        Assert.Equal(("Ana", "Pop"), (named.FirstName, named.LastName));
    }

    [Fact]
    public void ProfileValidBoundsLengthsAndControlCharacters()
    {
        // 41 characters in the first field or 301 in About fails. CR and LF pass in About, while a
        // tab in Alias or a bell character in About fails.
        Assert.True(new ProfileInfo(new string('a', 40), About: "rând\r\nnou").Valid());
        Assert.False(new ProfileInfo(new string('a', 41)).Valid());
        Assert.False(new ProfileInfo(Alias: "a\tb").Valid());
        Assert.False(new ProfileInfo(About: new string('a', 301)).Valid());
        Assert.False(new ProfileInfo(About: "a\u0007").Valid());
    }

    [Fact]
    public void MessageStyleMustComeFromTheMenu()
    {
        // Only values offered by the menu pass; a colour, size or font outside that set makes
        // Valid false.
        Assert.True(new MessageStyle("Georgia", 28, "#353A96", true, true, true).Valid());
        Assert.False(new MessageStyle(Color: "#28243b").Valid());
        Assert.False(new MessageStyle(Size: 17).Valid());
        Assert.False(new MessageStyle(Font: "Wingdings").Valid());
    }
}
