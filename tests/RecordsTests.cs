using LorviVex;
using Xunit;

public class RecordsTests
{
    [Fact]
    public void RoomSplitsMembersAndInviteesDroppingEmptyEntries()
    {
        var room = new Room("r1", "Seară", "mara", 0, 0, 0, "mara,,alex,", "");
        Assert.Equal(["mara", "alex"], room.People);
        Assert.Empty(room.Invited);
    }

    [Fact]
    public void BuzzShowsItsThemeCaptionOnlyForAThemedBuzz()
    {
        var buzz = new Message(1, "mara", "alex", "BUZZ!!!", 0, "", 0, BuzzTheme: 3);
        Assert.Equal("BUZZ • " + BuzzArt.Caption(3), buzz.DisplayText);
        Assert.Equal("BUZZ!!!", (buzz with { BuzzTheme = 0 }).DisplayText);
        Assert.Equal("salut", (buzz with { Body = "salut" }).DisplayText);
    }
}
