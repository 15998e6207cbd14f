/*
 * Checks conferences and messages through the stub in the form the Main and Chat windows read
 * them. The areas covered are room ids, an invitee's state, attachments, buzz scenes, read marks,
 * pins and stars, and keys for rooms and conversations. Every test starts from a fresh pair of
 * friends built by Pair. Most assertions compare what Sync(0) returns to each side, so one action
 * is checked from both the sender's and the receiver's view.
 */
using System.Text;
using LorviVex;
using Xunit;

/// <summary>Conferences and messages in the form Main and Chat read them from the stub.</summary>
[Collection("stub")]
public sealed class MessageTests(StubServer stub)
{
    Task<(Client A, Client B)> Pair(string name) => stub.Pair("m21_" + name + "_a", "m21_" + name + "_b");

    [Fact]
    public async Task ARoomKeepsItsAtIdFromCreationToTheGroupCall()
    {
        var (a, b) = await Pair("roomid");
        using (a) using (b)
        {
            string id = await a.CreateRoom("Seară", [b.Me!]);
            // A room id is @ followed by digits. Both members' syncs list that same string as the
            // room's Id.
            Assert.Matches("^@[0-9]+$", id);
            Assert.Equal(id, (await a.Sync(0)).Rooms.Single().Id);
            Assert.Equal(id, (await b.Sync(0)).Rooms.Single().Id);
            await b.Call("room-accept", id);
            // As Main.PickCall starts it.
            await a.Call("conference", "", "", long.Parse(id[1..]), setup: [new CallSetup(b.Me!, false)]);
            var ring = (await b.Sync(0)).Call!;
            // A conference ring carries the room id as both Room and Peer.
            Assert.Equal((id, id), (ring.Room, ring.Peer));
        }
    }

    [Fact]
    public async Task AnInviteeIsInvitedUntilItJoinsAndKeepsTheMessagesAfterward()
    {
        var (a, b) = await Pair("since");
        using (a) using (b)
        {
            string id = await a.CreateRoom("Seară", [b.Me!]);
            await a.SendText(id, "înainte", new MessageStyle());
            // Since is 0 for the creator and -1 for an invitee who has not accepted yet. Accepting
            // moves it to at least the id of the message already sent, so b's later sync holds
            // only the message sent after joining.
            Assert.Equal(0, (await a.Sync(0)).Rooms.Single().Since);
            Assert.Equal(-1, (await b.Sync(0)).Rooms.Single().Since);
            await b.Call("room-accept", id);
            Assert.True((await b.Sync(0)).Rooms.Single().Since >= (await a.Sync(0)).Messages.Single().Id);
            await a.SendText(id, "după", new MessageStyle());
            Assert.Equal(["după"], (await b.Sync(0)).Messages.Select(m => m.Body));
        }
    }

    [Fact]
    public async Task ATextHasNoFileAndAnAttachmentKeepsItsName()
    {
        var (a, b) = await Pair("file");
        using (a) using (b)
        {
            await a.SendText(b.Me!, "salut", new MessageStyle());
            await a.UploadBytes(b.Me!, "poza.png", Encoding.UTF8.GetBytes("png"));
            // A plain text has a null FileName. An upload becomes a message whose Body is the
            // Fișier caption with the name and whose FileName keeps the name. The string? cast
            // lets the tuples compare against null.
            Assert.Equal([("salut", null), ("Fișier: poza.png", "poza.png")], (await b.Sync(0)).Messages.Select(m => (m.Body, (string?)m.FileName)));
        }
    }

    [Fact]
    public async Task ABuzzCarriesTheSceneItWasSentWith()
    {
        var (a, b) = await Pair("buzz");
        using (a) using (b)
        {
            await a.Call("scene", b.Me!, "", 3);
            await a.SendText(b.Me!, "BUZZ!!!", new MessageStyle());
            await b.Call("scene", a.Me!, "", 5);
            // The buzz keeps scene 3, the scene set before it was sent, even though b switches the
            // chat to scene 5 afterwards.
            Assert.Equal(3, (await b.Sync(0)).Messages.Single().BuzzTheme);
        }
    }

    [Fact]
    public async Task AReadMarkIsTheReadersSeenAndTheWritersRead()
    {
        var (a, b) = await Pair("read");
        using (a) using (b)
        {
            await a.SendText(b.Me!, "ai văzut?", new MessageStyle());
            long id = (await b.Sync(0)).Messages.Single().Id;
            // b marks a's message id as read. The writer then sees that id as Read on its contact
            // entry and the reader sees it as Seen, each with 0 in the other slot.
            await b.Call("read", a.Me!, "", id);
            Assert.Equal((0L, id), (await a.Sync(0)).Contacts.Select(c => (c.Seen, c.Read)).Single());
            Assert.Equal((id, 0L), (await b.Sync(0)).Contacts.Select(c => (c.Seen, c.Read)).Single());
        }
    }

    [Fact]
    public async Task PinnedAndStarredMessagesAreListedInTheFeed()
    {
        var (a, b) = await Pair("pin");
        using (a) using (b)
        {
            await a.SendText(b.Me!, "fixează", new MessageStyle());
            await a.SendText(b.Me!, "favorit", new MessageStyle());
            var feed = await b.Sync(0);
            long pinned = feed.Messages[0].Id, starred = feed.Messages[1].Id;
            // As Chat's menu changes a message: by id, with an empty chat id.
            await b.Call("pin", "", "1", pinned);
            await b.Call("star", "", "1", starred);
            feed = await b.Sync(0);
            // Both lists hold message ids and belong to the account that marked them, which is why
            // a's Favorites stay empty.
            Assert.Equal([pinned], feed.Pinned);
            Assert.Equal([starred], feed.Favorites);
            Assert.Empty((await a.Sync(0)).Favorites);
        }
    }

    [Fact]
    public async Task OnlyItsCreatorEncryptsAConferenceAndAMemberReadsAndAnswersWithTheKey()
    {
        var (a, b) = await Pair("roomkey");
        using (a) using (b)
        {
            string id = await a.CreateRoom("Seară", [b.Me!]), key = Client.GenerateCode();
            await b.Call("room-accept", id);
            // With true, SetKey turns encryption on, and only the room's creator may do that, so
            // b's attempt throws. With false, as b uses it later, a member only takes the key in
            // to read and write.
            await Assert.ThrowsAsync<Exception>(() => b.SetKey(id, Client.GenerateCode(), true));
            await a.SetKey(id, key, true);
            await a.SendText(id, "secret", new MessageStyle());
            await a.UploadBytes(id, "note.txt", [1, 2, 3]);
            var locked = (await b.Sync(0)).Messages;
            // Both the text and the file arrive Locked for b. Once b holds the key, Unlock returns
            // the readable message, and Bytes fetches the file's contents.
            Assert.Equal([true, true], locked.Select(m => m.Locked));
            await b.SetKey(id, key, false);
            Assert.Equal("secret", b.Unlock(locked[0]).Body);
            Assert.Equal([1, 2, 3], await b.Bytes(b.Unlock(locked[1])));
            await b.SendText(id, "primit", new MessageStyle());
            // Sync with the upload's id returns only later messages, which leaves just b's reply.
            // Its KeyTag equals the creator's Fingerprint for the room, so b answered with the
            // same key.
            Assert.Equal(("primit", a.Fingerprint(id)), (await a.Sync(locked[1].Id)).Messages.Select(m => (m.Body, m.KeyTag)).Single());
        }
    }

    [Fact]
    public async Task AConversationKeyStaysWithTheAccountThatSetIt()
    {
        var (a, b) = await Pair("vault");
        using Client c = await stub.SignUp("m21_vault_c");
        using (a) using (b)
        {
            await stub.Friends(c, b);
            await a.SetKey(b.Me!, Client.GenerateCode(), true);
            // Once a sets a key for the conversation, b's Vaults hold an entry of length 32 under
            // a's id.
            Assert.Equal(32, (await b.Sync(0)).Vaults![a.Me!].Length);
            // The same client signs in as another friend of b, who has no key with b.
            await a.Login(new Options { Address = stub.Url, Id = c.Me! }, StubServer.Password, false);
            // After the same Client signs in as c, its message reaches b as readable plain text.
            // a's key for b did not carry over to the new account.
            await a.SendText(b.Me!, "salut", new MessageStyle());
            Assert.Equal("salut", (await b.Sync(0)).Messages.Single(m => m.From == c.Me).Body);
        }
    }
}
