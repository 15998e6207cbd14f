/*
 * Drives the contact menu's server operations with pairs of stub accounts, then checks each change
 * as either side reads it back from a full Sync(0). Pair builds two friends whose ids carry a
 * per-test prefix, so every test works on its own accounts. Seen picks the friend's entry out of
 * the viewer's contact list. The tests cover the favourite flag, a private alias, refusing a
 * request, deleting a friend, invisibility with one allowed friend, and the idle status.
 */
using LorviVex;
using Xunit;

/// <summary>The contact menu's ops and presence (Invizibil with its exceptions, idle), in the form Main sends them.</summary>
[Collection("stub")]
public sealed class ContactTests(StubServer stub)
{
    Task<(Client A, Client B)> Pair(string name) => stub.Pair("c22_" + name + "_a", "c22_" + name + "_b");

    /// <summary>
    /// Single throws unless exactly one of the viewer's contacts has the friend's id, so every call
    /// also asserts that the friendship is listed.
    /// </summary>
    static async Task<Contact> Seen(Client viewer, Client friend) => (await viewer.Sync(0)).Contacts.Single(c => c.Id == friend.Me);

    [Fact]
    public async Task TheContactMenuMarksAFavouriteBothWaysAndShowsAPrivateNickname()
    {
        var (a, b) = await Pair("menu");
        using (a) using (b)
        {
            // The after argument carries the flag: 1 sets the favourite and 0 clears it, as the
            // next two assertions confirm.
            await a.Call("favorite", b.Me!, after: 1);
            Assert.True((await Seen(a, b)).Favorite);
            await a.Call("favorite", b.Me!, after: 0);
            Assert.False((await Seen(a, b)).Favorite);
            await a.Call("set-alias", b.Me!, "Vecinul");
            // The alias set by a comes back as Display in a's own view of b.
            Assert.Equal("Vecinul", (await Seen(a, b)).Display);
        }
    }

    [Fact]
    public async Task ARequestIsRefusedAndAFriendDeletedOnBothSides()
    {
        var (a, b) = await Pair("drop");
        using (a) using (b)
        using (Client asking = await stub.SignUp("c22_drop_asking"))
        {
            await asking.Call("add", a.Me!);
            await a.Call("reject", asking.Me!);
            await b.Call("delete", a.Me!);
            // All three lists are empty. The refused request leaves nothing behind for asking, and
            // b's delete also removes b from a's side.
            Assert.Empty((await a.Sync(0)).Contacts);
            Assert.Empty((await b.Sync(0)).Contacts);
            Assert.Empty((await asking.Sync(0)).Contacts);
        }
    }

    [Fact]
    public async Task InvisibleShowsOnlineOnlyToTheAllowedFriendUntilInvisibleIsChosenAgain()
    {
        var (ghost, allowed) = await Pair("ghost");
        using (ghost) using (allowed)
        using (Client other = await stub.SignUp("c22_ghost_other"))
        {
            await stub.Friends(ghost, other);
            await ghost.Call("status", body: "Invizibil");
            await ghost.Call("visibility", allowed.Me!, "allow");
            // CanSeeMe is read from ghost's own contacts: of its two friends, only the allowed one
            // is marked.
            Assert.Equal(1, (await ghost.Sync(0)).Contacts.Count(c => c.CanSeeMe));
            // The allowed friend sees ghost as online, while the profile still reports the chosen
            // status Invizibil.
            Assert.Equal((true, "Invizibil"), ((await Seen(allowed, ghost)).Online, (await allowed.Profile(ghost.Me!)).Status));
            var hidden = await Seen(other, ghost);
            Assert.Equal((false, "Offline"), (hidden.Online, hidden.Status));
            // Choosing Invizibil again, even while already invisible, clears the allowed friend.
            // After that, nobody is marked and that friend also sees Offline.
            await ghost.Call("status", body: "Invizibil");
            Assert.DoesNotContain((await ghost.Sync(0)).Contacts, c => c.CanSeeMe);
            var cleared = await Seen(allowed, ghost);
            Assert.Equal((false, "Offline"), (cleared.Online, cleared.Status));
        }
    }

    [Fact]
    public async Task AnIdleAccountShowsInactivToAFriendUntilItIsBack()
    {
        var (a, b) = await Pair("idle");
        using (a) using (b)
        {
            await a.Call("status", body: "Ocupat");
            // Passing true as the second Sync argument reports a as idle. b then sees Inactiv in
            // place of Ocupat while a still counts as online, and the plain Sync(0) that follows
            // brings Ocupat back.
            await a.Sync(0, true);
            var idle = await Seen(b, a);
            Assert.Equal((true, "Inactiv"), (idle.Online, idle.Status));
            await a.Sync(0);
            Assert.Equal("Ocupat", (await Seen(b, a)).Status);
        }
    }
}
