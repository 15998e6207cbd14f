/*
 * Drives the stub server through Client, starting each test from two newly signed-up friends, and
 * checks a photo-only post, watch-party invite counts and the voice chat after leaving. Every
 * account name is unique because all tests in the collection share one stub server.
 */
using LorviVex;
using Xunit;

/// <summary>A post's photo, watch-party invitations and leaving a party, as the social page and the party window call the stub.</summary>
[Collection("stub")]
public sealed class SocialTests(StubServer stub)
{
    [Fact]
    public async Task APostWithOnlyAPictureShowsItsPhotoToFriends()
    {
        var (mara, alex) = await stub.Pair("s25_photo_mara", "s25_photo_alex");
        byte[] image = [0xFF, 0xD8, 0xFF, 0xE0, 1, 2, 3, 0xFF, 0xD9];
        long id = (await mara.Publish("", false, image)).Id;
        var post = (await alex.Social("social-feed")).Posts!.Single(p => p.Id == id);
        // An empty text with Photo set means the picture alone made the post.
        Assert.Equal(("", true), (post.Text, post.Photo));
        Assert.Equal(image, await alex.SocialPhoto(id));
    }

    [Fact]
    public async Task AFriendInvitedOnWatchStartIsCountedUntilItJoinsOrThePartyEnds()
    {
        var (mara, alex) = await stub.Pair("s25_invite_mara", "s25_invite_alex");
        var ioana = await stub.SignUp("s25_invite_ioana");
        var dan = await stub.SignUp("s25_invite_dan");
        await stub.Friends(mara, ioana);
        string room = (await mara.Social("watch-start", guests: [alex.Me!, ioana.Me!, dan.Me!], clip: "yt:dQw4w9WgXcQ")).Party!.Room;
        // Dan is not Mara's friend, so his invite is not counted: (1, 1, 0).
        Assert.Equal((1, 1, 0), ((await alex.Sync(0)).WatchInvites, (await ioana.Sync(0)).WatchInvites, (await dan.Sync(0)).WatchInvites));
        await alex.Social("watch-view", room: room);
        // Viewing the room counts as joining, so Alex's pending invite clears.
        Assert.Equal(0, (await alex.Sync(0)).WatchInvites);
        await mara.Social("watch-leave", room: room);
        // Mara started the party, so her leaving ends it and clears Ioana's invite.
        Assert.Equal(0, (await ioana.Sync(0)).WatchInvites);
    }

    [Fact]
    public async Task LeavingAWatchPartyLeavesItsVoiceChat()
    {
        var (mara, alex) = await stub.Pair("s25_leave_mara", "s25_leave_alex");
        string room = (await mara.Social("watch-start", clip: "yt:dQw4w9WgXcQ")).Party!.Room;
        await mara.Social("watch-voice-join", voice: ["km"], room: room);
        await alex.Social("watch-voice-join", voice: ["ka"], room: room);
        await alex.Social("watch-leave", room: room);
        // Alex never called a voice leave, yet Mara's poll finds nobody left in the voice chat.
        Assert.Empty((await mara.Social("watch-voice-poll", voice: ["km"], room: room)).Voice!);
    }
}
