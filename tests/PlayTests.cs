/*
 * Plays Sudoku Battle rounds, chat backdrops, ripples, group calls and watch-party voice against
 * the stub, the way their windows call it. Playing walks a round through invitation, acceptance,
 * readiness and countdown, and returns the state once the puzzle is dealt. Solve is a backtracking
 * solver that turns that puzzle into a full grid to submit. The other tests build their own
 * accounts with stub.Pair or SignUp. They assert on what each side reads back through Sync, Sudoku
 * or Social.
 */
using LorviVex;
using Xunit;

/// <summary>Sudoku Battle, chat backdrops and ripples, group calls and watch-party voice, as their windows call the stub.</summary>
[Collection("stub")]
public sealed class PlayTests(StubServer stub)
{
    /// <summary>Invites, accepts and starts a round as SudokuWindow does, then waits out the countdown.</summary>
    static async Task<SudokuState> Playing(Client creator, Client guest)
    {
        var round = await creator.Sudoku(guest.Me!, "sudoku-create", 0, 0);
        Assert.Equal(("invited", creator.Me), (round.Phase, round.Creator));
        Assert.Equal("ready", (await guest.Sudoku(creator.Me!, "sudoku-accept", round.Id)).Phase);
        var go = await creator.Sudoku(guest.Me!, "sudoku-ready", round.Id);
        Assert.Equal("countdown", go.Phase);
        // During the countdown the puzzle is withheld and Elapsed is negative. The loop then polls
        // from the guest's side every 200 ms until the phase reads playing, with no limit of its
        // own.
        Assert.Empty(go.Puzzle);
        Assert.True(go.Elapsed < 0);
        while (go.Phase != "playing") { await Task.Delay(200); go = await guest.Sudoku(creator.Me!); }
        // A dealt puzzle holds the grid's 81 cells in row order, with 0 marking a blank, as Solve
        // expects.
        Assert.Equal(81, go.Puzzle.Length);
        return go;
    }

    /// <summary>
    /// Solve works on a copy, so the dealt puzzle stays untouched and the wrong-grid test can still
    /// find its blanks.
    /// </summary>
    static int[] Solve(int[] puzzle)
    {
        int[] g = [.. puzzle];
        bool Fill()
        {
            // Fill takes the first blank cell and tries digits 1 to 9, recursing after each fit.
            // On a dead end it resets the cell to 0 and returns false, so the caller tries its
            // next digit.
            int i = Array.IndexOf(g, 0);
            if (i < 0) return true;
            // A digit is refused if it already stands in the same row (k / 9), column (k % 9) or
            // box. k / 27 picks the band of three rows and k % 9 / 3 the stack of three columns.
            // For example, cell 40 is row 4, column 4, band 1, stack 1.
            for (int d = 1; d <= 9; d++)
                if (!Enumerable.Range(0, 81).Any(k => g[k] == d && (k / 9 == i / 9 || k % 9 == i % 9 || k / 27 == i / 27 && k % 9 / 3 == i % 9 / 3)))
                { g[i] = d; if (Fill()) return true; }
            g[i] = 0; return false;
        }
        // Asserting here fails the test if the dealt puzzle has no solution.
        Assert.True(Fill());
        return g;
    }

    [Fact]
    public async Task ASudokuRoundRunsFromTheInvitationToTheFirstCorrectGrid()
    {
        var (mara, alex) = await stub.Pair("sudoku_mara", "sudoku_alex");
        Assert.Equal("none", (await alex.Sudoku(mara.Me!)).Phase);
        var round = await Playing(mara, alex);
        // Submitting a correct grid finishes the round with the submitter as Winner and a
        // non-negative Elapsed. The other player then reads the same winner.
        var done = await alex.Sudoku(mara.Me!, "sudoku-submit", round.Id, 1, Solve(round.Puzzle));
        Assert.Equal(("finished", "sudoku_alex"), (done.Phase, done.Winner));
        Assert.True(done.Elapsed >= 0);
        Assert.Equal("sudoku_alex", (await mara.Sudoku(alex.Me!)).Winner);
    }

    [Fact]
    public async Task AWrongSudokuGridIsRefusedAndTheOpponentsCorrectOneWins()
    {
        var (mara, alex) = await stub.Pair("sudoku_wrong_mara", "sudoku_wrong_alex");
        var round = await Playing(mara, alex);
        var solution = Solve(round.Puzzle);
        int[] wrong = [.. solution];
        int blank = Array.IndexOf(round.Puzzle, 0);
        // Bumps the first blank cell by one, wrapping 9 to 1 (9 % 9 + 1 = 1). The grid then
        // differs from the solution only in a cell the player fills.
        wrong[blank] = wrong[blank] % 9 + 1;
        var refused = await Assert.ThrowsAsync<Exception>(() => alex.Sudoku(mara.Me!, "sudoku-submit", round.Id, 1, wrong));
        Assert.Equal("Soluția nu este corectă.", refused.Message);
        // A refused grid throws with the server's text and leaves the round playing.
        Assert.Equal("playing", (await alex.Sudoku(mara.Me!)).Phase);
        Assert.Equal("sudoku_wrong_mara", (await mara.Sudoku(alex.Me!, "sudoku-submit", round.Id, 1, solution)).Winner);
        // Once the opponent has won, a correct submission from the other player returns the
        // existing winner and does not replace it.
        Assert.Equal("sudoku_wrong_mara", (await alex.Sudoku(mara.Me!, "sudoku-submit", round.Id, 1, solution)).Winner);
    }

    [Fact]
    public async Task AChosenBackdropShowsInBothSidesOfTheChat()
    {
        var (mara, alex) = await stub.Pair("scene_mara", "scene_alex");
        await mara.Call("scene", alex.Me!, "", 3);
        // The scene one side sets shows on both sides' contact entries for the chat.
        Assert.Equal(3, (await alex.Sync(0)).Contacts.Single(c => c.Id == mara.Me).Scene);
        Assert.Equal(3, (await mara.Sync(0)).Contacts.Single(c => c.Id == alex.Me).Scene);
    }

    [Fact]
    public async Task RipplesComeBackInThePeersSyncInOrder()
    {
        var (mara, alex) = await stub.Pair("ripple_mara", "ripple_alex");
        await mara.Ripple(alex.Me!, 500, 250);
        await mara.Ripple(alex.Me!, 100, 900);
        var effects = (await alex.Sync(0)).Effects!;
        // Sorting by Seq gives the order the ripples were sent. Every effect names the sender as
        // Peer.
        Assert.Equal([(500, 250), (100, 900)], effects.OrderBy(e => e.Seq).Select(e => (e.X, e.Y)));
        Assert.All(effects, e => Assert.Equal(mara.Me, e.Peer));
    }

    [Fact]
    public async Task ARippleReachesOnlyTheChatsPeer()
    {
        var (mara, alex) = await stub.Pair("ripple_only_mara", "ripple_only_alex");
        using var ioana = await stub.SignUp("ripple_only_ioana");
        await stub.Friends(mara, ioana);
        await mara.Ripple(alex.Me!, 500, 500);
        // A ripple reaches only the chat's peer, not another friend or the sender. A ripple aimed
        // at an account that is not a friend throws.
        Assert.Empty((await ioana.Sync(0)).Effects!);
        Assert.Empty((await mara.Sync(0)).Effects!);
        Assert.Single((await alex.Sync(0)).Effects!);
        await Assert.ThrowsAsync<Exception>(() => alex.Ripple(ioana.Me!, 1, 1));
    }

    [Fact]
    public async Task AGroupCallRingsTheChosenMembersLinksThoseWhoJoinAndEndsWithTheLast()
    {
        var (mara, alex) = await stub.Pair("group_mara", "group_alex");
        using var ioana = await stub.SignUp("group_ioana");
        await stub.Friends(mara, ioana);
        string room = await mara.CreateRoom("Seară", [alex.Me!, ioana.Me!]);
        await alex.Call("room-accept", room); await ioana.Call("room-accept", room);
        // Each CallSetup names a member to ring, and the room number is the id without its @.
        await mara.Call("conference", "", "", long.Parse(room[1..]), setup: [new CallSetup(alex.Me!, true), new CallSetup(ioana.Me!, true)]);
        var ring = (await alex.Sync(0)).Call!;
        Assert.Equal((room, "group_mara", false), (ring.Room, ring.Host, ring.Accepted));
        // Before anyone answers, the ring shows the host, Accepted as false, and both invited
        // members in Waiting.
        Assert.Equal(["group_alex", "group_ioana"], ring.Waiting!);
        await alex.Call("call-accept", ring.Id); await ioana.Call("call-accept", ring.Id);
        var joined = (await ioana.Sync(0)).Call!;
        Assert.True(joined.Accepted);
        Assert.Equal(["group_mara", "group_alex", "group_ioana"], joined.Participants!);
        // Each pair of participants gets one link, so a joiner sees links to the other two. On the
        // link to the host, Outgoing is true, and this side sends the offer.
        Assert.Equal(["group_alex", "group_mara"], joined.Links!.Select(l => l.Peer).Order());
        var link = joined.Links!.Single(l => l.Peer == mara.Me);
        Assert.True(link.Outgoing);
        // The call page sends each link's description through "link", as JSON naming the link.
        string offer = $$"""{"link":"{{link.Id}}","type":"offer"}""", answer = $$"""{"link":"{{link.Id}}","type":"answer"}""";
        await ioana.Call("call-invite", ring.Id, offer);
        // A description sent through call-invite is stored on its link and read back whole by the
        // other end.
        Assert.Equal(offer, (await mara.Sync(0)).Call!.Links!.Single(l => l.Id == link.Id).Description);
        await mara.Call("call-invite", ring.Id, answer);
        Assert.Equal(answer, (await ioana.Sync(0)).Call!.Links!.Single(l => l.Id == link.Id).Description);
        // When the host leaves, its own Call becomes null and the others drop their links to it.
        // The call ends for a member once the last one has left.
        await mara.Call("call-end", ring.Id);
        Assert.Null((await mara.Sync(0)).Call);
        Assert.Equal([alex.Me!], (await ioana.Sync(0)).Call!.Links!.Select(l => l.Peer));
        await alex.Call("call-end", ring.Id); await ioana.Call("call-end", ring.Id);
        Assert.Null((await ioana.Sync(0)).Call);
    }

    [Fact]
    public async Task WatchPartyVoiceRelaysSignalsBetweenItsMembers()
    {
        var (mara, alex) = await stub.Pair("voice_mara", "voice_alex");
        // watch-start returns the party's room. Each member joins voice with the string it passes
        // in voice, and joining returns the members already there.
        string room = (await mara.Social("watch-start", clip: "yt:dQw4w9WgXcQ")).Party!.Room;
        Assert.Empty((await mara.Social("watch-voice-join", voice: ["km"], room: room)).Voice!);
        Assert.Equal([new VoicePeer("voice_mara", "km", "")], (await alex.Social("watch-voice-join", voice: ["ka"], room: room)).Voice!);
        // A signal's voice array holds the sender's string, then the target account and the
        // target's string. The target receives it on its next poll, with clip as the third
        // VoicePeer field.
        await alex.Social("watch-voice-signal", clip: "offer", room: room, voice: ["ka", "voice_mara", "km"]);
        Assert.Equal([new VoicePeer("voice_alex", "ka", "offer")], (await mara.Social("watch-voice-poll", voice: ["km"], room: room)).Voice!);
        await alex.Social("watch-voice-leave", voice: ["ka"], room: room);
        Assert.Empty((await mara.Social("watch-voice-poll", voice: ["km"], room: room)).Voice!);
    }

    [Fact]
    public async Task OnlyAVoiceMemberOfThePartyMaySignal()
    {
        var (mara, alex) = await stub.Pair("voice_only_mara", "voice_only_alex");
        using var dan = await stub.SignUp("voice_only_dan");
        string room = (await mara.Social("watch-start", clip: "yt:dQw4w9WgXcQ")).Party!.Room;
        await mara.Social("watch-voice-join", voice: ["km"], room: room);
        string[] toMara = ["kx", "voice_only_mara", "km"];
        // A signal is refused both from a friend who has not joined voice and from an account
        // outside the party, and nothing reaches the target's poll.
        await Assert.ThrowsAsync<Exception>(() => alex.Social("watch-voice-signal", clip: "offer", room: room, voice: toMara));
        await Assert.ThrowsAsync<Exception>(() => dan.Social("watch-voice-signal", clip: "offer", room: room, voice: toMara));
        Assert.Empty((await mara.Social("watch-voice-poll", voice: ["km"], room: room)).Voice!);
    }
}
