/*
 * Exercises the server side of friends, messages, blocking, conferences, calls, posts, board
 * threads and watch parties through Client, each test on its own accounts in the shared stub. Pair
 * creates two accounts named after the test, with _a and _b suffixes. Most tests act on one client
 * and read the effect on the other through Sync, Social or Call.
 */
using System.Text;
using LorviVex;
using Xunit;

/// <summary>Each job's server half, through Client as Main, Chat and the other windows call it.</summary>
[Collection("stub")]
public sealed class ClientTests(StubServer stub)
{
    Task<(Client A, Client B)> Pair(string name) => stub.Pair(name + "_a", name + "_b");

    [Fact]
    public async Task AFriendRequestWaitsUntilItIsAccepted()
    {
        using Client a = await stub.SignUp("friend_a"), b = await stub.SignUp("friend_b");
        // A one-sided add shows on the other account as an incoming request, and messages are
        // refused until the add is returned.
        await a.Call("add", b.Me!);
        Assert.Equal("in", (await b.Sync(0)).Contacts.Single().State);
        await Assert.ThrowsAsync<Exception>(() => a.SendText(b.Me!, "salut", new MessageStyle()));
        // Adding back accepts the request and turns the state to ok.
        await b.Call("add", a.Me!);
        Assert.Equal(("friend_a", "ok"), (await b.Sync(0)).Contacts.Select(c => (c.Id, c.State)).Single());
    }

    [Fact]
    public async Task AMessageReachesThePeerWithItsEditDeleteAndFile()
    {
        var (a, b) = await Pair("message");
        using (a) using (b)
        {
            await a.SendText(b.Me!, "Bună!", new MessageStyle(Bold: true));
            // The Cursor of this first sync is passed to later syncs, which then report the edit
            // and the deletion as revisions of the sent message.
            var first = await b.Sync(0);
            var sent = first.Messages.Single();
            Assert.Equal(("message_a", "Bună!", true), (sent.From, sent.Body, sent.Style!.Bold));
            await a.Edit(b.Me!, sent, "Bună ziua!");
            Assert.Equal(("Bună ziua!", true), (await b.Sync(sent.Id, false, first.Cursor)).Revisions.Select(m => (m.Body, m.Edited)).Single());
            // Deleting keeps the message and marks its revision Deleted.
            await a.Call("delete-message", "", "", sent.Id);
            Assert.True((await b.Sync(sent.Id, false, first.Cursor)).Revisions.Single().Deleted);
            byte[] file = Encoding.UTF8.GetBytes("notițe");
            await a.UploadBytes(b.Me!, "note.txt", file);
            // A sync after the first message's id returns only the file message.
            var attached = (await b.Sync(sent.Id)).Messages.Single();
            Assert.Equal(("note.txt", file.Length), (attached.FileName, (int)attached.Size));
            Assert.Equal(file, await b.Bytes(attached));
            await a.Call("delete-message", "", "", attached.Id);
            // Both deleted messages stay in the list, each with the deleted text and no file name.
            Assert.Equal([("Mesaj șters", null), ("Mesaj șters", null)], (await b.Sync(0)).Messages.Select(m => (m.Body, (string?)m.FileName)));
        }
    }

    [Fact]
    public async Task ABlockedFriendCannotWriteUntilUnblocked()
    {
        var (a, b) = await Pair("block");
        using (a) using (b)
        {
            // Blocking takes a reason, and the blocked list then holds the friend.
            await b.Call("block", a.Me!, "spam");
            Assert.Equal(["block_a"], await b.Blocked());
            var refused = await Assert.ThrowsAsync<Exception>(() => a.SendText(b.Me!, "mă auzi?", new MessageStyle()));
            Assert.Equal("Mesajul nu poate fi trimis.", refused.Message);
            // Unblocking lets the same friend write again.
            await b.Call("unblock", a.Me!);
            await a.SendText(b.Me!, "acum da", new MessageStyle());
            Assert.Equal("acum da", (await b.Sync(0)).Messages.Single().Body);
        }
    }

    [Fact]
    public async Task AConferenceInvitesItsGuestsAndTheirMessagesReachIt()
    {
        var (a, b) = await Pair("room");
        using (a) using (b)
        {
            string id = await a.CreateRoom("Seară de film", [b.Me!]);
            var invited = (await b.Sync(0)).Rooms.Single();
            // The guest sees the room as not joined, with itself pending, until it accepts.
            Assert.Equal((id, false, "room_b"), (invited.Id, invited.Joined, invited.Pending));
            await b.Call("room-accept", id);
            Assert.Equal(["room_a", "room_b"], (await a.Sync(0)).Rooms.Single().People);
            await b.SendText(id, "vin și eu", new MessageStyle());
            // A message to the room is addressed to the room id.
            Assert.Equal(("room_b", id), (await a.Sync(0)).Messages.Select(m => (m.From, m.To)).Single());
        }
    }

    [Fact]
    public async Task ACallRingsThePeerAndRelaysTheFirstOfferAndItsAnswer()
    {
        var (a, b) = await Pair("call");
        using (a) using (b)
        {
            // The caller dials with video on; the callee sees the call as incoming, with video and
            // not yet accepted.
            var call = await a.Dial(b.Me!, true);
            var ringing = (await b.Sync(0)).Call!;
            Assert.Equal((call.Id, "call_a", false, true, false), (ringing.Id, ringing.Peer, ringing.Outgoing, ringing.Video, ringing.Accepted));
            await b.Call("call-accept", call.Id);
            // Both pages offer through "link"; the first offer stands and each side is handed the other's description once.
            await a.Call("call-invite", call.Id, "oferta a");
            await b.Call("call-invite", call.Id, "oferta b");
            var caller = (await a.Sync(0)).Call!;
            // The caller receives no description, because the callee's later offer is not relayed.
            Assert.Equal((true, null), (caller.Accepted, caller.Description));
            Assert.Equal("oferta a", (await b.Sync(0)).Call!.Description);
            await b.Call("call-answer", call.Id, "raspuns");
            // The answer reaches the caller as its description.
            Assert.Equal("raspuns", (await a.Sync(0)).Call!.Description);
            await b.Call("call-end", call.Id);
            // After the callee ends the call, the caller's sync shows no call.
            Assert.Null((await a.Sync(0)).Call);
        }
    }

    [Fact]
    public async Task PostsAndMomentsReachFriendsWhoLikeThem()
    {
        var (a, b) = await Pair("social");
        using (a) using (b)
        {
            await a.Publish("Seară de film? 🍿", true, null);
            long post = (await a.Publish("Cine joacă Sudoku?", false, null)).Id;
            // The friend's feed lists posts newest first, each with its moment flag.
            Assert.Equal([("Cine joacă Sudoku?", false), ("Seară de film? 🍿", true)], (await b.Social("social-feed")).Posts!.Select(p => (p.Text, p.Moment)));
            await b.Social("social-like", post);
            var liked = (await a.Social("social-feed")).Posts!.First(p => p.Id == post);
            // The author sees one like but Liked false, because the like came from the friend.
            Assert.Equal((1, false), (liked.Likes, liked.Liked));
        }
    }

    [Fact]
    public async Task ABoardMoveIsReadBackByBothPlayers()
    {
        var (a, b) = await Pair("board");
        using (a) using (b)
        {
            // Board data is sent as mail whose content type names the kind and the peer. Both rows
            // then come back in the thread in send order, whichever side asks.
            await a.Call("mail", contenttype: "draw:" + b.Me, body: "[[1,2,3,4]]");
            await b.Call("mail", contenttype: "game:" + a.Me, body: "4");
            Assert.Equal([new Row("board_a", "[[1,2,3,4]]"), new Row("board_b", "4")], await b.Call("thread", with: a.Me!, block: 40));
            // Asked with block 1, the thread still returns both rows.
            Assert.Equal(2, (await a.Call("thread", with: b.Me!, block: 1)).Count);
        }
    }

    [Fact]
    public async Task AWatchPartyIsJoinedPlayedByItsHostAndEndsWhenTheHostLeaves()
    {
        var (a, b) = await Pair("party");
        using (a) using (b)
        {
            // The clip link is parsed into the clip the new party plays.
            var party = (await a.Social("watch-start", clip: ClipLink.Parse("https://youtu.be/dQw4w9WgXcQ"))).Party!;
            Assert.Equal(["party_a"], (await b.Social("watch-list")).Parties!.Select(p => p.Host));
            // Viewing the party counts the viewer together with the host, which gives two
            // watching.
            Assert.Equal(2, (await b.Social("watch-view", room: party.Room)).Party!.Watching);
            await a.Social("watch-play", clip: party.Clip, room: party.Room, ms: 5000);
            var playing = (await b.Social("watch-view", room: party.Room)).Party!;
            // After the host plays from 5000 ms, the viewer sees the clip playing at 5 seconds or
            // more.
            Assert.True(playing.Playing && playing.Seconds >= 5);
            // Only the host may pause, so the viewer's pause is refused.
            var refused = await Assert.ThrowsAsync<Exception>(() => b.Social("watch-pause", clip: party.Clip, room: party.Room));
            Assert.Equal("Doar gazda controlează clipul.", refused.Message);
            await a.Social("watch-leave", room: party.Room);
            // Once the host leaves, the party is gone from the list.
            Assert.Empty((await b.Social("watch-list")).Parties!);
        }
    }
}
