/*
 * Tests the record types' derived properties and JSON defaults without a server. The checks cover
 * Room's member list, a Message's display text and file type, a Feed missing newer fields, and
 * TrustedServer.Normalize.
 */
using LorviVex;
using Xunit;

public class RecordsTests
{
    [Fact]
    public void RoomSplitsMembersAndInviteesDroppingEmptyEntries()
    {
        // The seventh argument is a comma list whose empty entries are dropped. An empty eighth
        // argument gives no invitees.
        var room = new Room("r1", "Seară", "mara", 0, 0, 0, "mara,,alex,", "");
        Assert.Equal(["mara", "alex"], room.People);
        Assert.Empty(room.Invited);
    }

    [Fact]
    public void BuzzShowsItsThemeCaptionOnlyForAThemedBuzz()
    {
        var buzz = new Message(1, "mara", "alex", "BUZZ!!!", 0, "", 0, BuzzTheme: 3);
        // A BUZZ!!! body with a non-zero theme shows BUZZ • with the theme's caption. Theme 0
        // shows the raw body, and any other body is shown as it is.
        Assert.Equal("BUZZ • " + BuzzArt.Caption(3), buzz.DisplayText);
        Assert.Equal("BUZZ!!!", (buzz with { BuzzTheme = 0 }).DisplayText);
        Assert.Equal("salut", (buzz with { Body = "salut" }).DisplayText);
    }

    [Fact]
    public void FileTypeIsTheAttachmentExtensionOrNull()
    {
        var message = new Message(1, "mara", "alex", "Fișier", 0, "raport.final.pdf", 10);
        // The text after the last dot is taken, so raport.final.pdf gives pdf. An empty FileName
        // gives null.
        Assert.Equal("pdf", message.FileType);
        Assert.Null((message with { FileName = "" }).FileType);
    }

    [Fact]
    public void FeedWithoutTheNewFieldsKeepsUsableDefaults()
    {
        var json = """{"contacts":[],"messages":[],"status":"Online","face":0,"photo":null,"groups":[],"rooms":[{"id":"7","title":"T","owner":"mara","scene":0,"since":0,"seen":0,"joined":true,"members":"mara","pending":""}],"call":null,"admin":false,"revisions":[],"cursor":0}""";
        // Web defaults read the camelCase names. Members the JSON lacks, such as display, pinned
        // and receipts, keep the record's defaults: "", an empty list and true.
        var feed = System.Text.Json.JsonSerializer.Deserialize<Feed>(json, new System.Text.Json.JsonSerializerOptions(System.Text.Json.JsonSerializerDefaults.Web))!;
        Assert.True(feed.Rooms[0].Joined);
        Assert.Equal("", feed.Display);
        Assert.Empty(feed.Pinned);
        Assert.True(feed.Receipts);
    }

    /// <summary>
    /// Both spellings must normalize alike. Scheme and host case, surrounding spaces, the default
    /// port 443 and the trailing slash make no difference.
    /// </summary>
    [Theory]
    [InlineData("HTTP://127.0.0.1:5191", "http://127.0.0.1:5191/")]
    [InlineData(" https://Api.Messenger.example:443/ ", "https://api.messenger.example/")]
    public void TrustedServerNormalizeMatchesTwoSpellingsOfOneServer(string typed, string saved) =>
        Assert.Equal(TrustedServer.Normalize(saved), TrustedServer.Normalize(typed));
}
